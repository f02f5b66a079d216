/*
 * Exercises the sale classes without a database: each test builds its own orders, fields,
 * profiles, settings, delivery services and discounts in memory, sets values through SetValue or
 * typed properties, and asserts what reads back. XML payloads go through XmlReader or XmlWriter,
 * and each reader is moved onto its root element before ReadXml is called. Calls that reach
 * manager methods pass only arguments rejected before any lookup, or an order whose state ends the
 * check early. OrderField builds the text order fields that the field-collection and profile tests
 * share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;
using System.Xml;
using Nordenex.Catalog;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Sale;
using Nordenex.Sale.SaleCart;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests
{
	// The shop without SQL Server: the cart, orders and their values, customer profiles, payment
	// settings and checks, delivery rules, discounts, export mapping and import, and the module,
	// each up to the point where a query would start.
	public class SaleTests
	{
		/// <summary>
		/// Builds a single-line or multiple text order field whose Name equals its code, so the
		/// custom-field adapter reports the code as its name. The Id is set through SetValue rather
		/// than a property, and the text type gives the NVarChar DbType asserted later.
		/// </summary>
		private static BXSaleOrderField OrderField(int id, string code, bool multiple)
		{
			BXSaleOrderField field = new BXSaleOrderField();
			field.SetValue("Id", id);
			field.Code = code;
			field.Name = code;
			field.CustomTypeId = "Nordenex.System.Text";
			field.Multiple = multiple;
			return field;
		}

		#region Cart

		[Fact]
		public void CartResolvesItemsThroughTheCatalogResolverTheModuleProvides()
		{
			// The module answers this command name by adding exactly one Success result to the
			// command, and that result carries the catalog resolver.
			BXCommand provide = new BXCommand("Nordenex.Modules.Sale.SaleCart.ProvideResolvers");
			new BXSaleModule().ReceiveMessage(provide);
			BXCommandResult result = Assert.Single(provide.CommandResultDictionary.Values);
			Assert.Equal(BXCommandResultType.Success, result.CommandResult);
			IBXSaleCartItemResolver resolver = Assert.IsType<BXCatalogSaleCartItemResolver>(result.Result);
			Assert.Equal(BXCatalogSaleCartItemResolver.ResolverId, resolver.Id);

			// A request of another resolver gets the empty catalog answer.
			Assert.IsType<BXCatalogSaleCartResolverResponse>(resolver.ExecuteAdditionalOperation(new BXCatalogSaleCartResolverRequest { OperationName = "GetAvailableProducts" }));

			// The cart line's total adds VAT only when the price lacks it: 100 at 20% for 3 pieces.
			BXSaleCartProduct line = new BXSaleCartProduct { Price = 100m, VatRate = 20m, QuantityInCart = 3 };
			// 100 × 3 = 300, and 20% VAT on top gives 360. Once VatIncluded is set, the price
			// already holds the VAT and the total stays 300.
			Assert.Equal(360m, line.GetTotalCost());
			line.VatIncluded = true;
			Assert.Equal(300m, line.GetTotalCost());
		}

		[Fact]
		public void CartChecksItsArgumentsBeforeAnyQuery()
		{
			// Arguments are checked before any cart is looked up.
			Assert.Throws<ArgumentException>(() => BXSaleCartItemManager.AddToCartByElementId(0, null, 0, "r", 1, "/"));
			// A zero or negative element id and an empty code are each rejected as argument
			// errors.
			Assert.Throws<ArgumentException>(() => BXSaleCartItemManager.AddToCartByElementId(0, null, -3, "r", 1, "/"));
			Assert.Throws<ArgumentException>(() => BXSaleCartItemManager.AddToCartByCode(0, null, "", "r", 1, "/"));
			// With a null first argument the quantity reads as 0 and no exception is thrown.
			Assert.Equal(0, BXSaleCartItemManager.GetQuantity(null, 5, "s1"));
		}

		#endregion

		#region Orders, their fields and values

		[Fact]
		public void OrderKeepsItsCancelReasonAndTheStoredPaymentResponse()
		{
			BXSaleOrder order = new BXSaleOrder();
			order.ReasonCancelled = BXSaleOrderCancelReason.OrderedByMistake;
			// The enum is stored under "ReasonCancelled" as its member name, and the property
			// parses that string back.
			Assert.Equal("OrderedByMistake", order.GetValue<string>("ReasonCancelled"));
			Assert.Equal(BXSaleOrderCancelReason.OrderedByMistake, order.ReasonCancelled);

			// A reason that names no member reads as none.
			order.SetValue("ReasonCancelled", "Weather");
			// The property returns null for a stored string that matches no member, instead of
			// throwing.
			Assert.Null(order.ReasonCancelled);

			// The payment system's answer is kept as XML and read back by the controller whose
			// root element it carries.
			BXSalePaymentCheckResponse response = new BXAssistPaymentControllerInfo().CreatePaymentCheckResponse("assistResponse");
			using (XmlReader reader = XmlReader.Create(new StringReader(
				"<assistResponse><responseCode>AS000</responseCode><recommendation>ok</recommendation><sum>1,234.50</sum><originalText>AS000;ok</originalText></assistResponse>")))
			{
				// ReadXml is called with the reader already on the root element, and MoveToContent
				// skips anything that comes before it.
				reader.MoveToContent();
				response.ReadXml(reader);
			}
			order.PaymentSystemResponse = response;
			Assert.Same(response, order.PaymentSystemResponse);
			Assert.True(response.IsSuccessed);
			// The sum text "1,234.50" is read with the comma as a group separator, giving 1234.5.
			Assert.Equal(1234.5m, response.Sum);
			Assert.Equal("AS000;ok", response.OriginalText);
			Assert.Null(new BXAssistPaymentControllerInfo().CreatePaymentCheckResponse("yandexMoneyPrcResponse"));
		}

		[Fact]
		public void OrderFieldsAreFoundByCodeAndServeAsCustomFields()
		{
			// The indexer takes either a position or a code, and position 1 is PHONE.
			BXSaleOrderFieldCollection fields = new BXSaleOrderFieldCollection { OrderField(1, "CITY", false), OrderField(2, "PHONE", true) };
			Assert.Same(fields[1], fields["PHONE"]);
			// An unknown code yields null instead of throwing.
			Assert.Null(fields["ZIP"]);

			// The adapter takes its Name and Id from the field: "CITY" and 1.
			BXCustomField adapter = fields["CITY"].GetCustomFieldAdapter();
			Assert.Equal("CITY", adapter.Name);
			Assert.Equal(1, adapter.Id);
			Assert.Equal(SqlDbType.NVarChar, fields["CITY"].CustomType.DbType);
		}

		#endregion

		#region Customer types and user profiles

		[Fact]
		public void UserProfileRoundTripsItsValuesThroughXml()
		{
			// CITY holds a single value, PHONE holds several, and NOTE has a value but no matching
			// field.
			BXSaleOrderFieldCollection fields = new BXSaleOrderFieldCollection { OrderField(1, "CITY", false), OrderField(2, "PHONE", true) };
			BXCustomPropertyCollection values = new BXCustomPropertyCollection();
			values["CITY"] = new BXCustomProperty("CITY", 1, SqlDbType.NVarChar, false, "Tver <centre>");
			values["PHONE"] = new BXCustomProperty("PHONE", 2, SqlDbType.NVarChar, true, new[] { "1", "2" });
			values["NOTE"] = new BXCustomProperty("NOTE", 3, SqlDbType.NVarChar, false, "not a field");

			BXSaleUserProfile profile = new BXSaleUserProfile();
			profile.SetValues(fields, values);
			// SetValues writes only values whose key matches a field. It writes one v element per
			// value, so PHONE appears twice, escapes the markup characters and drops NOTE.
			Assert.Equal("<values><v id=\"CITY\">Tver &lt;centre&gt;</v><v id=\"PHONE\">1</v><v id=\"PHONE\">2</v></values>", profile.GetValue<string>("Values"));

			// GetValues parses the XML against the fields. It unescapes the text and gathers
			// repeated PHONE entries into one multi-value property.
			BXCustomPropertyCollection read = profile.GetValues(fields);
			Assert.Equal(new object[] { "Tver <centre>" }, read["CITY"].Values.ToArray());
			Assert.Equal(new object[] { "1", "2" }, read["PHONE"].Values.ToArray());
			Assert.False(read.ContainsKey("NOTE"));
		}

		[Fact]
		public void ProfilesWithoutFieldsOrValuesStayEmptyAndTypesNeedASite()
		{
			BXSaleUserProfile profile = new BXSaleUserProfile();
			// Null fields and null values still produce the empty wrapper element.
			profile.SetValues(null, null);
			Assert.Equal("<values></values>", profile.GetValue<string>("Values"));
			// An empty stored list gives an empty collection, whether the fields are given or
			// null.
			Assert.Empty(profile.GetValues(new BXSaleOrderFieldCollection { OrderField(1, "CITY", false) }));
			Assert.Empty(profile.GetValues(null));

			// An empty site id is rejected as an argument error.
			Assert.Throws<ArgumentException>(() => BXSaleCustomerType.GetAllForSite(""));
		}

		#endregion

		#region Payment systems, controller settings, payment check

		[Fact]
		public void ControllerSettingsResolveLiteralsAndOrderFields()
		{
			// "4711" is a literal. "O:Sum" reads the order's Sum property. The unknown "X:" prefix
			// resolves to the caller's default.
			BXSalePaymentControllerSettings settings = new BXSalePaymentControllerSettings();
			settings.AddParam("shopIdp", "4711");
			settings.AddParam("amount", "O:Sum");
			settings.AddParam("bad", "X:Sum");

			// Every lookup needs the order, even for literals.
			Assert.Throws<InvalidOperationException>(() => settings.GetString("shopIdp", ""));

			BXSaleOrder order = new BXSaleOrder();
			order.Sum = 99.5m;
			settings.Order = order;
			Assert.Equal("4711", settings.GetString("shopIdp", ""));
			// GetInt32 parses the same literal that GetString returns.
			Assert.Equal(4711, settings.GetInt32("shopIdp", 0));
			Assert.Equal(99.5m, settings.GetDecimal("amount", 0m));
			Assert.Equal("dflt", settings.GetString("bad", "dflt"));
			Assert.Equal("dflt", settings.GetString("missing", "dflt"));
			// An empty parameter name is an argument error, while an unknown name only falls back
			// to the default.
			Assert.Throws<ArgumentException>(() => settings.GetString("", ""));

			// The settings travel as the attributes of one element.
			StringWriter xml = new StringWriter();
			// With the XML declaration omitted, the output is the settings element alone.
			using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
				settings.WriteXml(writer);
			BXSalePaymentControllerSettings read = new BXSalePaymentControllerSettings();
			using (XmlReader reader = XmlReader.Create(new StringReader(xml.ToString())))
			{
				reader.MoveToContent();
				read.ReadXml(reader);
			}
			// All three parameters survive the round trip, including the one whose prefix cannot
			// be resolved.
			Assert.Equal(3, read.ParamCount);
		}

		[Fact]
		public void PaymentCheckStopsAtAPaidOrderAndResponsesParseTheGatewayAnswer()
		{
			// Sum equals SumPaid, so the context constructor already records AlreadyPaid.
			BXSaleOrder paid = new BXSaleOrder();
			paid.Sum = 10m;
			paid.SumPaid = 10m;
			BXSalePaymentCheckContext context = new BXSalePaymentCheckContext(paid);
			Assert.Equal(BXSalePaymentCheckError.AlreadyPaid, context.Error);
			// With that error set, ProcessRequest builds no request.
			context.ProcessRequest();
			Assert.Null(context.Request);
			Assert.Equal(BXSalePaymentCheckError.AlreadyPaid, BXSalePaymentManager.ProcessPaymentCheck(paid));

			// Id 0 is rejected for processing, while the support query just answers false.
			Assert.Throws<ArgumentException>(() => BXSalePaymentManager.ProcessPaymentCheck(0));
			Assert.False(BXSalePaymentManager.IsPaymentCheckSupported(0));
			Assert.Null(BXSalePaymentManager.CreatePaymentCheckResponseByTagName(""));
			// The tag name comes from GetXmlTagName, so the wallet controller recognises its own
			// response type.
			Assert.IsType<BXYandexMoneyPrcResponse>(new BXYandexMoneyPaymentControllerInfo().CreatePaymentCheckResponse(BXYandexMoneyPrcResponse.GetXmlTagName()));

			// The wallet's notification names the sum and whether the order is paid.
			BXYandexMoneyPrcResponse yandex = new BXYandexMoneyPrcResponse(new HttpRequest("", "http://localhost/nordenex/sale/receive.aspx", "orderSumAmount=12.30&orderIsPaid=1&invoiceId=77&customerNumber=5"));
			yandex.Process();
			Assert.True(yandex.IsSuccessed);
			Assert.Equal(12.3m, yandex.Sum);
			Assert.Equal("77", yandex.InvoiceId);

			// An Assist answer without a context cannot be processed.
			Assert.Throws<InvalidOperationException>(() => new BXAssistPaymentCheckResponse().Process());
			Assert.Throws<InvalidOperationException>(() => new BXAssistPaymentCheckRequest().Process());
		}

		#endregion

		#region Delivery services

		[Fact]
		public void CustomizableDeliveryChecksWeightAndSiteAndDescribesItsVariant()
		{
			// The courier accepts only site s1 and weights from 500 to 2000 grams.
			BXCustomizableDeliveryService courier = new BXCustomizableDeliveryService();
			courier.Code = "courier";
			courier.DisplayName = "Courier";
			courier.SiteId = "s1";
			courier.WeightFrom = 500;
			courier.WeightTo = 2000;

			BXSaleDeliveryContext context = new BXSaleDeliveryContext { SiteId = "s1" };
			context.Request.WeightInGrams = 800;
			// 800 grams on s1 is inside both limits, so the service is enabled and the error stays
			// None.
			Assert.True(courier.IsEnabled(context));
			Assert.Equal(BXSaleDeliveryResponseError.None, context.Response.Error);

			// Every failed limit is reported at once.
			context.SiteId = "s2";
			context.Request.WeightInGrams = 2500;
			Assert.False(courier.IsEnabled(context));
			// The failed checks are combined as flags in one error value.
			Assert.Equal(BXSaleDeliveryResponseError.SiteOutOfRange | BXSaleDeliveryResponseError.WeightOutOfRange, context.Response.Error);
			// On a disabled service, ProcessRequest replaces the flags with NotEnabled and adds no
			// variants.
			courier.ProcessRequest(context);
			Assert.Equal(BXSaleDeliveryResponseError.NotEnabled, context.Response.Error);
			Assert.Empty(context.Response.Variants);

			string descr;
			// A variant id matches when it is "BXCSTM$" plus the upper-cased code, with a further
			// segment allowed. Another code, or a lower-case prefix, does not match.
			Assert.True(courier.TryGetVariantDescription("BXCSTM$COURIER$1", out descr));
			Assert.Equal("Courier", descr);
			Assert.False(courier.TryGetVariantDescription("BXCSTM$POST", out descr));
			Assert.False(courier.TryGetVariantDescription("bxcstm$COURIER", out descr));
			Assert.Equal("Courier", courier.CreateInfo(context).DisplayName);
			// A null context is rejected as ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => courier.ProcessRequest(null));
		}

		#endregion

		#region Discounts

		[Fact]
		public void DiscountSearchTakesTheCartLinesWithTheirSections()
		{
			// One line is element 12 at 250 × 2 pieces in section 40.
			BXSaleCartProduct line = new BXSaleCartProduct { ElementId = 12, Price = 250m, QuantityInCart = 2, CatalogId = 3 };
			line.SectionIds.Add(40);
			BXSaleFindDiscountInfo info = new BXSaleFindDiscountInfo(5, new[] { 1, 2 }, new List<BXSaleCartProduct> { line }, "s1", 9, new[] { "SUMMER" });
			// Each cart line becomes one discount item. Its Id comes from ElementId, its FullPrice
			// is price × quantity (500), and its currency is the constructor's 9.
			BXDiscountItem item = Assert.Single(info.DiscountItems);
			Assert.Equal(12, item.Id);
			Assert.Equal(500m, item.FullPrice);
			Assert.Equal(9, item.CurrencyId);
			Assert.Equal(new[] { 40 }, item.SectionIds);
			Assert.Equal(new[] { "SUMMER" }, info.Coupons);

			// Roles are kept as a list of ids; an empty list means every role.
			BXSaleDiscount discount = new BXSaleDiscount();
			// The comma-separated string is split and trimmed. The non-numeric "x" and the empty
			// tail are skipped, leaving 1 and 3.
			discount.SetValue("UserRoles", "1, 3,x,");
			Assert.Equal(new List<int> { 1, 3 }, discount.UserRolesList);
			// An unset Filter reads as an empty string, and an unset ActiveFromUtc reads as
			// DateTime.MinValue.
			Assert.Equal("", discount.Filter);
			Assert.Equal(DateTime.MinValue, discount.ActiveFromUtc);

			// No coupon names no discount.
			Assert.Empty(BXSaleDiscount.GetAvailableDiscountsForCoupons(new string[0]));
		}

		#endregion

		#region Export mapping and import

		[Fact]
		public void ExportMapsOrderFieldsAndKeepsItsMappingSerialized()
		{
			BXSaleOrder order = new BXSaleOrder();
			order.SetValue("Id", 42);
			order.Sum = 1500.25m;
			order.DeliveryVariant = "BXCSTM$COURIER";
			// The invariant culture makes the Sum map with a point as its decimal separator:
			// "1500.25".
			BXSaleOrderMappingContext context = new BXSaleOrderMappingContext { Order = order, CultureInfo = CultureInfo.InvariantCulture };
			Dictionary<string, string> mapped = new Dictionary<string, string>();
			// Each mapper is keyed by an order field name and reads its value from the context's
			// order. Only three mappers are kept here.
			foreach (BXSaleOrderMapper mapper in BXSaleOrderMappingManager.OrderFieldMappers)
				if (mapper.Key == "Id" || mapper.Key == "Sum" || mapper.Key == "DeliveryVariant")
					mapped[mapper.Key] = mapper.Map(context);
			Assert.Equal("42", mapped["Id"]);
			Assert.Equal("1500.25", mapped["Sum"]);
			Assert.Equal("BXCSTM$COURIER", mapped["DeliveryVariant"]);

			// The mapping of a customer type is stored serialized and read back on first use.
			BXParamsBag<BXParamsBag<object>> stored = new BXParamsBag<BXParamsBag<object>>();
			// Each target field maps to a bag holding the mapping type as an int and the source
			// name.
			stored["AGENT_NAME"] = new BXParamsBag<object> { { "type", (int)BXSaleOrderFieldMappingType.UserField }, { "value", "DisplayName" } };
			BXSaleExportMapping exportMapping = new BXSaleExportMapping();
			// The mapping is stored as one serialized string under "Mapping". The Mapping property
			// deserialises it into typed entries.
			exportMapping.SetValue("Mapping", BXSerializer.Serialize(stored));
			BXSaleOrderFieldMapping agentName = exportMapping.Mapping["AGENT_NAME"];
			Assert.Equal(BXSaleOrderFieldMappingType.UserField, agentName.Type);
			Assert.Equal("DisplayName", agentName.Value);
			// With nothing stored, Mapping reads as an empty collection.
			Assert.Empty(new BXSaleExportMapping().Mapping);
		}

		[Fact]
		public void ImportReadsOnlyOrderDocumentsUnderTheExchangeRoot()
		{
			XmlReader wrongRoot = XmlReader.Create(new StringReader("<Каталог/>"));
			wrongRoot.MoveToContent();
			// Assert.Throws requires exactly the base Exception type for a root other than the
			// exchange element.
			Assert.Throws<Exception>(() => BXSaleOrderImport.ProcessCml(wrongRoot, new Uri("http://localhost/"), null, null));

			// A document of another business operation, and an order whose number is no number,
			// are passed over without touching the orders.
			XmlReader xml = XmlReader.Create(new StringReader(
				"<КоммерческаяИнформация ВерсияСхемы=\"2.05\" ФорматСуммы=\"ЧЦ=18; ЧДЦ=2; ЧРД=.\">" +
				"<Документ><ХозОперация>Отпуск товара</ХозОперация><Номер>1</Номер></Документ>" +
				"<Документ><ХозОперация>Заказ товара</ХозОперация><Номер>first</Номер></Документ>" +
				"<Прочее/></КоммерческаяИнформация>"));
			xml.MoveToContent();
			List<string> errors = new List<string>();
			// Nothing is added to the errors list.
			BXSaleOrderImport.ProcessCml(xml, new Uri("http://localhost/"), null, errors);
			Assert.Empty(errors);
		}

		#endregion

	}
}
