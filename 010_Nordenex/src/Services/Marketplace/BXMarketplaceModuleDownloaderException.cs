/*
 * Wraps any failure of the module download into one exception type carrying the module id and an
 * error category. HtmlMessage builds a localized message from that category, and Message is its
 * plain-text form, so both are computed on each read rather than stored.
 */
namespace Nordenex.Services.Marketplace
{
	using System;
	using System.Text;
	using System.Web;

	using Nordenex.Main;
	using Nordenex.Services;
	using Nordenex.Services.Text;

	/// <summary>
	/// Represents an exception of marketplace module downloading.
	/// </summary>
	[Serializable]
	public class BXMarketplaceModuleDownloaderException : Exception
	{
		/// <summary>
		/// Gets the module id of the problem module.
		/// </summary>
		public string ModuleId
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the error occurred during the operation.
		/// </summary>
		public BXMarketplaceModuleDownloaderError Error
		{
			get;
			private set;
		}

		/// <summary>
		/// Passes a null message to the base class because Message is overridden to build its text
		/// from Error.
		/// </summary>
		public BXMarketplaceModuleDownloaderException(string moduleId, BXMarketplaceModuleDownloaderError error, Exception inner)
			: base(null, inner)
		{
			this.ModuleId = moduleId;
			this.Error = error;
		}

		public override string Message
		{
			get
			{
				return BXStringUtility.HtmlToText(this.HtmlMessage);
			}
		}

		public string HtmlMessage
		{
			get
			{

				switch (this.Error)
				{
					case BXMarketplaceModuleDownloaderError.UpdateSystemException:
					case BXMarketplaceModuleDownloaderError.WebRequestException:
					case BXMarketplaceModuleDownloaderError.IOException:
						StringBuilder details = null;
						// Joins the messages of the whole inner chain, HTML-encoded and separated
						// by <br/>: a WebException wrapping an IOException gives
						// "first<br/>second".
						for (Exception inner = this.InnerException; inner != null; inner = inner.InnerException)
						{
							if (details != null)
							{
								details.Append("<br/>");
							}
							else
							{
								details = new StringBuilder();
							}
							details.Append(HttpUtility.HtmlEncode(inner.Message ?? ""));
						}
						return String.Format(BXMain.GetModuleMessage("Errors", "MarketplaceModuleDownloaderError." + this.Error.ToString()), details != null ? details.ToString() : "");
					case BXMarketplaceModuleDownloaderError.ModuleAlreadyExists:
						return String.Format(BXMain.GetModuleMessage("Errors", "MarketplaceModuleDownloaderError.ModuleAlreadyExists"), HttpUtility.HtmlEncode(this.ModuleId));
					default:
						// Unknown errors log the inner exception each time the message is read,
						// including every read of Message, and show a generic text.
						if (this.InnerException != null)
						{
							BXLogService.LogAll(this.InnerException, BXLogMessageType.Error, "BXMarketplaceModuleDownloaderException");
							return BXMain.GetModuleMessage("Errors", "MarketplaceModuleDownloaderError.UnknownExceptionLogged");
						}
						return BXMain.GetModuleMessage("Errors", "MarketplaceModuleDownloaderError.UnknownException");
				}
			}
		}
	}
}
