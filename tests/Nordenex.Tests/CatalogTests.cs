/*
 * Tests the trade catalog two ways: in-process checks of prices, VAT, price-type roles, discount
 * rules and CommerceML format parsing, and scenarios that need the site's configuration and run
 * inside CatalogHostedSite's host. A hosted test passes the name of a private static scenario
 * method to Run, and Scenario finds that method by reflection and invokes it there. Each scenario
 * reports its steps through Outcome as exception type names, joined into one string that the test
 * compares whole. The expected strings thus record how far each operation gets before it reaches
 * the database. Dispose clears HttpContext.Current after every test, because some tests set it
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using Nordenex.Catalog;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// A site made from site/ (its web.config, with its connection string pointed at a database of
	/// the stand-in where no module is installed, so the catalog's queries reach SQL Server and fail
	/// there) and the CommerceML sample files of tests/data/catalog/ under ~/upload/cml/.
	/// </summary>
	public sealed class CatalogHostedSite : DatabaseSite
	{
		public CatalogHostedSite()
		{
			// The import scenarios address this folder as ~/upload/cml/, so it must sit under the
			// site's Root; CreateDirectory does nothing if the folder already exists.
			string upload = Path.Combine(Root, "upload", "cml");
			Directory.CreateDirectory(upload);
			// Each sample is copied under its bare file name, such as import.xml or offers.xml,
			// which is the name the scenarios later put in CurrentFileName; File.Copy without
			// overwrite throws IOException if that name is already taken.
			foreach (string xml in Directory.GetFiles(Path.Combine(RepositoryRoot(), "tests", "data", "catalog"), "*.xml"))
				File.Copy(xml, Path.Combine(upload, Path.GetFileName(xml)));
		}

		/// <summary>Runs a static method of CatalogTests in the site's domain and returns its text.</summary>
		public string Run(string scenario)
		{
			// The scenario crosses into the host as a string, and Scenario resolves it on the
			// other side, so callers use nameof to keep the name in step with the private method.
			return Host.Run(CatalogTests.Scenario, scenario);
		}
	}

	// The trade catalog: prices and VAT, discount rules, the CommerceML import of the sample files
	// in tests/data/catalog/ stage by stage, and the installer. Work that needs the catalog's
	// tables runs in CatalogHostedSite up to the database, which has none of them.
	public class CatalogTests : IClassFixture<CatalogHostedSite>, IDisposable
	{
		private readonly CatalogHostedSite site;

		public CatalogTests(CatalogHostedSite site)
		{
			this.site = site;
		}

		public void Dispose()
		{
			// HttpContext.Current is a static slot, and
			// PriceSetBelongsToTheSignedInUserAndIsReadOnly fills it, so clearing it here stops
			// that context and user from reaching the next test.
			HttpContext.Current = null;
		}

		public static string Scenario(string name)
		{
			// Only private static methods are searched, so a scenario must be private, static and
			// parameterless, and must return string; a public or misspelled name gives null from
			// GetMethod and a NullReferenceException here.
			return (string)typeof(CatalogTests).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
		}

		// The name of the exception the action ends in ("none" when it ends normally).
		private static string Outcome(Action action)
		{
			try
			{
				action();
				return "none";
			}
			catch (Exception e)
			{
				// A type whose initializer already met the database says so in its inner exception.
				while ((e is TargetInvocationException || e is TypeInitializationException) && e.InnerException != null)
					e = e.InnerException;
				// Only the short type name is kept, so expected strings such as "SqlException"
				// carry no namespace or message.
				return e.GetType().Name;
			}
		}

		private static BXRole Role(int id, string name)
		{
			// The same text fills both name arguments, and the last two are null; the role tests
			// vary only the id and the name's case.
			return new BXRole(id, name, name, null, null);
		}

		#region Catalog items, prices, price types, VAT rates, extras

		[Fact]
		public void CreateUpdateAndDeleteStampTheRowAndGoToTheDatabase()
		{
			// Reading left to right: creating a VAT rate, updating a price type, deleting a
			// non-base price type and listing VAT rates all reach the database, while deleting an
			// unsaved item stops earlier with InvalidOperationException.
			Assert.Equal("vat:SqlException;type:SqlException;base:SqlException;item:InvalidOperationException;list:SqlException",
				site.Run(nameof(SaveAndListInTheSite)));
		}

		private static string SaveAndListInTheSite()
		{
			// A save first tells the modules' listeners (read from the database) about it.
			BXCatalogVATRate vat = new BXCatalogVATRate { Name = "VAT 20", Value = 20m };
			BXCatalogPriceType type = new BXCatalogPriceType { Code = "RETAIL", CurrencyId = 1 };
			type.LocalizationInfos = new[] { new BXCatalogPriceTypeLocalizationInfo("en", "Retail") };

			// A price type is deleted only when it is not the base one, which is looked up first.
			BXCatalogPriceType retail = new BXCatalogPriceType { Code = "RETAIL" };
			// With an id set, Delete treats the object as an existing row, so it proceeds to the
			// base-type lookup, which is the step the expected SqlException comes from.
			retail.Id = 4;

			return "vat:" + Outcome(vat.Create) + ";type:" + Outcome(type.Update) + ";base:" + Outcome(retail.Delete)
				// A catalog item that was never saved can't be deleted (it is first detached from its product).
				+ ";item:" + Outcome(new BXCatalogItem(9).Delete)
				+ ";list:" + Outcome(() => BXCatalogVATRate.GetList(null, null));
		}

		[Fact]
		public void PriceTypeRolesLetBuyersViewAndGuestsStandForEveryone()
		{
			BXCatalogPriceType type = new BXCatalogPriceType();
			// Two separate role kinds are kept, one for viewing and one for buying; the second
			// SetAllowedToViewRoles call below is expected to leave the Wholesale buyer role in
			// place.
			type.SetAllowedToViewRoles(new[] { Role(4, "Partner") });
			type.SetAssignedToRoles(new[] { Role(5, "Wholesale") });
			// Setting one kind again replaces only that kind.
			type.SetAllowedToViewRoles(new[] { Role(6, "Viewer") });

			Assert.Equal(new[] { "Viewer" }, type.GetAllowedToViewRoleNames());
			Assert.Equal(new[] { "Wholesale" }, type.GetAssignedToRoleNames());
			// Changing roles alone is expected to mark the object as needing a save.
			Assert.True(type.IsDirty);

			// The role is matched even though its name here is written in capitals.
			Assert.True(type.IsUserAuthorizedToView(new[] { Role(6, "VIEWER") }));
			Assert.False(type.IsUserAuthorizedToBuy(new[] { Role(6, "Viewer") }));
			// Wholesale was only assigned for buying, yet the test expects it to grant viewing as
			// well: a buyer may always see the price.
			Assert.True(type.IsUserAuthorizedToView(new[] { Role(5, "wholesale") }));
			// A null role list grants nothing while specific roles are set.
			Assert.False(type.IsUserAuthorizedToView((IEnumerable<BXRole>)null));

			BXCatalogPriceType open = new BXCatalogPriceType();
			open.SetAssignedToRoles(new[] { Role(1, "Guest") });
			// Once Guest is assigned, even no roles and no user at all are allowed to buy, so
			// Guest acts as everyone.
			Assert.True(open.IsUserAuthorizedToBuy((IEnumerable<BXRole>)null));
			Assert.True(open.IsUserAuthorizedToBuy((BXUser)null));
			// No roles at all: nobody.
			Assert.False(new BXCatalogPriceType().IsUserAuthorizedToView((BXUser)null));
		}

		[Fact]
		public void PriceTypeIsNamedByItsLocalizationElseByItsCode()
		{
			BXCatalogPriceType type = new BXCatalogPriceType();
			type.Code = "BASE";
			// Of the four entries, the test expects only "en" and "ru" to be kept: "EN" and "en"
			// name the same locale and the later name wins, and "de" has no name and is dropped.
			type.SetValue("LocalizationXml",
				"<localization localeName=\"EN\" name=\"Old\" /><localization localeName=\"de\" />" +
				"<localization localeName=\"en\" name=\"Base price\" /><localization localeName=\"ru\" name=\"Базовая\" />");

			Assert.Equal(new[] { "en", "ru" }, Array.ConvertAll(type.LocalizationInfos, li => li.LocaleName));
			// The lookup ignores case, so "EN" finds the entry stored as "en"; "de" has no entry
			// and falls back to the Code.
			Assert.Equal("Base price", type.GetLocalizedName("EN"));
			Assert.Equal("Базовая", type.GetLocalizedName("ru"));
			Assert.Equal("BASE", type.GetLocalizedName("de"));
		}

		[Fact]
		public void PricesAddOrTakeOutVatInTheirOwnCurrency()
		{
			BXCatalogPrice net = new BXCatalogPrice { Value = 100m, CurrencyId = 3, VATIncluded = false };
			decimal price, vat;
			// A net price of 100 in its own currency 3 with 20% VAT and VAT included gives 100 +
			// 100 x 0.20 = 120, with VAT 20.
			BXCatalogPrice.CalculatePrice(net, 3, 20m, true, 2, out price, out vat);
			Assert.Equal(new[] { 120m, 20m }, new[] { price, vat });
			// Without VAT included, the price stays at 100 while the VAT amount is still reported
			// as 20.
			BXCatalogPrice.CalculatePrice(net, 0, 20m, false, 2, out price, out vat);
			Assert.Equal(new[] { 100m, 20m }, new[] { price, vat });

			BXCatalogPrice gross = new BXCatalogPrice { Value = 100m, CurrencyId = 3, VATIncluded = true };
			// A gross 100 at 18% without VAT is taken back out: 100 / 1.18 = 84.7457..., rounded
			// to 2 digits gives 84.75, and the VAT is 100 - 84.75 = 15.25.
			BXCatalogPrice.CalculatePrice(gross, 3, 18m, false, 2, out price, out vat);
			Assert.Equal(new[] { 84.75m, 15.25m }, new[] { price, vat });

			Assert.Throws<ArgumentNullException>(() => BXCatalogPrice.CalculatePrice(null, 3, 18m, false, 2, out price, out vat));
			Assert.Throws<ArgumentException>(() => new BXCatalogPrice(0, new BXCatalogPriceType()));
			Assert.Throws<ArgumentException>(() => BXCatalogPrice.GetPrice(5, 0));
			Assert.Throws<ArgumentException>(() => BXCatalogPrice.GetByXmlId(""));
			Assert.Throws<ArgumentException>(() => BXCatalogPriceType.GetByXmlId(null));
			// A price type with id 0 quietly gives null, whereas a VAT rate with id 0 (next line)
			// throws ArgumentException; callers must handle each differently.
			Assert.Null(BXCatalogPriceType.GetById(0));
			Assert.Throws<ArgumentException>(() => BXCatalogVATRate.GetById(0));
			Assert.Throws<ArgumentException>(() => BXCatalogItem.GetSKUs(0));
		}

		#endregion

		#region Client prices and price sets

		[Fact]
		public void ClientPriceOfAnItemWithoutVatRateIsItsMarkedPrice()
		{
			BXCatalogItem item = new BXCatalogItem(5);
			BXCatalogPrice price = new BXCatalogPrice { Value = 99.999m, CurrencyId = 3, VATIncluded = true, QuantityFrom = 10 };

			BXCatalogClientPrice clientPrice = new BXCatalogClientPrice(item, price, 7, 3, true);
			// The item has no VAT rate, so no VAT is added or taken out, and 99.999 is expected to
			// come out as 100 after rounding.
			Assert.Equal(100m, clientPrice.MarkedPrice);
			Assert.Equal(clientPrice.MarkedPrice, clientPrice.SellingPrice);
			Assert.Equal(0m, clientPrice.VAT);
			// The rate string keeps three decimals even when the rate is zero.
			Assert.Equal("0.000", clientPrice.VATRateAsString);

			Assert.Throws<ArgumentNullException>(() => new BXCatalogClientPrice(null, price, 7, 3, true));
		}

		[Fact]
		public void PriceSetBelongsToTheSignedInUserAndIsReadOnly()
		{
			// A bare context with an empty file name and query string, created only so the price
			// set can read the current user.
			HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/catalog/", ""), new HttpResponse(TextWriter.Null));
			HttpContext.Current.User = new BXPrincipal(new BXIdentity(0, "", ""));

			BXCatalogItem item = new BXCatalogItem(5);
			List<int> types = new List<int> { 2, 1 };
			BXCatalogClientPriceSet set = new BXCatalogClientPriceSet(item, 0, 0, 3, true, types, BXCatalogClientPriceSetMode.SellingOnly);
			// Adding to the list after construction must not change the set: PriceTypeIds is
			// expected to stay 2, 1 in the given order, so the set keeps its own copy.
			types.Add(9);

			Assert.Equal(0, set.UserId);
			Assert.Equal(new[] { 2, 1 }, set.PriceTypeIds);
			Assert.True(set.IsReadOnly);
			// Without a quantity there is no current selling price, and a quantity must be positive.
			Assert.Null(set.GetCurrentSellingPrice());
			Assert.Throws<ArgumentException>(() => set.GetSellingPrice(0));
			Assert.Throws<NotSupportedException>(() => set.Add(null));
			Assert.Throws<NotSupportedException>(() => set.RemoveAt(0));

			// Nobody signed in and no user given.
			HttpContext.Current.User = new BXPrincipal(new System.Security.Principal.GenericIdentity(""));
			Assert.Throws<InvalidOperationException>(() => new BXCatalogClientPriceSet(item, 1, 0, 3, true, null, BXCatalogClientPriceSetMode.View));
			// An item id of 0 is refused with ArgumentException, while a null item gives
			// ArgumentNullException.
			Assert.Throws<ArgumentException>(() => new BXCatalogClientPriceSet(0, 1, 7, 3, true, null, BXCatalogClientPriceSetMode.View));
			Assert.Throws<ArgumentNullException>(() => new BXCatalogClientPriceSet(null, 1, 7, 3, true, null, BXCatalogClientPriceSetMode.View));
		}

		[Fact]
		public void PriceSetReadsThePriceTypesAndStockFromTheDatabase()
		{
			Assert.Equal("prices:SqlException;balance:SqlException", site.Run(nameof(PricesAndStockInTheSite)));
		}

		private static string PricesAndStockInTheSite()
		{
			HttpContext.Current.User = new BXPrincipal(new BXIdentity(0, "", ""));
			BXCatalogClientPriceSet set = new BXCatalogClientPriceSet(new BXCatalogItem(5), 2, 0, 3, true, null, BXCatalogClientPriceSetMode.View);
			// The helper is disposed when the using block ends, after both outcomes have been
			// taken; the test expects both the current selling price and the stock update to reach
			// the database.
			using (BXSqlTransactionHelper helper = new BXSqlTransactionHelper(null, null, true))
				return "prices:" + Outcome(() => set.GetCurrentSellingPrice())
					+ ";balance:" + Outcome(() => BXCatalog.UpdateBalance(new[] { new BalanceInfo { ElementId = 5, Quantity = 2 } }, helper, new List<string>()));
		}

		#endregion

		#region Discounts

		private static BXCatalogDiscountContext Cart(int productId, int[] sectionIds, params BXDiscountItem[] products)
		{
			// Product is the cart entry whose Id matches productId, or null if none does;
			// SectionIds is a copy, so the caller's array is not changed.
			return new BXCatalogDiscountContext
			{
				Product = Array.Find(products, p => p.Id == productId),
				SectionIds = new List<int>(sectionIds),
				Products = products
			};
		}

		[Fact]
		public void DiscountRuleFromTheEditorDecidesOnProductSectionAndCart()
		{
			// As the editor posts it: product 5 or a product of section 12, and more than 10 in the cart.
			DiscountGUITreeElement root = new DiscountGUITreeElement { TypeId = "ConditionGroup" };
			root.Values["All"] = "All";
			root.Values["True"] = "true";
			DiscountGUITreeElement any = new DiscountGUITreeElement { TypeId = "ConditionGroup" };
			any.Values["All"] = "Any";
			any.Values["True"] = "true";
			DiscountGUITreeElement product = new DiscountGUITreeElement { TypeId = "ProductElementId" };
			product.Values["LogicalIs"] = "Equal";
			product.Values["ProductElementId"] = "5";
			product.Values["ProductElementIdName"] = "Green tea";
			DiscountGUITreeElement section = new DiscountGUITreeElement { TypeId = "ProductSectionId" };
			section.Values["LogicalIs"] = "IsInSection";
			section.Values["ProductSectionId"] = "12";
			section.Values["ProductSectionIdName"] = "Tea";
			any.Children.Add(product);
			any.Children.Add(section);
			DiscountGUITreeElement quantity = new DiscountGUITreeElement { TypeId = "QuantityGroup" };
			quantity.Values["NumberOperators"] = "GreaterThan";
			quantity.Values["All"] = "All";
			quantity.Values["Input_decimal"] = "10";
			DiscountGUITreeElement counted = new DiscountGUITreeElement { TypeId = "ProductElementId" };
			counted.Values["LogicalIs"] = "NotEqual";
			counted.Values["ProductElementId"] = "0";
			counted.Values["ProductElementIdName"] = "";
			quantity.Children.Add(counted);
			root.Children.Add(any);
			root.Children.Add(quantity);

			// The editor tree becomes the stored XML, and the parser is given the root element's
			// OuterXml, just as it would get a rule saved by the editor.
			string xml = BXDiscountGUIHelper.GUITreeToDiscountTree(root);
			XmlDocument stored = new XmlDocument();
			stored.LoadXml(xml);
			CheckDiscountDelegate check = BXDiscountFilterParser.GetDelegateFromString(stored.DocumentElement.OuterXml);

			BXDiscountItem tea = new BXDiscountItem { Id = 5, Price = 2.5m, Quantity = 8 };
			BXDiscountItem cup = new BXDiscountItem { Id = 6, Price = 4m, Quantity = 3 };
			// Tea is product 5, so the "any" group holds. The quantity group counts products whose
			// id is not 0, so 8 + 3 = 11 > 10 and both groups pass.
			Assert.True(check(Cart(5, new int[0], tea, cup)));
			Assert.True(check(Cart(6, new[] { 12 }, tea, cup)));
			// Cup in section 13 is neither product 5 nor in section 12, so the "any" group fails.
			Assert.False(check(Cart(6, new[] { 13 }, tea, cup)));
			cup.Quantity = 2;
			// Now 8 + 2 = 10, which is not greater than 10, so the quantity group fails even for
			// product 5.
			Assert.False(check(Cart(5, new int[0], tea, cup)));

			// The editor reads the stored rule back as its tree.
			string json = BXDiscountGUIHelper.DiscountTreeToJSON(stored.DocumentElement.OuterXml, true);
			// The output is JavaScript object text with unquoted keys and single quotes rather
			// than strict JSON, so it is matched as text.
			Assert.StartsWith("{ typeId:'ConditionGroup', values:{All:'All', True:'true'}, children:[{ typeId:'ConditionGroup'", json);
			Assert.Contains("{ typeId:'ProductSectionId', values: {LogicalIs:'IsInSection', 'ProductSectionId':'12' ,'ProductSectionIdName':'Tea'}, children:[] }", json);
		}

		[Fact]
		public void DiscountRulesNegateGroupsAndSumTheCart()
		{
			// Neither product 5 nor section 12.
			CheckDiscountDelegate neither = BXDiscountFilterParser.GetDelegateFromString(
				"<All condition=\"false\">" +
				"<Equal><Entity kind=\"paramProp\" type=\"int\">ProductElementId</Entity><Entity kind=\"constant\" type=\"int\">5</Entity></Equal>" +
				"<IsInSection><Entity kind=\"paramProp\" type=\"int\">ProductSectionId</Entity><Entity kind=\"constant\" type=\"int\">12</Entity></IsInSection>" +
				"</All>");
			BXDiscountItem tea = new BXDiscountItem { Id = 5, Price = 2m, Quantity = 3 };
			BXDiscountItem cup = new BXDiscountItem { Id = 6, Price = 5m, Quantity = 1 };
			// With condition="false", the group holds only when every child is false: product 5
			// matches Equal, so it fails.
			Assert.False(neither(Cart(5, new int[0], tea, cup)));
			Assert.False(neither(Cart(6, new[] { 12 }, tea, cup)));
			// Cup in section 3 matches neither child, so the negated group holds.
			Assert.True(neither(Cart(6, new[] { 3 }, tea, cup)));

			// The cart's sum over the products that are not product 6: 2 x 3 = 6.
			CheckDiscountDelegate sum = BXDiscountFilterParser.GetDelegateFromString(
				"<GreaterThanOrEqual><TotalSum condition=\"All\">" +
				"<NotEqual><Entity kind=\"paramGroupProp\" type=\"int\">ProductElementId</Entity><Entity kind=\"constant\" type=\"int\">6</Entity></NotEqual>" +
				"</TotalSum><Entity kind=\"constant\" type=\"decimal\">6</Entity></GreaterThanOrEqual>");
			// Only tea passes the NotEqual filter, so the sum is 2 x 3 = 6 >= 6; cup's 5 x 1 is
			// left out.
			Assert.True(sum(Cart(6, new int[0], tea, cup)));
			tea.Quantity = 2;
			// After the change, tea gives 2 x 2 = 4 < 6.
			Assert.False(sum(Cart(6, new int[0], tea, cup)));
		}

		[Fact]
		public void DiscountRuleDecimalsReadAlikeOnASiteWhoseCultureWritesAComma()
		{
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// Under ru-RU the decimal separator is a comma, so the constant "5.5" is expected to
			// be read the same as under any other culture.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
			try
			{
				// The cart's sum of 5.5 or more, over every product.
				CheckDiscountDelegate sum = BXDiscountFilterParser.GetDelegateFromString(
					"<GreaterThanOrEqual><TotalSum condition=\"All\">" +
					"<NotEqual><Entity kind=\"paramGroupProp\" type=\"int\">ProductElementId</Entity><Entity kind=\"constant\" type=\"int\">0</Entity></NotEqual>" +
					"</TotalSum><Entity kind=\"constant\" type=\"decimal\">5.5</Entity></GreaterThanOrEqual>");
				BXDiscountItem tea = new BXDiscountItem { Id = 5, Price = 2.5m, Quantity = 2 };
				// 2.5 x 2 = 5 < 5.5; with a quantity of 3 the sum is 7.5, which passes.
				Assert.False(sum(Cart(5, new int[0], tea)));
				tea.Quantity = 3;
				Assert.True(sum(Cart(5, new int[0], tea)));
			}
			finally
			{
				// The culture is restored in finally so that later tests on this thread are not
				// parsed under ru-RU.
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void DiscountRulesRejectWrongConstantsAndUnknownNodes()
		{
			// A constant whose text does not fit its declared int type is refused while the
			// delegate is built, not when it is called.
			Assert.Throws<ArgumentException>(() => BXDiscountFilterParser.GetDelegateFromString(
				"<Equal><Entity kind=\"paramProp\" type=\"int\">ProductElementId</Entity><Entity kind=\"constant\" type=\"int\">five</Entity></Equal>"));
			// A known but unsupported node type throws, whereas a name the parser does not know at
			// all returns null from BuildRule.
			Assert.Throws<NotImplementedException>(() => BXDiscountFilterParser.GetDelegateFromString("<StartsWith />"));
			// An unknown node gives no expression.
			Assert.Null(BXDiscountFilterParser.BuildRule(new XmlDocument().CreateElement("Between")));
		}

		[Fact]
		public void DiscountsAreFoundAmongTheActiveOnesInTheDatabase()
		{
			Assert.Equal("SqlException", site.Run(nameof(FindDiscountInTheSite)));
		}

		private static string FindDiscountInTheSite()
		{
			// The test expects the discount search to reach the database before deciding anything.
			BXCatalogFindDiscountInfo info = new BXCatalogFindDiscountInfo(7, new[] { 2 }, new BXCatalogItem(5), 1, 100m, 1, new[] { 12 }, "s1", 3);
			return Outcome(() => BXCatalogDiscountManager.FindSuitableDiscount(info));
		}

		#endregion

		#region CommerceML import

		[Fact]
		public void ImportReadsTheCatalogFileStageByStage()
		{
			// The header yields the kind, schema version, date pattern, the separator and digit
			// count for sums and for quantities, and the classifier. The catalog stage fails at
			// the database, yet it has already recorded its stage and set differential mode. Items
			// and price types stop with InvalidOperationException, and the saved context reads
			// back with its kind, file name and differential flag.
			Assert.Equal(
				"type:Catalog;schema:2.05;date:dd.MM.yyyyTHH:mm:ss;sum:.2;quantity:,0;classifier:cls-0001|Классификатор (Основной каталог товаров)" +
				";catalog:SqlException;stage:Catalog;differential:True" +
				";items:InvalidOperationException;offers:InvalidOperationException;resumed:Catalog|import.xml|True",
				site.Run(nameof(ImportCatalogInTheSite)));
		}

		private static string ImportCatalogInTheSite()
		{
			BXCmlImportSettings settings = new BXCmlImportSettings();
			settings.SiteList.Add("s1");
			BXCmlImport import = new BXCmlImport();
			// The import's own Context is used, so the context the import works on and the one the
			// scenario inspects are the same object.
			BXCmlImportContext context = import.Context;
			context.CurrentFileName = "import.xml";
			context.WorkingDir = "~/upload/cml/";

			// The file's header, classifier and kind.
			import.ProcessContext(context, settings);
			StringBuilder result = new StringBuilder();
			result.Append("type:").Append(context.ContentType)
				.Append(";schema:").Append(context.Info.SchemaVersion)
				.Append(";date:").Append(context.Info.GetDateTimeFormat())
				.Append(";sum:").Append(context.Info.SumFormatInfo.DecimalSeparator).Append(context.Info.SumFormatInfo.DecimalDigits)
				.Append(";quantity:").Append(context.Info.QuantityFormatInfo.DecimalSeparator).Append(context.Info.QuantityFormatInfo.DecimalDigits)
				.Append(";classifier:").Append(context.Classifier.Id).Append("|").Append(context.Classifier.Name);

			// The catalog stage reads the catalog element, then looks for its info-block.
			result.Append(";catalog:").Append(Outcome(() => import.ProcessCatalog(context, settings)))
				.Append(";stage:").Append(context.Progress.Stage)
				.Append(";differential:").Append(context.IsDifferential());

			// Items need the info-block of the catalog stage; price types need an offers file.
			result.Append(";items:").Append(Outcome(() => import.ProcessCatalogItems(context, settings)))
				.Append(";offers:").Append(Outcome(() => import.ProcessPriceTypes(context, settings)));

			// A batched run resumes from the context as saved between requests.
			context.Progress.FileName = context.CurrentFileName;
			// Progress carries the file name and kind, so they are copied there before saving; the
			// resumed context is checked for these values.
			context.Progress.ContentType = context.ContentType;
			StringBuilder saved = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(saved, new XmlWriterSettings { OmitXmlDeclaration = true }))
				context.WriteXml(writer);
			BXCmlImportContext resumed = new BXCmlImportContext();
			using (XmlReader reader = XmlReader.Create(new StringReader(saved.ToString())))
			{
				// ReadXml is given a reader already on the root element, because the writer
				// omitted the XML declaration and MoveToContent skips anything before the element.
				reader.MoveToContent();
				resumed.ReadXml(reader);
			}
			result.Append(";resumed:").Append(resumed.ContentType).Append("|").Append(resumed.Progress.FileName)
				.Append("|").Append(resumed.Catalog.Differential);
			return result.ToString();
		}

		[Fact]
		public void ImportOfOffersStartsWithThePriceTypesAndARunWithTheImportTables()
		{
			// The offers file's header reads with a comma and 2 digits for sums. It has no catalog
			// stage to run, so that step fails with InvalidOperationException, while price types
			// reach the database. A whole run fails at the database, and a missing file fails with
			// InvalidOperationException.
			Assert.Equal("type:Offers;sum:,2;catalog:InvalidOperationException;priceTypes:SqlException;stage:PriceTypes;run:SqlException;missing:InvalidOperationException",
				site.Run(nameof(ImportOffersInTheSite)));
		}

		private static string ImportOffersInTheSite()
		{
			BXCmlImportSettings settings = new BXCmlImportSettings();
			BXCmlImport import = new BXCmlImport();
			BXCmlImportContext context = new BXCmlImportContext();
			context.CurrentFileName = "offers.xml";
			context.WorkingDir = "~/upload/cml/";
			import.ProcessContext(context, settings);

			string result = "type:" + context.ContentType
				+ ";sum:" + context.Info.SumFormatInfo.DecimalSeparator + context.Info.SumFormatInfo.DecimalDigits
				+ ";catalog:" + Outcome(() => import.ProcessCatalog(context, settings))
				+ ";priceTypes:" + Outcome(() => import.ProcessPriceTypes(context, settings))
				+ ";stage:" + context.Progress.Stage;

			// A whole run first prepares the import tables.
			settings.FileNames = new[] { "~/upload/cml/import.xml", "~/upload/cml/offers.xml" };
			// FileNames takes virtual paths, and the whole run is expected to reach the database
			// before reading either file.
			result += ";run:" + Outcome(() => import.Process(settings));

			BXCmlImportContext missing = new BXCmlImportContext();
			missing.CurrentFileName = "absent.xml";
			missing.WorkingDir = "~/upload/cml/";
			return result + ";missing:" + Outcome(() => import.ProcessContext(missing, settings));
		}

		[Fact]
		public void ImportNumberAndDateFormatsAreParsed()
		{
			BXCmlNumberFormatInfo format = new BXCmlNumberFormatInfo(BXCmlNumberFormatKind.Quantity);
			// The two keys set the digit count and the separator, which the test expects to read
			// back as 3 and ".".
			format.Parse("ЧДЦ=3; ЧРД=.");
			Assert.Equal(new object[] { 3, "." }, new object[] { format.DecimalDigits, format.DecimalSeparator });
			// A digit key without a value stops the parse with the defaults.
			format.Parse("ЧДЦ=; ЧРД=.");
			// With an empty digit value, both fields return to 2 and "," rather than keeping 3 and
			// "." from the previous parse.
			Assert.Equal(new object[] { 2, "," }, new object[] { format.DecimalDigits, format.DecimalSeparator });

			string pattern;
			Assert.True(BXCmlCommercialInfo.TryParseDateTimeFormat("ДФ=ДД.ММ.ГГГГ; ДЛФ=DT", out pattern));
			// Only the date part of the pattern is returned; with no date key, as on the next
			// line, the parse fails.
			Assert.Equal("dd.MM.yyyy", pattern);
			Assert.False(BXCmlCommercialInfo.TryParseDateTimeFormat("ДЛФ=T", out pattern));
		}

		#endregion

		#region Module, installer, settings

		[Fact]
		public void InstallerIsFoundInTheSiteAndWorksOnTheDatabase()
		{
			// The installer is found by module id without the database, but uninstalling is
			// expected to fail there.
			Assert.Equal("installer:catalog;uninstall:SqlException", site.Run(nameof(InstallInTheSite)));
		}

		private static string InstallInTheSite()
		{
			BXModuleInstaller installer = new BXCatalogModule().GetInstaller();
			// Uninstalling reads the module's operations back to remove them.
			return "installer:" + installer.ModuleId + ";uninstall:" + Outcome(installer.UninstallDB);
		}

		#endregion
	}
}
