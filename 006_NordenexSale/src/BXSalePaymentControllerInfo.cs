/*
 * Describes payment controllers to the sale module: the abstract base gives defaults (no new
 * window, no payment checking, null payment-check factories and response path, an error stub
 * control, empty client script and file list), and the concrete subclass names its own controls
 * and editor scripts. The subclass announces itself through a static listener that answers the
 * build-controller-infos command with an instance. It also maps an XML tag name back to its
 * response type, so a stored response can be created empty before its ReadXml runs.
 */
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Sale
{
	public abstract class BXSalePaymentControllerInfo
	{
		public virtual bool OpenInNewWindow
		{
			get
			{
				return false;
			}
		}

		public abstract string DisplayName
		{
			get;
		}

		public abstract string ControllerTypeId
		{
			get;
		}

		public abstract string ControllerFileVirtualPath
		{
			get;
		}

		public virtual bool IsPaymentCheckSupported
		{
			get { return false; }
		}

		public virtual BXSalePaymentCheckResponse CreatePaymentCheckResponse(string xmlTagName)
		{
			return null;
		}

		public virtual BXSalePaymentCheckRequest CreatePaymentCheckRequest()
		{
			return null;
		}

		public virtual BXSalePaymentCheckResponse CreatePaymentCheckResponse()
		{
			return null;
		}

		public virtual string ResponseControllerFileVirtualPath
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// This stub control path is shared by every subclass that does not override it.
		/// </summary>
		public virtual string ControllerStubFileVirtualPath
		{
			get
			{
				return "~/nordenex/controls/Sale/payment/error.ascx";
			}
		}

		public virtual BXSalePaymentControllerSettings CreateControllerSettings()
		{
			return new BXSalePaymentControllerSettings();
		}

		public virtual string GetClientSideConstructionScript()
		{
			return string.Empty;
		}

		public virtual string[] GetClientSideFilePaths()
		{
			return new string[0];
		}
	}

	[BXMessageReceiver]
	public class BXYandexMoneyPaymentControllerInfo : BXSalePaymentControllerInfo
	{
		#region BXSalePaymentControllerInfo members

		public override string DisplayName
		{
			get
			{
				return "Яндекс.Деньги";
			}
		}

		public override string ControllerTypeId
		{
			get
			{
				return "Nordenex.Sale.YandexMoney";
			}
		}

		public override string ControllerFileVirtualPath
		{
			get
			{
				return "~/nordenex/controls/Sale/payment/yandex_money.ascx";
            }
		}

		public override string ResponseControllerFileVirtualPath
		{
			get
			{
				return "~/nordenex/controls/Sale/payment/yandex_money_receive.ascx";
			}
		}

		/// <summary>
		/// Returns a script object literal whose construct function passes its four arguments
		/// unchanged to the editor's create method.
		/// </summary>
		public override string GetClientSideConstructionScript()
		{
			return @"{ construct: function(customerTypeId, settings, container, anchor) { return Nordenex.YandexMoneyPaymentControllerEditor.create(customerTypeId, settings, container, anchor); } }";
		}

		/// <summary>
		/// The current locale is URL-encoded into the last path's query string, so the editor
		/// script is requested per language.
		/// </summary>
		public override string[] GetClientSideFilePaths()
		{
			return new string[]
			{
				"~/nordenex/js/Sale/PaymentControllerEditor.js",
				"~/nordenex/js/Sale/PaymentControllerEditor.js.aspx",
				"~/nordenex/js/Sale/YandexMoneyPaymentControllerEditor.js.aspx?lang=" + HttpUtility.UrlEncode(BXLoc.CurrentLocale)
			};
		}

		#endregion

		/// <summary>
		/// Only the exact tag that BXYandexMoneyPrcResponse.WriteXml writes yields a new response;
		/// any other tag gives null.
		/// </summary>
		public override BXSalePaymentCheckResponse CreatePaymentCheckResponse(string xmlTagName)
		{
			if (xmlTagName == BXYandexMoneyPrcResponse.GetXmlTagName())
				return new BXYandexMoneyPrcResponse();
			return null;
		}

		#region Command handlers

		/// <summary>
		/// Adds a Success result to the command's result dictionary, keyed by this type's full name
		/// and carrying a fresh instance.
		/// </summary>
		[BXEventListener("Nordenex.Sale.OnBuildPaymentControllerInfos")]
		public static void OnBuildPaymentControllerInfos(BXCommand cmd)
		{
			cmd.CommandResultDictionary.Add(
				typeof(BXYandexMoneyPaymentControllerInfo).FullName,
				new BXCommandResult(BXCommandResultType.Success, new BXYandexMoneyPaymentControllerInfo()));
		}

		#endregion
	}
}
