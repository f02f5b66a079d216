using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Security;
using Nordenex.Currency;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests
{
	// Currencies: conversions that need no stored rate, currencies as read back from their
	// localization XML, and the module's admin menu in a site made from site/.
	public class CurrencyTests
	{
		#region Currencies and exchange rates

		[Fact]
		public void MoneyConvertsWithoutLookupWithinOneCurrencyAndTheBaseRateIsOne()
		{
			Assert.Equal(100m, BXCurrency.ConvertMoney(100m, 0, 0));
			Assert.Equal(12.5m, BXCurrency.ConvertMoney(12.5m, 7, 7));

			BXCurrency euro = new BXCurrency();
			euro.Id = 3;
			Assert.Equal(10m, euro.ConvertMoney(10m, 3));
			Assert.Equal(4m, BXCurrency.ConvertMoney(4m, euro, euro));

			BXExchangeRate baseRate = BXExchangeRate.GetCurrentExchangeRate(0);
			Assert.Equal(0, baseRate.CurrencyId);
			Assert.Equal(1m, baseRate.Value);
			Assert.Equal(1m, BXExchangeRate.GetCrossRate(0, 0));

			Assert.Throws<ArgumentException>(() => BXExchangeRate.GetCurrentExchangeRate(-1));
		}

		[Fact]
		public void CurrencyIsShownInTheLocalizationOfTheCurrentLocale()
		{
			// As read from the database: a later entry of a locale replaces an earlier one, and an
			// entry with neither name, symbol nor format is dropped.
			BXCurrency rouble = new BXCurrency();
			rouble.Iso4217AlphaCode = "RUB";
			rouble.SetValue("LocalizationXml",
				"<localization localeName=\"ru\" name=\"Old\" symbol=\"R\"><format>0 ¤</format></localization>" +
				"<localization localeName=\"de\" />" +
				"<localization localeName=\"en\" name=\"Rouble\" symbol=\"RUB\"><format>¤ 0.0</format></localization>" +
				"<localization localeName=\"ru\" name=\"Рубль\" symbol=\"руб.\"><format><![CDATA[#,##0.00 \\u00A4]]></format></localization>");
			Assert.Equal(new[] { "ru", "en" }, Array.ConvertAll(rouble.LocalizationInfos, li => li.LocaleName));

			BXCurrency euro = new BXCurrency();
			euro.Iso4217AlphaCode = "EUR";

			HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/nordenex/admin/CurrencyList.aspx", ""), new HttpResponse(TextWriter.Null));
			try
			{
				BXLoc.CurrentLocale = "ru";
				Assert.Equal("руб.", rouble.GetSymbol());
				Assert.Equal("1,234.50 руб.", rouble.MoneyToString(1234.5m));

				BXLoc.CurrentLocale = "en";
				Assert.Equal("RUB 1234.5", rouble.MoneyToString(1234.5m));

				// Without a localization the code stands for the symbol in the culture's currency
				// format.
				Assert.Equal("EUR", euro.GetSymbol());
				Assert.Equal("EUR7.00", euro.MoneyToString(7m));
			}
			finally
			{
				HttpContext.Current = null;
			}
		}

		#endregion

		#region Module, installer, menu

		/// <summary>The admin menu that the module builds for a guest and for a user whose role may manage currencies.</summary>
		public static string[] AdminMenus()
		{
			MembershipCreateStatus status;
			BXUser user = BXUserManager.Create("cora", null, "secret1", "cora@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
			// The operation as the module's installer creates it behind the licence check.
			BXRoleOperationManager.Create(BXCurrency.Operations.AdminManagement, "currency");
			BXRoleManager.Create("Cashiers");
			BXRoleManager.AddRolesToOperations(new[] { "Cashiers" }, new[] { BXCurrency.Operations.AdminManagement });
			Roles.Provider.AddUsersToRoles(new[] { "cora" }, new[] { "Cashiers" });

			List<string> menus = new List<string>();
			foreach (BXIdentity identity in new[] { new BXIdentity(0, "", ""), new BXIdentity(user.UserId, "cora", Membership.Provider.Name) })
			{
				HttpContext.Current.User = new BXPrincipal(identity);
				BXCommand menu = new BXCommand("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu");
				new BXCurrencyModule().ReceiveMessage(menu);
				List<string> items = new List<string>();
				foreach (BXAdminMenuItem item in (BXAdminMenuItemCollection)menu.CommandResultDictionary[typeof(BXCurrencyModule).FullName].Result)
					items.Add(item.Title + " " + item.Url);
				menus.Add(string.Join("|", items));
			}
			return menus.ToArray();
		}

		[Fact]
		public void AdminMenuIsBuiltOnlyForUsersWhoMayManageCurrencies()
		{
			using (InstalledSite site = new InstalledSite(typeof(BXCurrencyModule)))
				Assert.Equal(new[] { "", "Currencies /nordenex/admin/CurrencyIndex.aspx|Currency list /nordenex/admin/CurrencyList.aspx|Exchange rates /nordenex/admin/CurrencyExchangeRateList.aspx" },
					site.Host.Run(AdminMenus));
		}

		#endregion
	}
}
