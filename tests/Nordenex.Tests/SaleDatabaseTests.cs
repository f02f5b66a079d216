/*
 * Drives the shop's sale features end to end inside an installed site. Each xUnit fact runs one
 * SaleJobs method through the fixture's host and compares the lines it returns with an expected
 * list. The Shop fixture installs the iblock, currency, catalog and sale modules and runs Prepare
 * once, so every fact in the class shares one database. That database holds the national currency,
 * a base price type, two goods, customer types, order fields and two statuses. The jobs build
 * carts and orders through FillCart and Order, read them back through the sale API, and flatten
 * what they see into short strings with Money, Text and Found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nordenex.Catalog;
using Nordenex.Currency;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Nordenex.Sale;
using Nordenex.Sale.SaleCart;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The shop on the SQL Server stand-in, in a site as main's installer leaves it (InstalledSite)
	/// with iblock's, currency's, catalog's and sale's install scripts, and what the installers' data
	/// steps write (the national currency, a price type every visitor buys at), with two goods of a
	/// catalog over an info block. The jobs run through the sale part's own API.
	/// </summary>
	public class SaleDatabaseTests : IClassFixture<SaleDatabaseTests.Shop>
	{
		/// <summary>
		/// Built once for the whole class by xUnit. The base constructor takes the module types
		/// whose install scripts are applied, and Prepare then writes the data the jobs read, so a
		/// change in Prepare reaches every fact.
		/// </summary>
		public sealed class Shop : InstalledSite
		{
			public Shop() : base(typeof(BXIBlockModule), typeof(BXCurrencyModule), typeof(BXCatalogModule), typeof(BXSaleModule))
			{
				// Prepare runs in the site's domain through the host, like every job; its bool
				// result only marks that it ran to the end.
				Host.Run(SaleJobs.Prepare);
			}
		}

		/// <summary>
		/// The one Shop that xUnit hands to this class, so rows written by one job stay in the
		/// database for the jobs that run after it.
		/// </summary>
		private readonly Shop shop;

		public SaleDatabaseTests(Shop shop)
		{
			this.shop = shop;
		}

		/// <summary>
		/// Expected: tea and coffee are added at quantity 1 each to one cart, and coffee is raised
		/// to 5 and then removed, which leaves 1. The guest's 2 tea merged into the signed-in cart
		/// then give tea at 100, quantity 3.
		/// </summary>
		[Fact]
		public void CartTakesGoodsFromTheCatalogAndMergesTheGuestsCartOnSignIn()
		{
			Assert.Equal(new[]
			{
				"added 1,1 same cart True",
				"quantity 5",
				"removed 1",
				"merged True guest cart gone True",
				"Tea 100 x3 /p/tea"
			}, shop.Host.Run(SaleJobs.Cart));
		}

		[Fact]
		public void OrderIsMadeFromTheCartWithItsValuesListedMovedToAStatusAndCancelled()
		{
			// The sum 500 comes from tea 2 × 100 plus coffee 1 × 300. Lines are listed by name, so
			// Coffee comes first, and the cart shows 0 after ordering.
			Assert.Equal(new[]
			{
				"order 500 lines Coffee 300 x1,Tea 100 x2 cart 0",
				"values NAME=Anna K;PHONES=111,222",
				"listed 1 sum 500",
				"status F final True",
				"cancelled True NotSatisfiedWithCost dated True",
				"types Person,Company profile Home NAME=Anna"
			}, shop.Host.Run(SaleJobs.Orders));
		}

		[Fact]
		public void OrderValueOfANumberFieldKeepsItsFractionOnARussianServer()
		{
			// The value 1.5 is saved while the thread's culture writes a decimal comma, and it
			// must read back as 1.5.
			Assert.Equal(new[] { "WEIGHT=1.5" }, shop.Host.Run(SaleJobs.NumberValues));
		}

		[Fact]
		public void PaymentSystemsAreOfferedForTheOrderAndTheCheckResponseIsParsedAndStored()
		{
			// The remote check is expected to stop on TimeZoneNotFoundException with the order
			// left unpaid. The last line is the stored gateway answer, parsed back.
			Assert.Equal(new[]
			{
				"variants Assist (Cards),Cash ()",
				"config Nordenex.Sale.Assist shop 123 check True",
				"remote TimeZoneNotFoundException paid False",
				"parsed AS000 150 RUB ok True AS000;OK;14.12.2026;150.00;RUB"
			}, shop.Host.Run(SaleJobs.Payment));
		}

		[Fact]
		public void CustomDeliveryServicesOfferVariantsForTheOrdersWeightAndSum()
		{
			// Tea 4 × 250 g = 1000 g goes to the courier at 300. Coffee 6 × 1000 g added to the
			// same cart makes 7000 g, which goes to freight at 900. The inactive service is not in
			// either list.
			Assert.Equal(new[]
			{
				"light Courier,Russian Post,EMS Russian Post",
				"BXCSTM$COURIER 300 Courier",
				"heavy Freight,Russian Post,EMS Russian Post",
				"BXCSTM$FREIGHT 900 Freight",
				"described True By van"
			}, shop.Host.Run(SaleJobs.Delivery));
		}

		[Fact]
		public void SaleDiscountsAndCouponsAreAppliedToTheCart()
		{
			// The cart is tea 3 × 100 = 300. Without the coupon only the 50 off the whole cart
			// applies; with it, the 10 percent line discount adds item 30.
			Assert.Equal(new[]
			{
				"without coupon: cart 50",
				"coupons SAVE10",
				"with coupon: cart 50;item 30",
				"shown RUB30.00"
			}, shop.Host.Run(SaleJobs.Discounts));
		}

		[Fact]
		public void OrdersAreExportedWithTheirMappingAndImportedBack()
		{
			// Tea quantity 2 at 100 exports as 2.00 and 200.00. The returned document sets
			// quantity 5 and sum 500 and carries a payment number.
			Assert.Equal(new[]
			{
				"exported 1 Anna|anna@example.org|Tea|2.00|200.00",
				"imported errors 0 paid True doc PAY-7 comment Checked quantity 5 sum 500"
			}, shop.Host.Run(SaleJobs.ExportImport));
		}

		[Fact]
		public void CartRulesAddingByCodeQuantitiesOfOthersAndCartsOfSignedInUsers()
		{
			// Adding by code twice gives one item of 3. A quantity change sent for another user
			// leaves 2, zero removes the item, and a signed-out visitor holding the signed-in
			// cart's id sees 0.
			Assert.Equal(new[]
			{
				"by code 1 item x3 code tea",
				"other user 2, zero removes 0",
				"guest sees owned cart 0"
			}, shop.Host.Run(SaleJobs.CartRules));
		}

		[Fact]
		public void PaymentCheckStopsAtEachMissingPiece()
		{
			// The results follow the order in which the job builds each case: no order, no payment
			// config, a cash system, then a fully paid order.
			Assert.Equal(new[] { "OrderNotFound", "ConfigNotFound", "NotSupported supported False", "AlreadyPaid" }, shop.Host.Run(SaleJobs.PaymentCheckErrors));
		}

		[Fact]
		public void CustomDeliveryServiceRefusesOrdersOutsideItsLimits()
		{
			// The service takes 100 to 2000 g and a cost of 0 to 1000. So 3000 g fails on weight
			// only, a cost of 5000 fails on cost, and the service turned off reports NotEnabled.
			Assert.Equal(new[]
			{
				"weight True site False variants 0",
				"cost True",
				"off NotEnabled"
			}, shop.Host.Run(SaleJobs.DeliveryRules));
		}

		[Fact]
		public void SaleDiscountsKeepToTheirRolesPeriodAndSite()
		{
			// Only the Wholesale member gets the 20 percent line, 60 = 20 percent of 3 × 100. The
			// expired discount and the discount of site s2 show for neither buyer.
			Assert.Equal(new[] { "in role: cart 50;item 60", "not in role: cart 50" }, shop.Host.Run(SaleJobs.DiscountRules));
		}

		[Fact]
		public void ImportRefusesFinalOrdersAndUnknownOnesCancelsMarkedOnesAndDeletingAnOrderTakesItsLinesAndValues()
		{
			// Two errors are expected, one for the final order and one for the unknown number. The
			// final order keeps quantity 1 but takes the comment.
			Assert.Equal(new[]
			{
				"errors 2 quantity 1 comment Late",
				"marked cancelled True AnotherReasons",
				"deleted lines 0 values 0"
			}, shop.Host.Run(SaleJobs.ImportRules));
		}
	}

	/// <summary>The jobs, run in the site's application domain.</summary>
	public static class SaleJobs
	{
		/// <summary>
		/// The site every shop row is written for. DiscountRules writes one discount for site s2 so
		/// that it is left out.
		/// </summary>
		private const string SiteId = "s1";

		/// <summary>
		/// Must run before any job, because Person, Status and Good read the rows it creates and
		/// take the first match.
		/// </summary>
		public static bool Prepare()
		{
			// Marked national so that BXCurrency.NationalCurrencyId and NationalCurrency resolve
			// to it in every job.
			new BXCurrency { Iso4217AlphaCode = "RUB", IsNational = true }.Save();
			// The main installer's roles, in its order: Guest and User are the common roles 2 and 3.
			BXRoleManager.Create("Admin");
			// Only Guest is kept. The base price type is both viewable by and assigned to Guest,
			// which gives the goods a price for the buyers in these jobs.
			BXRole[] guest = { BXRoleManager.Create("Guest") };
			BXRoleManager.Create("User");
			BXCatalogPriceType priceType = new BXCatalogPriceType { IsBase = true, Code = "BASE", CurrencyId = BXCurrency.NationalCurrencyId };
			priceType.SetAllowedToViewRoles(guest);
			priceType.SetAssignedToRoles(guest);
			priceType.Create();

			BXIBlockType type = new BXIBlockType("goods", true, 100);
			type.Save();
			BXIBlock block = new BXIBlock(type.Id, "Goods");
			block.SetSiteIds(new[] { SiteId });
			block.Save();
			new BXCatalog { Id = block.Id }.Save();
			BXCatalogVATRate vat = new BXCatalogVATRate { Active = true, Name = "VAT", Value = 20m };
			vat.Create();
			// Each entry is name|price|weight in grams: tea costs 100 and weighs 250, coffee costs
			// 300 and weighs 1000. Both start with stock 10, with the 20 percent VAT rate counted
			// into the price.
			foreach (string good in new[] { "Tea|100|250", "Coffee|300|1000" })
			{
				string[] parts = good.Split('|');
				BXIBlockElement element = new BXIBlockElement(block.Id, parts[0]);
				element.Save();
				new BXCatalogItem(element.Id) { CatalogId = block.Id, VATRateId = vat.Id, Weight = decimal.Parse(parts[2]), Quantity = 10 }.Save();
				new BXCatalogPrice(element.Id, priceType) { Value = decimal.Parse(parts[1]), VATIncluded = true }.Save();
			}

			// What the sale installer's data step and the admin write: customer types, their order fields, statuses.
			foreach (string name in new[] { "Person", "Company" })
				new BXSaleCustomerType { SiteId = SiteId, Name = name, Code = name.Substring(0, 1), Sort = name.Length }.Save();
			// Each field is a text field bound to the Person type; PHONES is the only one that
			// takes several values. Person sorts 6 and Company 7, their name lengths.
			foreach (string code in new[] { "NAME", "PHONES", "EMAIL" })
			{
				BXSaleOrderField field = new BXSaleOrderField { Code = code, Name = code, CustomTypeId = "Nordenex.System.Text", Multiple = code == "PHONES" };
				field.SetValue("CustomerTypeId", Person);
				field.Save();
			}
			// F is the only final status. Order gives every new order N.
			foreach (string code in new[] { "N", "F" })
				new BXSaleOrderStatus { XmlId = code, IsFinal = code == "F" }.Save();
			return true;
		}

		/// <summary>
		/// Looked up by name on every read, taking the first match, so Prepare's Person row must
		/// already exist.
		/// </summary>
		internal static int Person
		{
			get { return BXSaleCustomerType.GetList(new BXFilter(new BXFilterItem(BXSaleCustomerType.Fields.Name, BXSqlFilterOperators.Equal, "Person")), null)[0].Id; }
		}

		/// <summary>
		/// Finds a status id by its XmlId code ("N" or "F"), taking the first match, and reads the
		/// id as a generic value.
		/// </summary>
		internal static int Status(string code)
		{
			return BXSaleOrderStatus.GetList(new BXFilter(new BXFilterItem(BXSaleOrderStatus.Fields.XmlId, BXSqlFilterOperators.Equal, code)), null)[0].GetValue<int>("Id");
		}

		/// <summary>The buyer's cart filled with the given goods ("name quantity"), resolved through the catalog.</summary>
		internal static IList<BXSaleCartProduct> FillCart(int buyer, params string[] goods)
		{
			// A null id on the first add makes a new cart. Each add returns the cart's id and the
			// next add passes it on, so all the goods land in one cart. For example, "Tea 2" gives
			// element Tea, quantity 2 and detail URL /p/tea.
			string guid = null;
			foreach (string good in goods)
			{
				string[] parts = good.Split(' ');
				guid = BXSaleCartItemManager.AddToCartByElementId(buyer, guid, Good(parts[0]), BXCatalogSaleCartItemResolver.ResolverId, int.Parse(parts[1]), "/p/" + parts[0].ToLowerInvariant());
			}
			// Returns every product in the buyer's cart, not only the ones just added, so a second
			// call also sees the earlier goods.
			return BXSaleCartItemManager.GetByCart(BXSaleCart.GetByUserId(buyer), new List<string>(), buyer, SiteId);
		}

		/// <summary>An order of the buyer's cart, as the ordering page makes it: the order, its lines, the cart emptied.</summary>
		internal static BXSaleOrder Order(int buyer, params string[] goods)
		{
			// Sum is the total of each line's GetTotalCost, for example tea 2 × 100 + coffee 1 ×
			// 300 = 500.
			IList<BXSaleCartProduct> products = FillCart(buyer, goods);
			decimal sum = 0;
			foreach (BXSaleCartProduct p in products)
				sum += p.GetTotalCost();
			// New orders always start in status N, for the Person type, in the national currency.
			BXSaleOrder order = new BXSaleOrder { UserId = buyer, SiteId = SiteId, CustomerTypeId = Person, CurrencyId = BXCurrency.NationalCurrencyId, StatusId = Status("N"), Sum = sum };
			// Saved before the lines so that order.Id exists for them.
			order.Save();
			BXSaleCart cart = BXSaleCart.GetByUserId(buyer);
			List<int> items = new List<int>();
			foreach (BXSaleCartProduct p in products)
			{
				// Each cart product becomes a line of the new order, and its cart item id is
				// collected so that exactly these items are taken out afterwards.
				BXSaleProduct.CreateFromSaleCartProduct(p, order.Id, cart.ResolverId, order.CurrencyId).Save();
				items.Add(p.CartItemId);
			}
			// Emptying the cart after ordering is what gives cart 0 in Orders.
			BXSaleCart.RemoveItems(cart.Id, items);
			return order;
		}

		/// <summary>
		/// Builds values from "CODE=v1,v2" strings. A value with a comma becomes a multiple
		/// property split into its parts, so PHONES=111,222 gives two values; any other value gives
		/// one.
		/// </summary>
		private static BXCustomPropertyCollection Values(params string[] values)
		{
			BXCustomPropertyCollection result = new BXCustomPropertyCollection();
			foreach (string value in values)
			{
				string[] parts = value.Split('=');
				BXCustomProperty property = new BXCustomProperty(parts[0], 0, System.Data.SqlDbType.NVarChar, parts[1].Contains(","), null);
				// Cleared so that the property holds only the split parts.
				property.Values.Clear();
				foreach (string v in parts[1].Split(','))
					property.Values.Add(v);
				result[parts[0]] = property;
			}
			return result;
		}

		private static string Text(BXCustomPropertyCollection values)
		{
			// Flattens values into CODE=v1,v2 pairs joined by semicolons in ordinal order, so the
			// output does not depend on the collection's order. The invariant culture keeps 1.5 as
			// 1.5.
			List<string> r = new List<string>();
			foreach (KeyValuePair<string, BXCustomProperty> pair in values)
			{
				List<string> v = new List<string>();
				foreach (object o in pair.Value.Values)
					v.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
				r.Add(pair.Key + "=" + string.Join(",", v.ToArray()));
			}
			r.Sort(StringComparer.Ordinal);
			return string.Join(";", r.ToArray());
		}

		/// <summary>The element id of a good.</summary>
		internal static int Good(string name)
		{
			// Takes the first element with that exact name.
			return BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.Name, BXSqlFilterOperators.Equal, name)), null)[0].Id;
		}

		/// <summary>A signed-in buyer of the given login: the request's user.</summary>
		internal static int SignIn(string name)
		{
			// Reuses the user when the login already exists, so a name can be signed in again.
			BXUser user = BXUserManager.GetByName(name, "BXSqlMembershipProvider", false);
			if (user == null)
			{
				user = new BXUser { UserName = name, ProviderName = "BXSqlMembershipProvider", Email = name + "@example.org", DisplayName = name };
				user.Create();
			}
			// Makes this buyer the current request's user for the rest of the job.
			System.Web.HttpContext.Current.User = new BXPrincipal(new BXIdentity(user.UserId, name, "BXSqlMembershipProvider"));
			return user.UserId;
		}

		private static string Money(decimal value)
		{
			// Invariant culture, up to two decimals, no trailing zeros: 100.00 prints 100 and
			// 30.00 prints 30.
			return value.ToString("0.##", CultureInfo.InvariantCulture);
		}

		public static string[] Orders()
		{
			List<string> r = new List<string>();
			int buyer = SignIn("order-buyer");
			BXSaleOrder order = Order(buyer, "Tea 2", "Coffee 1");
			List<string> lines = new List<string>();
			foreach (BXSaleProduct p in BXSaleProduct.GetList(new BXFilter(new BXFilterItem(BXSaleProduct.Fields.OrderId, BXSqlFilterOperators.Equal, order.Id)),
				new BXOrderBy(new BXOrderByPair(BXSaleProduct.Fields.Name, BXOrderByDirection.Asc))))
				lines.Add(p.Name + " " + Money(p.Price) + " x" + p.Quantity);
			// The cart count is read through the cart's unique id after Order has removed the
			// items.
			r.Add("order " + Money(order.Sum) + " lines " + string.Join(",", lines.ToArray()) + " cart " + BXSaleCartItemManager.GetQuantity(BXSaleCart.GetByUserId(buyer).UniqueId, buyer, SiteId));

			// The order form's values; a second save of a code replaces its value.
			BXSaleOrderFieldCollection fields = BXSaleOrderField.GetCustomerFields(Person);
			BXSaleOrderValueManager.SetValues(order.Id, fields, Values("NAME=Anna", "PHONES=111,222"), null);
			// This save passes only NAME, and the expected line keeps PHONES, so a save replaces
			// just the codes it is given.
			BXSaleOrderValueManager.SetValues(order.Id, fields, Values("NAME=Anna K"), null);
			r.Add("values " + Text(BXSaleOrderValueManager.GetValues(order.Id, fields, null)));

			BXSaleOrderCollection listed = BXSaleOrder.GetList(new BXFilter(new BXFilterItem(BXSaleOrder.Fields.UserId, BXSqlFilterOperators.Equal, buyer)), null);
			// Listed by the buyer's id; this login has only this one order.
			r.Add("listed " + listed.Count + " sum " + Money(listed[0].Sum));

			// The order is reloaded before each change so that the save works on the stored row,
			// and again after it so that Status and the cancel date come from the database.
			order = BXSaleOrder.GetById(order.Id);
			order.StatusId = Status("F");
			order.Save();
			order = BXSaleOrder.GetById(order.Id);
			r.Add("status " + order.Status.XmlId + " final " + order.Status.IsFinal);

			order.Cancelled = true;
			order.ReasonCancelled = BXSaleOrderCancelReason.NotSatisfiedWithCost;
			order.Save();
			order = BXSaleOrder.GetById(order.Id);
			// Any cancel date other than DateTime.MinValue counts as dated.
			r.Add("cancelled " + order.Cancelled + " " + order.ReasonCancelled + " dated " + (order.CancelledDateUtc != DateTime.MinValue));

			List<string> types = new List<string>();
			foreach (BXSaleCustomerType type in BXSaleCustomerType.GetAllForSite(SiteId))
				types.Add(type.Name);
			BXSaleUserProfile profile = new BXSaleUserProfile { UserId = buyer, CustomerTypeId = Person, Name = "Home" };
			profile.SetValues(fields, Values("NAME=Anna"));
			profile.Save();
			// Read back by user id; this is the buyer's only profile.
			profile = BXSaleUserProfile.GetList(new BXFilter(new BXFilterItem(BXSaleUserProfile.Fields.GetFieldByKey("UserId"), BXSqlFilterOperators.Equal, buyer)), null)[0];
			r.Add("types " + string.Join(",", types.ToArray()) + " profile " + profile.Name + " " + Text(profile.GetValues(fields)));
			return r.ToArray();
		}

		public static string[] NumberValues()
		{
			BXSaleOrder order = Order(SignIn("weight-buyer"), "Tea 1");
			// The WEIGHT field is built in memory and never saved; SetValues gets its code and
			// double type from it.
			BXSaleOrderFieldCollection fields = new BXSaleOrderFieldCollection { new BXSaleOrderField { Code = "WEIGHT", Name = "WEIGHT", CustomTypeId = "Nordenex.System.Double" } };
			BXCustomPropertyCollection values = new BXCustomPropertyCollection();
			values["WEIGHT"] = new BXCustomProperty("WEIGHT", 0, System.Data.SqlDbType.Float, false, 1.5);
			// Saved where the current culture writes a decimal comma.
			CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
			try
			{
				BXSaleOrderValueManager.SetValues(order.Id, fields, values, null);
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
			return new[] { Text(BXSaleOrderValueManager.GetValues(order.Id, fields, null)) };
		}

		public static string[] Payment()
		{
			List<string> r = new List<string>();
			int buyer = SignIn("pay-buyer");
			// Each entry is name|description|controller type id. Cash has an empty description,
			// which prints as "Cash ()".
			foreach (string system in new[] { "Assist|Cards|" + BXAssistPaymentControllerInfo.GetControllerTypeId(), "Cash||" + new BXCashPaymentControllerInfo().ControllerTypeId })
			{
				string[] parts = system.Split('|');
				BXSalePaymentSystem ps = new BXSalePaymentSystem { SiteId = SiteId, Active = true, Name = parts[0], Description = parts[1], Sort = 100 };
				ps.Save();
				BXSalePaymentSystemConfig config = new BXSalePaymentSystemConfig { PaymentSystemId = ps.Id, ControllerTypeId = parts[2] };
				config.SetValue("CustomerTypeId", Person);
				// Only the card gateway gets a shopIdp setting, and the config line reads it back
				// as 123.
				if (parts[0] == "Assist")
					config.ControllerSettings.AddParam("shopIdp", "123");
				config.Save();
			}
			BXSalePaymentContext context = new BXSalePaymentContext();
			context.Request.CustomerTypeId = Person;
			// Offers variants for the Person type. The expected order puts the card gateway first,
			// which Variants[0] below relies on.
			BXSalePaymentManager.PreparePaymentVariants(context);
			List<string> variants = new List<string>();
			foreach (BXSalePaymentVariant v in context.Response.Variants)
				variants.Add(v.Title + " (" + v.Description + ")");
			r.Add("variants " + string.Join(",", variants.ToArray()));

			BXSaleOrder order = Order(buyer, "Coffee 1");
			order.PaymentSystemId = context.Response.Variants[0].Id;
			order.Save();
			BXSalePaymentSystemConfig saved = BXSalePaymentManager.GetPaymentSystemConfig(order);
			// The settings are handed the order before they are read.
			saved.ControllerSettings.Order = order;
			r.Add("config " + saved.ControllerTypeId + " shop " + saved.ControllerSettings.GetString("shopIdp", "") + " check " + BXSalePaymentManager.IsPaymentCheckSupported(order.Id));

			// The check asks the gateway's own fixed address for the last days of Moscow time; on this
			// runtime the Windows zone id it names is not known, and the check stops there, the order unpaid.
			string error;
			// The caught exception's type name is recorded in place of an error code, so both
			// outcomes fit the same line.
			try
			{
				error = BXSalePaymentManager.ProcessPaymentCheck(order.Id).ToString();
			}
			catch (TimeZoneNotFoundException ex)
			{
				error = ex.GetType().Name;
			}
			r.Add("remote " + error + " paid " + BXSaleOrder.GetById(order.Id).Paid);

			// The gateway's answer as the order keeps it, read back through the controller that owns its tag.
			order = BXSaleOrder.GetById(order.Id);
			// Writes the gateway's response XML straight into the order's field.
			// PaymentSystemResponse then reads it back as a typed response, which is cast to the
			// card gateway's class.
			order.SetValue("PaymentSystemResponseXml", "<assistResponse><responseCode>AS000</responseCode><recommendation>OK</recommendation><sum>150.00</sum><currencyAlphaCode>RUB</currencyAlphaCode><originalText>AS000;OK;14.12.2026;150.00;RUB</originalText></assistResponse>");
			order.Save();
			BXAssistPaymentCheckResponse parsed = (BXAssistPaymentCheckResponse)BXSaleOrder.GetById(order.Id).PaymentSystemResponse;
			r.Add("parsed " + parsed.ResponseCode + " " + Money(parsed.Sum) + " " + parsed.Currency.Iso4217AlphaCode + " ok " + parsed.IsSuccessed + " " + parsed.OriginalText);
			return r.ToArray();
		}

		public static string[] Delivery()
		{
			List<string> r = new List<string>();
			// Each entry is code|name|description|weight from|weight to|cost|active. OFF is saved
			// inactive.
			foreach (string service in new[] { "COURIER|Courier|By van|0|5000|300|True", "FREIGHT|Freight|By lorry|5000|0|900|True", "OFF|Off||0|0|10|False" })
			{
				string[] parts = service.Split('|');
				new BXCustomizableDeliveryService
				{
					Code = parts[0], DisplayName = parts[1], Description = parts[2], SiteId = SiteId, Active = bool.Parse(parts[6]),
					WeightFrom = int.Parse(parts[3]), WeightTo = int.Parse(parts[4]), DeliveryCost = decimal.Parse(parts[5]), CurrencyId = BXCurrency.NationalCurrencyId
				}.Save();
			}
			int buyer = SignIn("delivery-buyer");
			foreach (string goods in new[] { "Tea 4", "Coffee 6" })
			{
				// The order's weight and value, from the cart: 4 x 250 g, then 6 x 1000 g more.
				int grams = 0;
				decimal cost = 0;
				foreach (BXSaleCartProduct p in FillCart(buyer, goods))
				{
					// Unit weight times quantity, cut to whole grams. This gives 4 × 250 = 1000,
					// then 1000 + 6 × 1000 = 7000, because the second FillCart returns the whole
					// cart.
					grams += (int)(p.Weight * p.QuantityInCart);
					cost += p.GetTotalCost();
				}
				BXSaleDeliveryContext context = new BXSaleDeliveryContext { SiteId = SiteId };
				context.Request.WeightInGrams = grams;
				context.Request.Cost = cost;
				context.Request.Currency = BXCurrency.NationalCurrency;
				List<string> offered = new List<string>();
				foreach (BXSaleDeliveryServiceInfo info in BXSaleDeliveryManager.GetDeliveryServiceInfos(context))
					offered.Add(info.DisplayName);
				// Under 5000 g counts as light.
				r.Add((grams < 5000 ? "light " : "heavy ") + string.Join(",", offered.ToArray()));
				// The first offered name is looked up as a customizable service, which is then
				// asked for its variants.
				BXCustomizableDeliveryService chosen = BXCustomizableDeliveryService.GetList(new BXFilter(new BXFilterItem(BXCustomizableDeliveryService.Fields.DisplayName, BXSqlFilterOperators.Equal, offered[0])), null)[0];
				chosen.ProcessRequest(context);
				foreach (BXSaleDeliveryVariant v in context.Response.Variants)
					r.Add(v.Id + " " + Money(v.Cost) + " " + v.Title);
			}
			string description;
			// Asks for the courier variant's description by its variant id.
			r.Add("described " + BXSaleDeliveryManager.TryGetVariantDescription("BXCSTM$COURIER", out description) + " " + description);
			return r.ToArray();
		}

		public static string[] Discounts()
		{
			List<string> r = new List<string>();
			int buyer = SignIn("discount-buyer");
			// The 10 percent line discount needs a coupon; the 50 off the whole cart needs none.
			new BXSaleDiscount { Active = true, SiteId = SiteId, Type = BXSaleDiscountType.PercentFromProductPrice, Value = 10m, CurrencyId = BXCurrency.NationalCurrencyId, UseCoupons = true }.Save();
			new BXSaleDiscount { Active = true, SiteId = SiteId, Type = BXSaleDiscountType.FixedSumFromWholeCart, Value = 50m, CurrencyId = BXCurrency.NationalCurrencyId }.Save();
			// The coupon discount is the first discount with UseCoupons set.
			BXSaleDiscount coupon = BXSaleDiscount.GetList(new BXFilter(new BXFilterItem(BXSaleDiscount.Fields.GetFieldByKey("UseCoupons"), BXSqlFilterOperators.Equal, true)), null)[0];
			// The discount's coupons: nothing in the code writes them, the row is put in as the admin's data would be.
			using (BXSqlCommand command = new BXSqlCommand("INSERT INTO b_SaleDiscountCoupon (DiscountId, Coupon, Active) VALUES (@discount, @coupon, 1)"))
			{
				command.AddParameter("@discount", System.Data.SqlDbType.Int, coupon.Id);
				command.AddParameter("@coupon", System.Data.SqlDbType.NVarChar, "SAVE10");
				command.ExecuteNonQuery();
			}
			// Flushed after the raw insert so that the discount manager reads the discounts and
			// the coupon afresh.
			BXSaleDiscountManager.FlushCache();
			List<BXSaleCartProduct> products = new List<BXSaleCartProduct>(FillCart(buyer, "Tea 3"));
			List<int> roles = BXRoleManager.GetAllRolesForUser(buyer).ConvertAll<int>(x => x.RoleId);
			// With an empty coupon list only the cart discount applies, giving cart 50.
			r.Add("without coupon: " + Found(new BXSaleFindDiscountInfo(buyer, roles, products, SiteId, BXCurrency.NationalCurrencyId, new string[0])));

			// The buyer enters the coupon in the cart.
			BXSaleCart cart = BXSaleCart.GetByUserId(buyer);
			// Links the coupon to the cart; the coupons are then read back through the cart.
			new BXCouponToCart(cart.Id, "SAVE10") { Active = true }.Save();
			List<string> coupons = new List<string>();
			foreach (BXCouponToCart c in BXSaleCart.GetById(cart.Id).Coupons)
				coupons.Add(c.CouponString);
			r.Add("coupons " + string.Join(",", coupons.ToArray()));
			BXSaleFindDiscountInfo withCoupon = new BXSaleFindDiscountInfo(buyer, roles, products, SiteId, BXCurrency.NationalCurrencyId, coupons);
			r.Add("with coupon: " + Found(withCoupon));
			// The percent discount is shown as the money it takes off the line.
			r.Add("shown " + BXSaleDiscountManager.FindSuitableDiscounts(withCoupon).Discounts[products[0].ElementId].DiscountDisplayHtml);
			return r.ToArray();
		}

		public static string[] DiscountRules()
		{
			// Four discounts are written: 20 percent for Wholesale only, 30 percent that ended
			// five days ago, 40 percent for site s2, and 50 off the whole cart on s1.
			BXRole wholesale = BXRoleManager.Create("Wholesale");
			BXSaleDiscount forRole = new BXSaleDiscount { Active = true, SiteId = SiteId, Type = BXSaleDiscountType.PercentFromProductPrice, Value = 20m, CurrencyId = BXCurrency.NationalCurrencyId };
			forRole.UserRolesList.Add(wholesale.RoleId);
			forRole.Save();
			new BXSaleDiscount { Active = true, SiteId = SiteId, Type = BXSaleDiscountType.PercentFromProductPrice, Value = 30m, CurrencyId = BXCurrency.NationalCurrencyId, ActiveTo = DateTime.Now.AddDays(-5) }.Save();
			new BXSaleDiscount { Active = true, SiteId = "s2", Type = BXSaleDiscountType.PercentFromProductPrice, Value = 40m, CurrencyId = BXCurrency.NationalCurrencyId }.Save();
			new BXSaleDiscount { Active = true, SiteId = SiteId, Type = BXSaleDiscountType.FixedSumFromWholeCart, Value = 50m, CurrencyId = BXCurrency.NationalCurrencyId }.Save();
			BXSaleDiscountManager.FlushCache();
			List<string> r = new List<string>();
			foreach (string name in new[] { "wholesale-buyer", "retail-buyer" })
			{
				int buyer = SignIn(name);
				if (name == "wholesale-buyer")
					BXRoleManager.AddUserToRole(name, "BXSqlMembershipProvider", "Wholesale");
				List<BXSaleCartProduct> products = new List<BXSaleCartProduct>(FillCart(buyer, "Tea 3"));
				List<int> roles = BXRoleManager.GetAllRolesForUser(buyer).ConvertAll<int>(x => x.RoleId);
				// The label is chosen from the role ids, so each line shows which case it covers.
				r.Add((roles.Contains(wholesale.RoleId) ? "in role: " : "not in role: ") + Found(new BXSaleFindDiscountInfo(buyer, roles, products, SiteId, BXCurrency.NationalCurrencyId, new string[0])));
			}
			return r.ToArray();
		}

		private static string Found(BXSaleFindDiscountInfo info)
		{
			List<string> r = new List<string>();
			// Lists each found discount as "cart" or "item" with its amount, sorted ordinal so
			// that "cart 50" comes before "item 30".
			foreach (BXSaleDiscountFindResultInfo found in BXSaleDiscountManager.FindSuitableDiscounts(info).Discounts.Values)
				r.Add((found.ApplyForAllOrder ? "cart " : "item ") + Money(found.Value));
			r.Sort(StringComparer.Ordinal);
			return string.Join(";", r.ToArray());
		}

		public static string[] ExportImport()
		{
			List<string> r = new List<string>();
			int buyer = SignIn("export-buyer");
			BXSaleOrder order = Order(buyer, "Tea 2");
			BXSaleOrderValueManager.SetValues(order.Id, BXSaleOrderField.GetCustomerFields(Person), Values("NAME=Anna", "EMAIL=anna@example.org"), null);
			// Maps the exported counterparty's name and contact to the NAME and EMAIL order values
			// of Person orders.
			BXSaleExportMapping mapping = new BXSaleExportMapping { CustomerTypeId = Person, ExportType = BXSaleExportMappingExportType.Physical };
			mapping.Mapping["AGENT_NAME"] = new BXSaleOrderFieldMapping { Type = BXSaleOrderFieldMappingType.OrderProperty, Value = "NAME" };
			mapping.Mapping["EMAIL"] = new BXSaleOrderFieldMapping { Type = BXSaleOrderFieldMappingType.OrderProperty, Value = "EMAIL" };
			mapping.Save();

			// Reads only the first document, counterparty and line; the expected document count is
			// 1.
			System.Xml.Linq.XDocument cml = Export(order.Id);
			System.Xml.Linq.XElement doc = cml.Root.Element("Документ");
			System.Xml.Linq.XElement agent = doc.Element("Контрагенты").Element("Контрагент");
			System.Xml.Linq.XElement line = doc.Element("Товары").Element("Товар");
			r.Add("exported " + cml.Root.Elements("Документ").Count() + " " + agent.Element("Наименование").Value + "|" + agent.Element("Контакты").Element("Контакт").Element("Значение").Value
				+ "|" + line.Element("Наименование").Value + "|" + line.Element("Количество").Value + "|" + doc.Element("Сумма").Value);

			// Sent back as the accounting side does: the payment noted, a comment, the quantity and total changed.
			doc.Element("Комментарий").Value = "Checked";
			// Quantity goes from 2.00 to 5.00 and the sum to 500.00. Together with the comment and
			// the two payment attributes, this is what Import should write into the order.
			line.Element("Количество").Value = "5.00";
			doc.Element("Сумма").Value = "500.00";
			doc.Element("ЗначенияРеквизитов").Add(new System.Xml.Linq.XElement("ЗначениеРеквизита",
				new System.Xml.Linq.XElement("Наименование", "Дата оплаты по 1С"), new System.Xml.Linq.XElement("Значение", "2026-12-14")),
				new System.Xml.Linq.XElement("ЗначениеРеквизита",
				new System.Xml.Linq.XElement("Наименование", "Номер оплаты по 1С"), new System.Xml.Linq.XElement("Значение", "PAY-7")));
			// Import collects errors in a list instead of throwing; zero are expected here.
			List<string> errors = Import(cml);
			order = BXSaleOrder.GetById(order.Id);
			BXSaleProduct product = BXSaleProduct.GetList(new BXFilter(new BXFilterItem(BXSaleProduct.Fields.OrderId, BXSqlFilterOperators.Equal, order.Id)), null)[0];
			// The paid flag and the payment document are expected to come from the added
			// attributes.
			r.Add("imported errors " + errors.Count + " paid " + order.Paid + " doc " + order.PaymentDocument + " comment " + order.EmployeeComments + " quantity " + product.Quantity + " sum " + Money(order.Sum));
			return r.ToArray();
		}

		public static string[] CartRules()
		{
			List<string> r = new List<string>();
			int buyer = SignIn("rules-buyer");
			string resolver = BXCatalogSaleCartItemResolver.ResolverId;
			// Adding by code with a null id makes the cart. The second add of the same code goes
			// to the same item, giving quantity 3.
			string guid = BXSaleCartItemManager.AddToCartByCode(buyer, null, "tea", resolver, 1, "/p/tea");
			BXSaleCartItemManager.AddToCartByCode(buyer, guid, "tea", resolver, 2, "/p/tea");
			BXSaleCart cart = BXSaleCart.GetByUserId(buyer);
			BXSaleCartItemCollection items = BXSaleCartItem.GetList(new BXFilter(new BXFilterItem(BXSaleCartItem.Fields.CartId, BXSqlFilterOperators.Equal, cart.Id)), null);
			r.Add("by code " + items.Count + " item x" + items[0].Quantity + " code " + items[0].ElementCode);

			// Another user's quantities don't touch the cart; a quantity of 0 takes the item out.
			string teaCart = BXSaleCartItemManager.AddToCartByElementId(buyer, guid, Good("Tea"), resolver, 2, "/p/tea");
			BXSaleCartItem byId = BXSaleCartItem.GetList(new BXFilter(new BXFilterItem(BXSaleCartItem.Fields.ElementId, BXSqlFilterOperators.Equal, Good("Tea")),
				new BXFilterItem(BXSaleCartItem.Fields.CartId, BXSqlFilterOperators.Equal, cart.Id)), null)[0];
			// buyer + 1000 is a user id other than the buyer's, and the quantity stays 2.
			BXSaleCartItemManager.UpdateQuantityInCart(cart.Id, new Dictionary<int, int> { { byId.Id, 9 } }, buyer + 1000);
			string other = "other user " + BXSaleCartItem.GetById(byId.Id).Quantity;
			BXSaleCartItemManager.UpdateQuantityInCart(cart.Id, new Dictionary<int, int> { { byId.Id, 0 } }, buyer);
			// A removed item reads back as null, which prints as 0.
			r.Add(other + ", zero removes " + (BXSaleCartItem.GetById(byId.Id) == null ? 0 : 1));

			// A signed-out visitor holding the cookie of a signed-in user's cart gets no cart.
			r.Add("guest sees owned cart " + BXSaleCartItemManager.GetQuantity(teaCart, 0, SiteId));
			return r.ToArray();
		}

		public static string[] PaymentCheckErrors()
		{
			List<string> r = new List<string>();
			int buyer = SignIn("check-buyer");
			// No order has id int.MaxValue here, so the check reports OrderNotFound.
			r.Add(BXSalePaymentManager.ProcessPaymentCheck(int.MaxValue).ToString());
			BXSaleOrder order = Order(buyer, "Tea 1");
			order.PaymentSystemId = int.MaxValue;
			order.Save();
			// The order now exists, but its payment system id has no config, so the result is
			// ConfigNotFound.
			r.Add(BXSalePaymentManager.ProcessPaymentCheck(order.Id).ToString());
			BXSalePaymentSystem cash = new BXSalePaymentSystem { SiteId = SiteId, Active = true, Name = "Cash on delivery", Description = "", Sort = 1 };
			cash.Save();
			BXSalePaymentSystemConfig config = new BXSalePaymentSystemConfig { PaymentSystemId = cash.Id, ControllerTypeId = new BXCashPaymentControllerInfo().ControllerTypeId };
			// The cash config is bound to the customer type after Person. The expected result for
			// this order is NotSupported, with IsPaymentCheckSupported false.
			config.SetValue("CustomerTypeId", Person + 1);
			config.Save();
			order.PaymentSystemId = cash.Id;
			order.Save();
			r.Add(BXSalePaymentManager.ProcessPaymentCheck(order.Id) + " supported " + BXSalePaymentManager.IsPaymentCheckSupported(order.Id));
			// Paying the full sum changes the check's answer to AlreadyPaid.
			order.SumPaid = order.Sum;
			order.Save();
			r.Add(BXSalePaymentManager.ProcessPaymentCheck(order.Id).ToString());
			return r.ToArray();
		}

		public static string[] DeliveryRules()
		{
			List<string> r = new List<string>();
			// The limits are 100 to 2000 g and a cost of 0 to 1000, at 50 per delivery.
			BXCustomizableDeliveryService service = new BXCustomizableDeliveryService
			{
				Code = "LOCAL", DisplayName = "Local", Description = "", SiteId = SiteId, Active = true,
				WeightFrom = 100, WeightTo = 2000, CostFrom = 0, CostTo = 1000, DeliveryCost = 50, CurrencyId = BXCurrency.NationalCurrencyId
			};
			service.Save();
			// Reloaded so that the checks run on the stored service.
			service = BXCustomizableDeliveryService.GetById(service.Id);
			// Each entry is site|grams|cost: 3000 g is over the weight limit, and a cost of 5000
			// is over the cost limit.
			foreach (string order in new[] { "s1|3000|100", "s1|500|5000" })
			{
				string[] parts = order.Split('|');
				BXSaleDeliveryContext context = new BXSaleDeliveryContext { SiteId = parts[0] };
				context.Request.WeightInGrams = int.Parse(parts[1]);
				context.Request.Cost = decimal.Parse(parts[2]);
				context.Request.Currency = BXCurrency.NationalCurrency;
				// The flags are read from Response.Error after IsEnabled, each tested by its bit.
				bool enabled = service.IsEnabled(context);
				BXSaleDeliveryResponseError error = context.Response.Error;
				string weight = "weight " + ((error & BXSaleDeliveryResponseError.WeightOutOfRange) != 0), site = " site " + ((error & BXSaleDeliveryResponseError.SiteOutOfRange) != 0);
				// The over-cost case expects IsEnabled false with CostOutOfRange set. The
				// over-weight case also runs ProcessRequest and expects no variants.
				if (parts[2] == "5000")
					r.Add("cost " + (!enabled && (error & BXSaleDeliveryResponseError.CostOutOfRange) != 0));
				else
				{
					service.ProcessRequest(context);
					r.Add(weight + site + " variants " + context.Response.Variants.Count);
				}
			}
			// Turned off in memory only, without saving. The 500 g request is inside the weight
			// limit, so NotEnabled is the only reason left.
			service.Active = false;
			BXSaleDeliveryContext off = new BXSaleDeliveryContext { SiteId = SiteId };
			off.Request.WeightInGrams = 500;
			service.ProcessRequest(off);
			r.Add("off " + off.Response.Error);
			return r.ToArray();
		}

		public static string[] ImportRules()
		{
			List<string> r = new List<string>();
			int buyer = SignIn("import-buyer");
			// Moved to the final status F before it is exported.
			BXSaleOrder final = Order(buyer, "Tea 1");
			final.StatusId = Status("F");
			final.Save();
			System.Xml.Linq.XDocument cml = Export(final.Id);
			System.Xml.Linq.XElement doc = cml.Root.Element("Документ");
			// A final order keeps its lines (the comment is still taken); an order that isn't there is reported.
			doc.Element("Товары").Element("Товар").Element("Количество").Value = "4";
			// The quantity of 4 must not reach the final order, but the comment Late must.
			doc.Element("Комментарий").Value = "Late";
			// A copy of the document, numbered int.MaxValue so that it matches no order, is added
			// as a second document.
			System.Xml.Linq.XElement unknown = new System.Xml.Linq.XElement(doc);
			unknown.Element("Номер").Value = int.MaxValue.ToString(CultureInfo.InvariantCulture);
			cml.Root.Add(unknown);
			// Two errors are expected: one for the final order, one for the unknown number.
			List<string> errors = Import(cml);
			final = BXSaleOrder.GetById(final.Id);
			BXSaleProductCollection lines = BXSaleProduct.GetList(new BXFilter(new BXFilterItem(BXSaleProduct.Fields.OrderId, BXSqlFilterOperators.Equal, final.Id)), null);
			r.Add("errors " + errors.Count + " quantity " + lines[0].Quantity + " comment " + final.EmployeeComments);

			BXSaleOrder marked = Order(buyer, "Coffee 1");
			// The same document is renumbered for a fresh order, and the unknown copy is taken
			// out.
			doc.Element("Номер").Value = marked.Id.ToString(CultureInfo.InvariantCulture);
			unknown.Remove();
			// The added attribute marks the document for deletion; the order is expected to come
			// back cancelled for AnotherReasons.
			doc.Element("ЗначенияРеквизитов").Add(new System.Xml.Linq.XElement("ЗначениеРеквизита",
				new System.Xml.Linq.XElement("Наименование", "ПометкаУдаления"), new System.Xml.Linq.XElement("Значение", "true")));
			Import(cml);
			marked = BXSaleOrder.GetById(marked.Id);
			r.Add("marked cancelled " + marked.Cancelled + " " + marked.ReasonCancelled);

			// Values are written first so that the delete has values to take with it.
			BXSaleOrderValueManager.SetValues(marked.Id, BXSaleOrderField.GetCustomerFields(Person), Values("NAME=Boris"), null);
			// After Delete, no lines and no values are expected under the old id.
			marked.Delete();
			r.Add("deleted lines " + BXSaleProduct.GetList(new BXFilter(new BXFilterItem(BXSaleProduct.Fields.OrderId, BXSqlFilterOperators.Equal, marked.Id)), null).Count
				+ " values " + BXSaleOrderValueManager.GetValues(marked.Id, BXSaleOrderField.GetCustomerFields(Person), null).Count);
			return r.ToArray();
		}

		/// <summary>The order exported as the exchange with the accounting side writes it.</summary>
		private static System.Xml.Linq.XDocument Export(int orderId)
		{
			// The writer is disposed before the text is read, which flushes what WriteCml wrote.
			// The text is then parsed so that the jobs can edit it.
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			using (System.Xml.XmlWriter xml = System.Xml.XmlWriter.Create(text))
				BXSaleOrderExport.WriteCml(xml, new BXFilter(new BXFilterItem(BXSaleOrder.Fields.Id, BXSqlFilterOperators.Equal, orderId)), null);
			return System.Xml.Linq.XDocument.Parse(text.ToString());
		}

		private static List<string> Import(System.Xml.Linq.XDocument cml)
		{
			List<string> errors = new List<string>();
			// Written out again and read through a fresh XmlReader. MoveToContent puts the reader
			// on the root element before ProcessCml, and errors collect in the list.
			using (System.Xml.XmlReader xml = System.Xml.XmlReader.Create(new System.IO.StringReader(cml.ToString())))
			{
				xml.MoveToContent();
				BXSaleOrderImport.ProcessCml(xml, new Uri("http://localhost/"), null, errors);
			}
			return errors;
		}

		public static string[] Cart()
		{
			List<string> r = new List<string>();
			string resolver = BXCatalogSaleCartItemResolver.ResolverId;
			int tea = Good("Tea"), coffee = Good("Coffee");
			// A guest puts two of tea in a cart of the browser's cookie.
			string guestGuid = BXSaleCartItemManager.AddToCartByElementId(0, null, tea, resolver, 2, "/p/tea");
			// The guest cart's row id is kept to check after the merge that the row is gone.
			int guestCartId = BXSaleCart.GetByGuid(guestGuid).Id;

			int buyer = SignIn("cart-buyer");
			// The cart's unique id is a char(38) column: read back, it comes padded.
			string userGuid = BXSaleCartItemManager.AddToCartByElementId(buyer, null, tea, resolver, 1, "/p/tea");
			BXSaleCart cart = BXSaleCart.GetByUserId(buyer);
			// The id comes back padded from the char(38) column, so it is trimmed before
			// comparing.
			bool same = BXSaleCartItemManager.AddToCartByElementId(buyer, userGuid, coffee, resolver, 1, "/p/coffee").Trim() == userGuid;
			// Ordered by id so that tea is items[0] and coffee is items[1].
			BXSaleCartItemCollection items = BXSaleCartItem.GetList(new BXFilter(new BXFilterItem(BXSaleCartItem.Fields.CartId, BXSqlFilterOperators.Equal, cart.Id)),
				new BXOrderBy(new BXOrderByPair(BXSaleCartItem.Fields.Id)));
			r.Add("added " + items[0].Quantity + "," + items[1].Quantity + " same cart " + same);

			BXSaleCartItemManager.UpdateQuantityInCart(cart.Id, new Dictionary<int, int> { { items[1].Id, 5 } }, buyer);
			r.Add("quantity " + BXSaleCartItem.GetById(items[1].Id).Quantity);
			// Only coffee is removed, so the quantity left is tea's 1.
			BXSaleCart.RemoveItems(cart.Id, new List<int> { items[1].Id });
			r.Add("removed " + BXSaleCartItemManager.GetQuantity(userGuid, buyer, SiteId));

			// On sign-in the cookie's guest cart goes into the user's: tea 2 + 1.
			string merged;
			// Passing the guest's id with the signed-in buyer merges the guest cart. merged
			// receives the buyer's padded cart id, and the guest cart row is deleted.
			int quantity = BXSaleCartItemManager.GetQuantityInCartByElementId(guestGuid, tea, buyer, SiteId, out merged);
			r.Add("merged " + (merged.Trim() == userGuid) + " guest cart gone " + (BXSaleCart.GetById(guestCartId) == null));
			foreach (BXSaleCartProduct p in BXSaleCartItemManager.GetByCart(cart, new List<string>(), buyer, SiteId))
				r.Add(p.Name + " " + Money(p.Price) + " x" + p.QuantityInCart + " " + p.DetailUrl + (quantity == p.QuantityInCart ? "" : " quantity " + quantity));
			return r.ToArray();
		}
	}
}
