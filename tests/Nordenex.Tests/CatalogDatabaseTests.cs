using System;
using System.Collections.Generic;
using System.Globalization;
using Nordenex.Catalog;
using Nordenex.Configuration;
using Nordenex.Currency;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.UI;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// Currencies, the trade catalog and its CommerceML import, and the commerce site's settings on
	/// the SQL Server stand-in, in a site as main's installer leaves it (InstalledSite) with iblock's,
	/// search's (which indexes the blocks), currency's and catalog's install scripts, the system roles
	/// and the national currency (what the installers' data steps write), and the jobs run through
	/// the parts' own API.
	/// </summary>
	public class CatalogDatabaseTests : IClassFixture<CatalogDatabaseTests.Site>
	{
		public sealed class Site : InstalledSite
		{
			public Site() : base(typeof(BXIBlockModule), typeof(Nordenex.Search.BXSearchModule), typeof(BXCurrencyModule), typeof(BXCatalogModule))
			{
				Host.Run(CatalogJobs.Prepare);
			}
		}

		private readonly Site site;

		public CatalogDatabaseTests(Site site)
		{
			this.site = site;
		}

		[Fact]
		public void CurrenciesConvertThroughTheirRatesAndGoWithThem()
		{
			Assert.Equal(new[] { "usd->eur 9", "eur->base 1000", "base->usd 2", "rates 1|0", "gone True" }, site.Host.Run(CatalogJobs.Currencies));
		}

		[Fact]
		public void TheCurrencyInstallersDefaultCurrencyIsNamedInEachLocalesOwnWords()
		{
			Assert.Equal("en US dollar $;ru Доллар США $", site.Host.Run(CatalogJobs.DefaultCurrency));
		}

		[Fact]
		public void ClientPricesFollowTheUsersRolesAndVat()
		{
			Assert.Equal(new[]
			{
				"catalog 20|1",
				"roles Retail:Guest/Guest;Wholesale:Wholesale/Wholesale",
				"extra Markup",
				"wholesaler RETAIL 120 VAT 20;WHOLESALE 108 VAT 18",
				"sells WHOLESALE 108",
				"guest RETAIL 120 VAT 20",
				"net RETAIL 100 VAT 20"
			}, site.Host.Run(CatalogJobs.ClientPrices));
		}

		[Fact]
		public void TheLargestDiscountWhoseRuleTakesTheItemCutsItsPrice()
		{
			Assert.Equal(new[] { "tea Tea week 12 of 120", "cup Cup deal 25 of 100", "other site Elsewhere 50 of 100" }, site.Host.Run(CatalogJobs.Discounts));
		}

		[Fact]
		public void ARuleAsTheDiscountEditorPostsItKeepsItsFirstGroup()
		{
			Assert.EndsWith("<All condition=\"True\"><Equal><Entity kind=\"paramProp\" type=\"int\" name=\"Tea\">ProductElementId</Entity><Entity kind=\"constant\" type=\"int\">5</Entity></Equal></All>",
				site.Host.Run(CatalogJobs.EditorPost));
		}

		[Fact]
		public void CommerceMlImportBringsSectionsElementsAndPricesAndDeactivatesOmittedElements()
		{
			Assert.Equal(new[]
			{
				"sections Coffee,Tea",
				"elements Green tea@Tea 2 years,Mocha@Coffee ",
				"prices Green tea 200/250.5 x12,Mocha 300 x3",
				"sells 200",
				"types Bulk,Retail",
				"run deleted True",
				"offers alone True",
				"deactivated Green tea,Mocha(off)"
			}, site.Host.Run(CatalogJobs.CommerceMl));
		}

		[Fact]
		public void CommerceSiteSettingsRuleThePanelAndTheDemoCatalogsRemoval()
		{
			Assert.Equal(new[]
			{
				"menu CommerceSiteCreateCatalog,CommerceSiteDeleteDemoCatalog",
				"kept True|False",
				"removed True|'7'|True",
				"menu CommerceSiteCreateCatalog"
			}, site.Host.Run(CatalogJobs.CommerceSiteSettings));
		}

		[Fact]
		public void ACurrencyWithoutRateCountsAsTheBaseUntilARateIsSet()
		{
			Assert.Equal(new[] { "10", "1100" }, site.Host.Run(CatalogJobs.RateFallback));
			Assert.Throws<ArgumentException>(() => site.Host.Run(() => BXExchangeRate.GetCurrentExchangeRate(-1).Value));
		}

		[Fact]
		public void TheRateOfTheLatestDayIsCurrentThoughAnEarlierDaysRateIsEnteredAfterIt()
		{
			Assert.Equal("90", site.Host.Run(CatalogJobs.RateBackfill));
		}

		[Fact]
		public void OnlyOnePriceTypeIsTheBaseAndItCannotBeDeleted()
		{
			Assert.Equal(new[] { "base SECOND, first False", "base kept", "deleted True, roles 0" }, site.Host.Run(CatalogJobs.BasePriceType));
		}

		[Fact]
		public void SkusAreCountedOnTheirProductAndSalesTakeStockWhereThereIsEnough()
		{
			Assert.Equal(new[] { "skus 2: red,blue", "after delete 1", "sold True, again False, stock 6, errors 2" }, site.Host.Run(CatalogJobs.SkusAndStock));
		}

		[Fact]
		public void CommerceMlImportDeletesOmittedElementsByDefault()
		{
			Assert.Equal("Green tea", site.Host.Run(CatalogJobs.CommerceMlDelete));
		}

		[Fact]
		public void CommerceMlImportOfChangesOnlyKeepsTheElementsItOmits()
		{
			Assert.Equal("Green tea,Mocha", site.Host.Run(CatalogJobs.CommerceMlChanges));
		}
	}

	/// <summary>The jobs, run in the site's application domain.</summary>
	public static class CatalogJobs
	{
		public const string SiteId = "s1";

		public static bool Prepare()
		{
			// The system roles, with the ids main's installer gives them.
			foreach (string role in new[] { "Admin", "Guest", "User" })
				BXRoleManager.Create(role);
			new BXCurrency { Iso4217AlphaCode = "RUB", IsNational = true }.Save();
			return true;
		}

		private static string Money(decimal value)
		{
			return value.ToString("0.##", CultureInfo.InvariantCulture);
		}

		private static BXCurrency Currency(string code, decimal rate)
		{
			BXCurrency currency = new BXCurrency { Iso4217AlphaCode = code };
			currency.Save();
			new BXExchangeRate(currency.Id, rate) { Issued = DateTime.Today }.Save();
			return currency;
		}

		private static int RateCount(int currencyId)
		{
			return BXExchangeRate.Count(new BXFilter(new BXFilterItem(BXExchangeRate.Fields.CurrencyId, BXSqlFilterOperators.Equal, currencyId)));
		}

		/// <summary>Two currencies with a rate each to the national one; one deleted with its rates.</summary>
		public static string[] Currencies()
		{
			BXCurrency usd = Currency("USD", 90m), eur = Currency("EUR", 100m);
			List<string> r = new List<string>();
			r.Add("usd->eur " + Money(BXCurrency.ConvertMoney(10m, usd, eur)));
			r.Add("eur->base " + Money(eur.ConvertMoney(10m, 0)));
			r.Add("base->usd " + Money(BXCurrency.ConvertMoney(180m, BXCurrency.NationalCurrencyId, usd.Id)));
			eur.Delete();
			r.Add("rates " + RateCount(usd.Id) + "|" + RateCount(eur.Id));
			r.Add("gone " + (BXCurrency.GetByAlphaCode("EUR") == null));
			return r.ToArray();
		}

		/// <summary>
		/// The currency installer's data step in English on a site with Russian as well, which adds
		/// US dollars; they and the language are deleted again after.
		/// </summary>
		public static string DefaultCurrency()
		{
			BXCurrency usd = BXCurrency.GetByAlphaCode("USD");
			if (usd != null)
				usd.Delete();
			BXLanguage ru = new BXLanguage { Id = "ru", Culture = "ru-RU", Name = "Russian", Default = false, Sort = 200, Active = true };
			ru.Save();
			Nordenex.Services.BXLoc.CurrentLocale = "en";
			try
			{
				new BXCurrencyModule().GetInstaller().InstallData();
			}
			catch (InvalidOperationException)
			{
				// The licence check that ends the step, after the currency is added.
			}
			ru.Delete();
			usd = BXCurrency.GetByAlphaCode("USD");
			usd.Delete();
			return string.Join(";", Array.ConvertAll(usd.LocalizationInfos, li => li.LocaleName + " " + li.Name + " " + li.Symbol));
		}

		/// <summary>A block with one section and the named elements, and a catalog over it with the given VAT rate.</summary>
		internal static BXIBlockElement[] Catalog(string name, int vatRateId, out BXIBlockSection section, params string[] elements)
		{
			BXIBlockType type = new BXIBlockType(name, true, 100);
			type.Save();
			BXIBlock block = new BXIBlock(type.Id, name);
			block.SetSiteIds(new[] { SiteId });
			block.Save();
			section = new BXIBlockSection(block.Id, 0, "Tea");
			section.Save();
			new BXCatalog { Id = block.Id, VATRateId = vatRateId, CheckStockAvailability = true }.Save();
			List<BXIBlockElement> result = new List<BXIBlockElement>();
			foreach (string element in elements)
			{
				BXIBlockElement item = new BXIBlockElement(block.Id, element);
				item.Sections.Add(section.Id);
				item.Save();
				new BXCatalogItem { Id = item.Id, CatalogId = block.Id, VATRateId = vatRateId, Quantity = 10 }.Save();
				result.Add(item);
			}
			return result.ToArray();
		}

		internal static BXCatalogPriceType PriceType(string code, BXRole role, int extraId)
		{
			BXCatalogPriceType type = new BXCatalogPriceType { Code = code, CurrencyId = BXCurrency.NationalCurrencyId, ExtraId = extraId, RoundDecimalPlaces = 2 };
			type.LocalizationInfos = new[] { new BXCatalogPriceTypeLocalizationInfo("en", code.Substring(0, 1) + code.Substring(1).ToLowerInvariant()) };
			type.SetAllowedToViewRoles(new[] { role });
			type.SetAssignedToRoles(new[] { role });
			type.Save();
			return type;
		}

		internal static void Price(int itemId, BXCatalogPriceType type, decimal value, bool vatIncluded)
		{
			new BXCatalogPrice(itemId, type) { Value = value, VATIncluded = vatIncluded, ExtraId = type.ExtraId, QuantityFrom = 1 }.Save();
		}

		internal static int User(string name, params string[] roles)
		{
			BXUser user = new BXUser { UserName = name, ProviderName = "BXSqlMembershipProvider", Email = name + "@example.org", DisplayName = name };
			user.Create();
			foreach (string role in roles)
				user.AddToRole(role);
			return user.UserId;
		}

		private static string Prices(BXCatalogClientPriceSet set)
		{
			List<string> prices = new List<string>();
			foreach (BXCatalogClientPrice price in set)
				prices.Add(price.PriceType.Code + " " + Money(price.SellingPrice) + " VAT " + Money(price.VAT));
			return string.Join(";", prices);
		}

		/// <summary>
		/// A catalog with a 20% VAT rate, a retail price for guests (VAT included) and a wholesale
		/// price (without VAT, with an extra) for the role Wholesale; the prices each user sees and buys at.
		/// </summary>
		public static string[] ClientPrices()
		{
			BXCatalogVATRate vat = new BXCatalogVATRate { Name = "VAT 20", Value = 20m, Active = true };
			vat.Save();
			BXCatalogExtra extra = new BXCatalogExtra { Name = "Markup", Value = 5m };
			extra.Save();
			BXRole wholesale = BXRoleManager.Create("Wholesale");
			BXCatalogPriceType retail = PriceType("RETAIL", BXRoleManager.GetByName("Guest"), 0);
			BXCatalogPriceType bulk = PriceType("WHOLESALE", wholesale, extra.Id);
			BXIBlockSection section;
			BXIBlockElement tea = Catalog("prices", vat.Id, out section, "Green tea")[0];
			Price(tea.Id, retail, 120m, true);
			Price(tea.Id, bulk, 90m, false);

			List<string> r = new List<string>();
			BXCatalogItem item = BXCatalogItem.GetById(tea.Id);
			r.Add("catalog " + Money(item.VATRate.Value) + "|" + (item.Catalog.CheckStockAvailability ? 1 : 0));
			List<string> roles = new List<string>();
			foreach (BXCatalogPriceType type in new[] { BXCatalogPriceType.GetById(retail.Id), BXCatalogPriceType.GetById(bulk.Id) })
				roles.Add(type.GetLocalizedName("en") + ":" + string.Join(",", type.GetAllowedToViewRoleNames()) + "/" + string.Join(",", type.GetAssignedToRoleNames()));
			r.Add("roles " + string.Join(";", roles));
			r.Add("extra " + BXCatalogPrice.GetPrice(tea.Id, bulk.Id).Extra.Name);

			// The wholesaler is signed in; the other user is named.
			int buyer = User("buyer", "Wholesale"), guest = User("visitor");
			System.Web.HttpContext.Current.User = new BXPrincipal(new BXIdentity(buyer, "buyer", "BXSqlMembershipProvider"));
			BXCatalogClientPriceSet set = new BXCatalogClientPriceSet(tea.Id, 1, 0, 0, true, null, BXCatalogClientPriceSetMode.View);
			r.Add("wholesaler " + Prices(set));
			BXCatalogClientPrice selling = set.GetCurrentSellingPrice();
			r.Add("sells " + selling.PriceType.Code + " " + Money(selling.SellingPrice));
			r.Add("guest " + Prices(new BXCatalogClientPriceSet(tea.Id, 1, guest, 0, true, null, BXCatalogClientPriceSetMode.SellingOnly)));
			r.Add("net " + Prices(new BXCatalogClientPriceSet(tea.Id, 2, guest, 0, false, null, BXCatalogClientPriceSetMode.View)));
			return r.ToArray();
		}

		/// <summary>
		/// Three discounts of the shop's site (one for a section, one for an item with a cap) and
		/// one of another site, each found for the item as the cart asks for it and taken off its price.
		/// </summary>
		public static string[] Discounts()
		{
			System.Web.HttpContext.Current.User = new BXPrincipal(new BXIdentity(0, "", ""));
			BXCatalogPriceType type = PriceType("SHOP", BXRoleManager.GetByName("Guest"), 0);
			BXIBlockSection section;
			BXIBlockElement[] goods = Catalog("discounts", 0, out section, "Black tea", "Cup");
			Price(goods[0].Id, type, 120m, true);
			Price(goods[1].Id, type, 100m, true);
			string rule = "<{0}><Entity kind=\"paramProp\" type=\"int\">{1}</Entity><Entity kind=\"constant\" type=\"int\">{2}</Entity></{0}>";
			int national = BXCurrency.NationalCurrencyId;
			new BXCatalogDiscount { Name = "Tea week", SiteId = SiteId, IsPercent = true, Value = 10m, CurrencyId = national, Filter = string.Format(rule, "IsInSection", "ProductSectionId", section.Id) }.Save();
			new BXCatalogDiscount { Name = "Cup deal", SiteId = SiteId, IsPercent = false, Value = 30m, MaxSum = 25m, CurrencyId = national, Filter = string.Format(rule, "Equal", "ProductElementId", goods[1].Id) }.Save();
			new BXCatalogDiscount { Name = "Elsewhere", SiteId = "s2", IsPercent = true, Value = 50m, CurrencyId = national }.Save();
			BXCatalogDiscountManager.FlushCache();

			// Black tea on the shop's site, the cup there and on the other site.
			string[] names = { "tea", "cup", "other site" }, sites = { SiteId, SiteId, "s2" };
			List<string> r = new List<string>();
			for (int i = 0; i < names.Length; i++)
			{
				BXIBlockElement good = goods[Math.Min(i, 1)];
				BXCatalogClientPrice price = new BXCatalogClientPriceSet(good.Id, 1, 0, 0, true, null, BXCatalogClientPriceSetMode.SellingOnly).GetCurrentSellingPrice();
				BXCatalogDiscountFindResult found = BXCatalogDiscountManager.FindSuitableDiscount(new BXCatalogFindDiscountInfo(
					0, new[] { 2 }, BXCatalogItem.GetById(good.Id), price.PriceTypeId, price.SellingPrice, 1, new[] { section.Id }, sites[i], national));
				r.Add(names[i] + " " + (found == null ? "none" : found.Discount.Name + " " + Money(found.Value) + " of " + Money(price.SellingPrice)));
			}
			return r.ToArray();
		}

		/// <summary>A rule as the discount editor posts it (product 5 in a group of all), written as the stored rule.</summary>
		public static string EditorPost()
		{
			string post = "<op id=\"0\" parentId=\"\" typeId=\"ConditionGroup\" group=\"true\" /><values><value type=\"All\">All</value><value type=\"True\">True</value></values>"
				+ "<op id=\"0_1\" parentId=\"0\" typeId=\"ProductElementId\" /><values><value type=\"LogicalIs\">Equal</value><value type=\"ProductElementId\">5</value><value type=\"ProductElementIdName\">Tea</value></values>";
			return BXDiscountGUIHelper.GUITreeToDiscountTree(BXDiscountGUIHelper.ParseRuleFromClient(post, "en", true));
		}

		private const string CatalogFile = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<КоммерческаяИнформация ВерсияСхемы=""2.05"" ФорматСуммы=""ЧДЦ=2; ЧРД=."" ФорматКоличества=""ЧДЦ=0"">
	<Классификатор>
		<Ид>cls-1</Ид>
		<Наименование>Classifier</Наименование>
		<Группы>
			<Группа><Ид>grp-tea</Ид><Наименование>Tea</Наименование></Группа>
			<Группа><Ид>grp-coffee</Ид><Наименование>Coffee</Наименование></Группа>
		</Группы>
		<Свойства><Свойство><Ид>prop-warranty</Ид><Наименование>Warranty</Наименование></Свойство></Свойства>
	</Классификатор>
	<Каталог>
		<Ид>{1}</Ид>
		<ИдКлассификатора>cls-1</ИдКлассификатора>
		<Наименование>Shop catalog</Наименование>
		<Товары>
			<Товар><Ид>p-green</Ид><Наименование>Green tea</Наименование><Группы><Ид>grp-tea</Ид></Группы>
				<ЗначенияСвойств><ЗначенияСвойства><Ид>prop-warranty</Ид><Значение>2 years</Значение></ЗначенияСвойства></ЗначенияСвойств></Товар>
			{0}
		</Товары>
	</Каталог>
</КоммерческаяИнформация>";

		private const string Mocha = "<Товар><Ид>p-mocha</Ид><Наименование>Mocha</Наименование><Группы><Ид>grp-coffee</Ид></Группы></Товар>";

		private const string OffersFile = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<КоммерческаяИнформация ВерсияСхемы=""2.05"" ФорматСуммы=""ЧДЦ=2; ЧРД=."">
	<ПакетПредложений>
		<Ид>cat-1#</Ид>
		<Наименование>Offers</Наименование>
		<ИдКаталога>cat-1</ИдКаталога>
		<ТипыЦен>
			<ТипЦены><Ид>price-retail</Ид><Наименование>Retail</Наименование><Валюта>RUB</Валюта></ТипЦены>
			<ТипЦены><Ид>price-bulk</Ид><Наименование>Bulk</Наименование><Валюта>RUB</Валюта></ТипЦены>
		</ТипыЦен>
		<Предложения>
			<Предложение><Ид>p-green</Ид><Наименование>Green tea</Наименование><Количество>12</Количество><Цены>
				<Цена><ИдТипаЦены>price-retail</ИдТипаЦены><ЦенаЗаЕдиницу>250.50</ЦенаЗаЕдиницу><Валюта>RUB</Валюта></Цена>
				<Цена><ИдТипаЦены>price-bulk</ИдТипаЦены><ЦенаЗаЕдиницу>200</ЦенаЗаЕдиницу><Валюта>RUB</Валюта></Цена>
			</Цены></Предложение>
			<Предложение><Ид>p-mocha</Ид><Наименование>Mocha</Наименование><Количество>3</Количество><Цены>
				<Цена><ИдТипаЦены>price-retail</ИдТипаЦены><ЦенаЗаЕдиницу>300</ЦенаЗаЕдиницу><Валюта>RUB</Валюта></Цена>
			</Цены></Предложение>
		</Предложения>
	</ПакетПредложений>
</КоммерческаяИнформация>";

		/// <summary>Runs an import of the given files of ~/upload/cml/ for the shop's site into blocks of the given type.</summary>
		private static BXCmlImportContext Import(BXCmlImportContext context, int blockTypeId, BXCmlOmissionProcessing omitted, params string[] files)
		{
			BXCmlImportSettings settings = new BXCmlImportSettings { BlockTypeId = blockTypeId, ElementOmissionProcessing = omitted };
			settings.SiteList.Add(SiteId);
			settings.FileNames = Array.ConvertAll(files, f => "~/upload/cml/" + f);
			new BXCmlImport().Process(settings, context);
			return context;
		}

		private static string Names<T>(IEnumerable<T> items, Func<T, string> name)
		{
			List<string> names = new List<string>();
			foreach (T item in items)
				names.Add(name(item));
			names.Sort(StringComparer.Ordinal);
			return string.Join(",", names);
		}

		private static BXIBlockElementCollection Elements(int blockId)
		{
			return BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, blockId)), null);
		}

		/// <summary>
		/// A catalog file and an offers file imported, each file stage by stage, then the catalog
		/// file again without one product, with omitted elements deactivated.
		/// </summary>
		public static string[] CommerceMl()
		{
			WriteCml("import.xml", string.Format(CatalogFile, Mocha, "cat-1"));
			WriteCml("import2.xml", string.Format(CatalogFile, "", "cat-1"));
			WriteCml("offers.xml", OffersFile);
			BXIBlockType type = new BXIBlockType("cml", true, 100);
			type.Save();

			List<string> r = new List<string>();
			BXCmlImportContext context = Import(new BXCmlImportContext(), type.Id, BXCmlOmissionProcessing.Delete, "import.xml");
			int blockId = context.BlockId;
			BXIBlockSectionCollection sections = BXIBlockSection.GetList(new BXFilter(new BXFilterItem(BXIBlockSection.Fields.IBlock.ID, BXSqlFilterOperators.Equal, blockId)), null);
			r.Add("sections " + Names(sections, s => s.Name));
			// A property without a code is named by its Ид (PROP_WARRANTY).
			r.Add("elements " + Names(Elements(blockId), e => e.Name + "@" + sections.Find(s => s.Id == e.Sections[0].SectionId).Name + " " + e.CustomPublicValues.GetString("PROP_WARRANTY")));

			Import(context, type.Id, BXCmlOmissionProcessing.Delete, "offers.xml");
			r.Add("prices " + Names(Elements(blockId), e => e.Name + " " + Names(BXCatalogPrice.GetList(
				new BXFilter(new BXFilterItem(BXCatalogPrice.Fields.ItemId, BXSqlFilterOperators.Equal, e.Id)), null), p => Money(p.Value)).Replace(",", "/")
				+ " x" + BXCatalogItem.GetById(e.Id).Quantity));
			// A guest buys the imported tea at the lower of its two prices.
			System.Web.HttpContext.Current.User = new BXPrincipal(new BXIdentity(0, "", ""));
			BXIBlockElement green = Elements(blockId).Find(e => e.Name == "Green tea");
			r.Add("sells " + Money(new BXCatalogClientPriceSet(green.Id, 1, 0, 0, true, null, BXCatalogClientPriceSetMode.SellingOnly).GetCurrentSellingPrice().SellingPrice));
			r.Add("types " + Names(BXCatalogPriceType.GetList(new BXFilter(new BXFilterItem(BXCatalogPriceType.Fields.XmlId, BXSqlFilterOperators.In, new[] { "price-retail", "price-bulk" })), null), t => t.Code));
			// The run's work rows go when the offers are done.
			using (BXSqlCommand count = new BXSqlCommand("SELECT COUNT(*) FROM b_CatalogCmlImport WHERE ID = @id"))
			{
				count.AddParameter("@id", System.Data.SqlDbType.Int, context.ImportId);
				r.Add("run deleted " + (Convert.ToInt32(count.ExecuteScalar()) == 0));
			}
			// The offers file again, alone, in a run of its own.
			r.Add("offers alone " + Import(new BXCmlImportContext(), type.Id, BXCmlOmissionProcessing.Delete, "offers.xml").Progress.IsSuccessful);

			Import(new BXCmlImportContext(), type.Id, BXCmlOmissionProcessing.Deactivate, "import2.xml");
			r.Add("deactivated " + Names(Elements(blockId), e => e.Name + (e.Active ? "" : "(off)")));
			return r.ToArray();
		}

		public static string[] RateFallback()
		{
			BXCurrency gbp = new BXCurrency { Iso4217AlphaCode = "GBP" };
			gbp.Save();
			string before = Money(BXCurrency.ConvertMoney(10m, gbp.Id, 0));
			new BXExchangeRate(gbp.Id, 110m) { Issued = DateTime.Today }.Save();
			return new[] { before, Money(BXCurrency.ConvertMoney(10m, gbp.Id, 0)) };
		}

		/// <summary>Today's rate, then yesterday's entered after it.</summary>
		public static string RateBackfill()
		{
			BXCurrency chf = new BXCurrency { Iso4217AlphaCode = "CHF" };
			chf.Save();
			new BXExchangeRate(chf.Id, 90m) { Issued = DateTime.Today }.Save();
			new BXExchangeRate(chf.Id, 80m) { Issued = DateTime.Today.AddDays(-1) }.Save();
			return Money(BXCurrency.ConvertMoney(1m, chf.Id, 0));
		}

		/// <summary>Two price types made base one after the other; the base one refuses deletion, the other goes with its roles.</summary>
		public static string[] BasePriceType()
		{
			BXRole guest = BXRoleManager.GetByName("Guest");
			BXCatalogPriceType first = PriceType("FIRST", guest, 0), second = PriceType("SECOND", guest, 0);
			foreach (BXCatalogPriceType type in new[] { first, second })
			{
				type.IsBase = true;
				type.Save();
			}
			List<string> r = new List<string>();
			r.Add("base " + BXCatalogPriceType.BasePriceType.Code + ", first " + BXCatalogPriceType.GetById(first.Id).IsBase);
			try
			{
				second.Delete();
				r.Add("base deleted");
			}
			catch (InvalidOperationException)
			{
				r.Add("base kept");
			}
			first.Delete();
			r.Add("deleted " + (BXCatalogPriceType.GetById(first.Id) == null) + ", roles "
				+ BXCatalogPriceType2Role.Count(new BXFilter(new BXFilterItem(BXCatalogPriceType2Role.Fields.PriceTypeId, BXSqlFilterOperators.Equal, first.Id))));
			return r.ToArray();
		}

		/// <summary>A product with two SKUs, one deleted; then stock taken off a SKU as an order does, once more than it has.</summary>
		public static string[] SkusAndStock()
		{
			BXIBlockSection section;
			BXIBlockElement[] e = Catalog("stock", 0, out section, "Teapot", "red", "blue");
			foreach (BXIBlockElement sku in new[] { e[1], e[2] })
				BXCatalogItem.GetById(sku.Id).SetProductId(e[0].Id, null);
			List<string> r = new List<string>();
			r.Add("skus " + BXCatalogItem.GetById(e[0].Id).SKUQuantity + ": " + string.Join(",", Array.ConvertAll(BXCatalogItem.GetSKUs(e[0].Id).ToArray(), i => i.GetName())));
			BXCatalogItem.GetById(e[2].Id).Delete();
			r.Add("after delete " + BXCatalogItem.GetById(e[0].Id).SKUQuantity);

			List<string> errors = new List<string>();
			bool sold, again;
			using (BXSqlTransactionHelper helper = new BXSqlTransactionHelper(null, null))
			{
				sold = BXCatalog.UpdateBalance(new[] { new BalanceInfo { ElementId = e[1].Id, Quantity = 4 } }, helper, errors);
				again = BXCatalog.UpdateBalance(new[] { new BalanceInfo { ElementId = e[1].Id, Quantity = 7 }, new BalanceInfo { ElementId = e[2].Id, Quantity = 1 } }, helper, errors);
				helper.Commit();
			}
			r.Add("sold " + sold + ", again " + again + ", stock " + BXCatalogItem.GetById(e[1].Id).Quantity + ", errors " + errors.Count);
			return r.ToArray();
		}

		/// <summary>A catalog imported, then imported again without one product under the default settings.</summary>
		public static string CommerceMlDelete()
		{
			BXIBlockType type = new BXIBlockType("cml2", true, 100);
			type.Save();
			WriteCml("full.xml", string.Format(CatalogFile, Mocha, "cat-2"));
			WriteCml("less.xml", string.Format(CatalogFile, "", "cat-2"));
			int blockId = Import(new BXCmlImportContext(), type.Id, BXCmlOmissionProcessing.Delete, "full.xml").BlockId;
			Import(new BXCmlImportContext(), type.Id, BXCmlOmissionProcessing.Delete, "less.xml");
			return Names(Elements(blockId), e => e.Name);
		}

		/// <summary>A catalog imported, then a file of changes only without one product, omitted elements to be deleted.</summary>
		public static string CommerceMlChanges()
		{
			BXIBlockType type = new BXIBlockType("cml3", true, 100);
			type.Save();
			WriteCml("all.xml", string.Format(CatalogFile, Mocha, "cat-3"));
			WriteCml("changes.xml", string.Format(CatalogFile, "", "cat-3").Replace("<Каталог>", "<Каталог СодержитТолькоИзменения=\"true\">"));
			int blockId = Import(new BXCmlImportContext(), type.Id, BXCmlOmissionProcessing.Delete, "all.xml").BlockId;
			Import(new BXCmlImportContext(), type.Id, BXCmlOmissionProcessing.Delete, "changes.xml");
			return Names(Elements(blockId), e => e.Name);
		}

		private static void WriteCml(string name, string content)
		{
			string folder = System.Web.Hosting.HostingEnvironment.MapPath("~/upload/cml/");
			System.IO.Directory.CreateDirectory(folder);
			System.IO.File.WriteAllText(System.IO.Path.Combine(folder, name), content);
		}

		/// <summary>
		/// The shop's Wizards menu after the commerce site's panel handler has seen the request of a
		/// session, with the query ("{token}" standing for the session's CSRF token), made by the user.
		/// </summary>
		private static string PanelMenu(string query, System.Security.Principal.IPrincipal user)
		{
			System.Web.HttpContext.Current = CoreDatabaseTests.Request("", System.IO.TextWriter.Null);
			System.Web.HttpContext.Current = CoreDatabaseTests.Request(query.Replace("{token}", BXCsrfToken.GenerateToken()), System.IO.TextWriter.Null);
			System.Web.HttpContext.Current.User = user;
			BXPublicPanelMenuSectionList sections = new BXPublicPanelMenuSectionList();
			BXPublicPanelMenu menu = new BXPublicPanelMenu("Wizards", "Wizards", "Wizards");
			BXPublicPanelPopulator.FindMenuSection(BXPublicPanelMenuSectionEntry.Sale, sections, true).Add(menu);
			BXCommand command = new BXCommand("Nordenex.Modules.BXPublicPanel.PopulateMenu");
			command.Parameters.Add("ShowMode", BXShowMode.Standard);
			command.AddCommandResult("SectionList", new BXCommandResult(BXCommandResultType.Ok, sections));
			new Nordenex.CommerceSite.BXSaleModule().ReceiveMessage(command);
			return "menu " + string.Join(",", Array.ConvertAll(menu.PopupMenu.Items, i => i.ID));
		}

		/// <summary>
		/// The settings the demo catalog leaves for the site (its block, the catalog blocks), read by
		/// the public panel, which offers to remove the demo; a link without the session's token, or
		/// followed by a user who may not manage the block, removes nothing; removing it deletes the
		/// block, saves the shorter list and marks the demo deleted, after which the panel offers it no more.
		/// </summary>
		public static string[] CommerceSiteSettings()
		{
			string module = Nordenex.CommerceSite.BXCommerceSiteModuleConfiguration.Id;
			BXIBlockType type = new BXIBlockType("demo", true, 100);
			type.Save();
			BXIBlock demo = new BXIBlock(type.Id, "Demo");
			demo.Code = "demo";
			demo.SetSiteIds(new[] { SiteId });
			demo.Save();
			BXOptionManager.SetOptionInt(module, "DemoCatalogId", demo.Id, SiteId);
			BXOptionManager.SetOptionString(module, "Catalogue.IBlockIds", BXStringUtility.ListToCsv(new[] { demo.Id, 7 }), SiteId);

			BXRoleOperationManager.Create(BXIBlock.Operations.IBlockManageAdmin, "iblock");
			BXRoleManager.AddRolesToOperations(new[] { "Admin" }, new[] { BXIBlock.Operations.IBlockManageAdmin });
			BXPrincipal staff = new BXPrincipal(new BXIdentity(User("staff", "Admin"), "staff", "BXSqlMembershipProvider"));
			string remove = "deleteDemo=commerce&" + BXCsrfToken.TokenKey + "={token}";

			List<string> r = new List<string>();
			r.Add(PanelMenu("", staff));
			PanelMenu("deleteDemo=commerce", staff);
			PanelMenu(remove, new BXPrincipal(new BXIdentity(User("editor", "User"), "editor", "BXSqlMembershipProvider")));
			r.Add("kept " + (BXIBlock.GetById(demo.Id) != null) + "|" + BXOptionManager.GetOption(module, "DemoDeleted", false, SiteId));
			try
			{
				PanelMenu(remove, staff);
			}
			catch (System.Threading.ThreadAbortException)
			{
				System.Threading.Thread.ResetAbort();
			}
			r.Add("removed " + (BXIBlock.GetById(demo.Id) == null) + "|" + BXOptionManager.GetOptionString(module, "Catalogue.IBlockIds", "", SiteId)
				+ "|" + BXOptionManager.GetOption(module, "DemoDeleted", false, SiteId));
			r.Add(PanelMenu("", staff));
			return r.ToArray();
		}
	}
}
