using System;
using System.Web;
using Nordenex.Modules;
using Nordenex.Services;

namespace Nordenex.Catalog
{
	/// <summary>
	/// The trade catalog module: catalog items and their prices, price types, VAT rates, extras,
	/// discounts and the CommerceML import.
	/// </summary>
	public class BXCatalogModule : BXModule
	{
		public override string ModuleId
		{
			get { return BXCatalogModuleConfiguration.Id; }
		}

		public override string Name
		{
			get { return BXCatalogModuleConfiguration.Name; }
		}

		public override string Description
		{
			get { return BXCatalogModuleConfiguration.Description; }
		}

		public override BXModuleInstaller GetInstaller()
		{
			return new BXCatalogModuleInstaller(this);
		}

		/// <summary>
		/// Module message of the current locale, HTML-encoded.
		/// </summary>
		public static string GetMessage(string key)
		{
			return GetMessageForLocale(null, key, true);
		}

		public static string GetMessage(string key, bool htmlEncode)
		{
			return GetMessageForLocale(null, key, htmlEncode);
		}

		/// <summary>
		/// Module message of the current locale as written (not encoded).
		/// </summary>
		public static string GetMessageRaw(string key)
		{
			return GetMessageForLocale(null, key, false);
		}

		/// <summary>
		/// Module message of the given locale; a null or empty locale means the current one.
		/// </summary>
		public static string GetMessageForLocale(string locale, string key, bool htmlEncode)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			string message = string.IsNullOrEmpty(locale)
				? BXLoc.GetModuleMessage(BXCatalogModuleConfiguration.Id, key)
				: BXLoc.GetModuleMessage(locale, BXCatalogModuleConfiguration.Id, key);

			return htmlEncode ? HttpUtility.HtmlEncode(message) : message;
		}
	}
}
