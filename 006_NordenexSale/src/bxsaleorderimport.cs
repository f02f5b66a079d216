/*
 * Imports order updates from an XML commercial-information stream whose root element is
 * "КоммерческаяИнформация", and applies them to orders already stored in the sale module.
 * ProcessCml reads the number and date formats from the root attributes into one culture that is
 * shared through the mapping context. OrderReader streams each "Документ" element into an
 * OrderInfo. ProcessCml looks up the matching stored order, and a single OrderUpdater changes that
 * order's products, totals, comments and payment, shipping or cancellation flags. Problems are
 * reported as localized messages in the optional error list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.Catalog;
using Nordenex.Modules;

namespace Nordenex.Sale
{
	public static class BXSaleOrderImport
	{
		/// <summary>
		/// Val, El and Els pass a null element through as null or as an empty sequence, so chains
		/// such as e.El("a").El("b").Val() give null instead of throwing when any step is missing.
		/// </summary>
		static string Val(this XElement element)
		{
			return element == null ? null : element.Value;
		}

		static XElement El(this XElement element, XName name)
		{
			return element == null ? null : element.Element(name);
		}

		static IEnumerable<XElement> Els(this XElement element, XName name)
		{
			return element == null ? new XElement[0] : element.Elements(name);
		}

		/// <summary>
		/// The reader must already be on the root element. The reader is consumed forward and never
		/// rewound. errors may be null, in which case problems are not reported.
		/// </summary>
		public static void ProcessCml(XmlReader xml, Uri baseUrl, int? statusOnDelivery, ICollection<string> errors)
		{
			// Any other starting node, including a reader that has not been read yet, is rejected
			// before anything is parsed.
			if (xml.NodeType != XmlNodeType.Element || xml.Name != "КоммерческаяИнформация")
			{
				throw new Exception("Invalid root element");
			}

			// These defaults apply when the root lacks a format attribute or
			// TryParseDateTimeFormat rejects it.
			string dateFormat = "yyyy-MM-dd";
			string timeFormat = "HH:mm:ss";
			string dateTimeSep = "T";

			string tmp;
			if (BXCmlCommercialInfo.TryParseDateTimeFormat(xml.GetAttribute("ФорматДаты"), out tmp))
			{
				dateFormat = tmp;
			}

			if (BXCmlCommercialInfo.TryParseDateTimeFormat(xml.GetAttribute("ФорматВремени"), out tmp))
			{
				timeFormat = tmp;
			}

			dateTimeSep = xml.GetAttribute("РазделительДатаВремя") ?? dateTimeSep;

			// The sum and quantity formats start at two decimals with "." and are then overridden
			// by whatever the root attributes specify.
			var sumFormat = new BXCmlNumberFormatInfo { DecimalDigits = 2, DecimalSeparator = ".", };
			sumFormat.Parse(xml.GetAttribute("ФорматСуммы"));

			var qFormat = new BXCmlNumberFormatInfo { DecimalDigits = 2, DecimalSeparator = ".", };
			qFormat.Parse(xml.GetAttribute("ФорматКоличества"));

			// Moves past the root start tag so that OrderReader begins at the first child node.
			xml.Read();

			// The invariant culture is cloned because it is read-only. Group separators and the
			// currency symbol are cleared, so a sum such as "1500.50" parses with
			// NumberStyles.Currency, while a thousands separator in the input would fail to parse.
			var cultureInfo = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			cultureInfo.NumberFormat.CurrencyDecimalDigits = sumFormat.DecimalDigits;
			cultureInfo.NumberFormat.CurrencyDecimalSeparator = sumFormat.DecimalSeparator;
			cultureInfo.NumberFormat.CurrencyGroupSeparator = "";
			cultureInfo.NumberFormat.CurrencySymbol = "";
			cultureInfo.NumberFormat.NumberDecimalDigits = qFormat.DecimalDigits;
			cultureInfo.NumberFormat.NumberDecimalSeparator = qFormat.DecimalSeparator;
			cultureInfo.NumberFormat.NumberGroupSeparator = "";
			cultureInfo.DateTimeFormat.ShortDatePattern = dateFormat;
			cultureInfo.DateTimeFormat.ShortTimePattern = timeFormat;
			cultureInfo.DateTimeFormat.LongDatePattern = dateFormat;
			cultureInfo.DateTimeFormat.ShortTimePattern = timeFormat;
			cultureInfo.DateTimeFormat.FullDateTimePattern = dateFormat + dateTimeSep + timeFormat;
			cultureInfo.DateTimeFormat.DateSeparator = ".";
			cultureInfo.DateTimeFormat.TimeSeparator = ":";

			var context = new BXSaleOrderMappingContext
			{
				CultureInfo = cultureInfo,
				DateFormat = dateFormat,
				TimeFormat = timeFormat,
				DateTimeFormat = dateFormat + dateTimeSep + timeFormat,
			};

			// One updater is reused for every order, so Init must run before each Update.
			var updater = new OrderUpdater(errors, baseUrl, context, statusOnDelivery);
			foreach (var order in new OrderReader(xml, context))
			{
				// Fetches at most one order with this id and also selects Status.IsFinal, which
				// Update checks.
				var dbOrder = BXSaleOrder.GetList(new BXFilter(new BXFilterItem(BXSaleOrder.Fields.Id, BXSqlFilterOperators.Equal, order.Id)), null, new BXSelectAdd(BXSaleOrder.Fields.Status.IsFinal), new BXQueryParams(new BXPagingOptions(0, 1)), BXTextEncoder.EmptyTextEncoder).FirstOrDefault();
				// A document whose number matches no stored order is reported and skipped. The
				// rest of the stream is still processed.
				if (dbOrder == null)
				{
					if (errors != null)
					{
						errors.Add(string.Format(
							BXSaleModule.GetMessage("Import", "OrderNotFound"),
							order.Id));
					}

					continue;
				}

				updater.Init(order, dbOrder);
				updater.Update();
			}
		}

		/// <summary>
		/// Holds one order at a time, and its state is replaced by each Init call.
		/// </summary>
		class OrderUpdater
		{
			ICollection<string> errors;
			Uri baseUrl;
			BXSaleOrderMappingContext context;
			OrderInfo info;
			BXSaleOrder order;
			string[] formats;
			int? statusOnDelivery;

			public OrderUpdater(ICollection<string> errors, Uri baseUrl, BXSaleOrderMappingContext context, int? statusOnDelivery)
			{
				this.errors = errors;
				this.baseUrl = baseUrl;
				this.context = context;
				this.statusOnDelivery = statusOnDelivery;
				// TryParseExact tries each pattern in turn, so trait dates may be a date only, a
				// time only, the combined form, or date and time joined by a space.
				this.formats = new [] { context.DateFormat, context.TimeFormat, context.DateTimeFormat, context.DateFormat + " " + context.TimeFormat };
			}

			public void Init(OrderInfo info, BXSaleOrder order)
			{
				this.info = info;
				this.order = order;
			}

			/// <summary>
			/// Changes to the order row are collected in orderDirty so that the order is saved at
			/// most once.
			/// </summary>
			public void Update()
			{
				bool orderDirty = false;

				// Products, delivery cost and sum can change only while the order is unpaid, not
				// cleared for shipping and not in a final status. Comments and traits below are
				// applied either way.
				if (!order.Paid && !order.AllowShipping && !order.Status.IsFinal)
				{
					UpdateActive(ref orderDirty);
				}
				else if (errors != null)
				{
					errors.Add(string.Format(BXSaleModule.GetMessage("Import", "OrderCannotBeModified"), order.Id));
				}

				// Null means the document had no comment element. An empty element gives "" and
				// clears the stored comment.
				if (info.EmployeeComments != null)
				{
					order.EmployeeComments = info.EmployeeComments;
					orderDirty = true;
				}

				if (info.Traits != null)
				{
					string tmpString;
					bool tmpBool;

					// bool.TryParse accepts only "true" or "false" in any letter case. A marked
					// order is cancelled, and the payment and shipping traits are then ignored.
					if (info.Traits.TryGetValue("ПометкаУдаления", out tmpString) && bool.TryParse(tmpString, out tmpBool) && tmpBool) 
					{
						order.Cancelled = true;
						order.CancelledEmployeeId = BXIdentity.Current.Id;
						order.ReasonCancelled = BXSaleOrderCancelReason.AnotherReasons;
						orderDirty = true;
					}
					else 
					{
						DateTime tmpDateTime;

						// The trait only has to be present to mark the order paid. If its date
						// does not match any pattern, PaymentDocumentDate is left unchanged.
						if (info.Traits.TryGetValue("Дата оплаты по 1С", out tmpString))
						{
							order.Paid = true;
							order.PaidEmployeeId = BXIdentity.Current.Id;
							if (DateTime.TryParseExact(tmpString, formats, context.CultureInfo, DateTimeStyles.None, out tmpDateTime))
							{
								order.PaymentDocumentDate = tmpDateTime;
							}

							// An empty payment number keeps the existing PaymentDocument.
							if (info.Traits.TryGetValue("Номер оплаты по 1С", out tmpString) && !string.IsNullOrEmpty(tmpString))
							{
								order.PaymentDocument = tmpString;
							}

							orderDirty = true;
						}

						if (info.Traits.TryGetValue("Дата отгрузки по 1С", out tmpString))
						{
							order.AllowShipping = true;
							order.AllowShippingEmployeeId = BXIdentity.Current.Id;
							if (DateTime.TryParseExact(tmpString, formats, context.CultureInfo, DateTimeStyles.None, out tmpDateTime))
							{
								order.AllowShippingDate = tmpDateTime;
							}
							// The status moves to statusOnDelivery only when one was given and the
							// order's current status is not final.
							if (statusOnDelivery != null && !order.Status.IsFinal && order.StatusId != statusOnDelivery.Value)
							{
								order.StatusId = statusOnDelivery.Value;
							}

							orderDirty = true;
						}
					}
				}

				if (orderDirty)
				{
					order.Save();
				}
			}

			/// <summary>
			/// Reconciles stored order lines with the document's products. It then adds new ones,
			/// takes the delivery cost from a service line and copies the sum.
			/// </summary>
			void UpdateActive(ref bool orderDirty)
			{
				var dirty = false;
				// The stored lines are matched to incoming products by comparing CartElementCode
				// with the product Id.
				var products = BXSaleProduct.GetList(new BXFilter(new BXFilterItem(BXSaleProduct.Fields.OrderId, BXSqlFilterOperators.Equal, order.Id)), new BXOrderBy(new BXOrderByPair(BXSaleProduct.Fields.Name, BXOrderByDirection.Asc)), null, null, BXTextEncoder.EmptyTextEncoder);
				foreach (var product in products) 
				{
					// FirstOrDefault takes the first incoming product with this Id. If two
					// incoming products share an Id, only the first is marked Updated, and the
					// second is handled by the loop below as an addition.
					var info = this.info.Products.FirstOrDefault(x => x.Id == product.CartElementCode);
					if (info == null)
					{
						// A stored line with no counterpart in the document is deleted.
						product.Delete();
						continue;
					}

					// A null incoming value means the field was absent or unparseable, and the
					// stored value is kept.
					if (info.Quantity != null && info.Quantity != product.Quantity)
					{
						product.Quantity = info.Quantity.Value;
						dirty = true;
					}

					if (info.Price != null && info.Price != product.Price)
					{
						product.Price = info.Price.Value;
						dirty = true;
					}

					if (info.VatRate != null && info.VatRate != product.VatRate) 
					{
						product.VatRate = info.VatRate.Value;
						dirty = true;
					}

					if (info.VatIncluded != null && info.VatIncluded != product.VatIncluded) 
					{
						product.VatIncluded = info.VatIncluded.Value;
						dirty = true;
					}
						
					if (dirty)
					{
						product.Save();
					}

					// Matched products are flagged so that the following loop treats only the
					// unmatched ones as new.
					info.Updated = true;
				}

				foreach (var info in this.info.Products.Where(x => !x.Updated))
				{
					// An unmatched "Услуга" line is not stored as a product. Its price becomes the
					// order's delivery cost.
					if (info.Type == "Услуга")
					{
						if (info.Price != null)
						{
							order.DeliveryCost = info.Price.Value;
							orderDirty = true;
						}

						continue;
					}

					// Types other than "Товар", including a null type, are ignored.
					if (info.Type != "Товар")
						continue;

					// Looks up the catalog item whose element XmlId equals the product Id and
					// which is active now. A missing ActiveFrom or ActiveTo date counts as no
					// limit.
					var catalogItem = BXCatalogItem.GetList(new BXFilter(
						new BXFilterItem(BXCatalogItem.Fields.IBlockElement.XmlId, BXSqlFilterOperators.Equal, info.Id),
						new BXFilterItem(BXCatalogItem.Fields.IBlockElement.Active, BXSqlFilterOperators.Equal, "Y"),
						new BXFilterOr(new BXFilterItem(BXCatalogItem.Fields.IBlockElement.ActiveFromDate, BXSqlFilterOperators.LessOrEqual, DateTime.Now), new BXFilterItem(BXCatalogItem.Fields.IBlockElement.ActiveFromDate, BXSqlFilterOperators.Equal, null)),
						new BXFilterOr(new BXFilterItem(BXCatalogItem.Fields.IBlockElement.ActiveToDate, BXSqlFilterOperators.GreaterOrEqual, DateTime.Now), new BXFilterItem(BXCatalogItem.Fields.IBlockElement.ActiveToDate, BXSqlFilterOperators.Equal, null))),
						null,
						new BXSelectAdd(BXCatalogItem.Fields.IBlockElement.Name, BXCatalogItem.Fields.IBlockElement.IBlock.ID, BXCatalogItem.Fields.IBlockElement.IBlock.XmlId),
						null).FirstOrDefault();
					if (catalogItem == null)
					{
						if (errors != null)
						{
							errors.Add(
								string.Format(
									BXSaleModule.GetMessage("Import", "ProductNotFound"),
									info.Id,
									info.Name));
						}
					}
					else
					{
						// Asks the search module for the element's URL on the order's site.
						BXCommand command = new BXCommand("Nordenex.Search.ProvideUrl");
						command.AddP("moduleId", "iblock");
						command.AddP("itemGroup", catalogItem.IBlockElement.IBlockId.ToString());
						command.AddP("itemId", catalogItem.IBlockElementId.ToString());

						command.SiteId = order.SiteId;
						command.Send();

						var detailUrl = "";

						// The first handler that returns Ok with a result wins. Its URL is
						// resolved against baseUrl and only the path and query are kept, so the
						// URL stays empty if no handler answers.
						foreach (var result in command.CommandResultDictionary.Values)
						{
							if (result.CommandResult != BXCommandResultType.Ok || result.Result == null)
							{
								continue;
							}

							detailUrl = new Uri(baseUrl, result.Result.ToString()).PathAndQuery;
							break;
						}

						// Absent values default to price 0, quantity 1, VAT rate 0 and VAT
						// included.
						var product = new BXSaleProduct
						{
							OrderId = order.Id,
							CartResolverId = SaleCart.BXCatalogSaleCartItemResolver.ResolverId,
							CartElementId = catalogItem.Id,
							CartElementCode = string.IsNullOrEmpty(catalogItem.IBlockElement.XmlId) ? catalogItem.IBlockElementId.ToString() : catalogItem.IBlockElement.XmlId,
							CartCatalogCode = catalogItem.IBlockElement.IBlock == null || string.IsNullOrEmpty(catalogItem.IBlockElement.IBlock.XmlId) ? catalogItem.IBlockElement.IBlockId.ToString() : catalogItem.IBlockElement.IBlock.XmlId,
							Price = info.Price ?? 0,
							Weight = catalogItem.Weight,
							Quantity = info.Quantity ?? 1,
							Name = catalogItem.IBlockElement.Name ?? "",
							DetailUrl = detailUrl,
							VatRate = info.VatRate ?? 0,
							VatIncluded = info.VatIncluded ?? true,
							DiscountName = "",
						    DiscountValue = 0
						};

						product.Save();
					}
				}

				// The order sum is overwritten only on this editable path, and only when the
				// document's sum parsed.
				if (info.Sum != null) 
				{
					order.Sum = info.Sum.Value;
					orderDirty = true;
				}
			}
		}

		/// <summary>
		/// Serves as both the sequence and its single forward-only enumerator, so it can be
		/// iterated once and GetEnumerator always returns the same instance.
		/// </summary>
		class OrderReader : IEnumerable<OrderInfo>, IEnumerator<OrderInfo>
		{
			OrderInfo current;
			XmlReader xml;
			BXSaleOrderMappingContext context;

			public OrderReader(XmlReader xml, BXSaleOrderMappingContext context)
			{
				this.xml = xml;
				this.context = context;
			}

			/// <summary>
			/// Returns true with Current set to the next accepted order document, or false at the
			/// root's end tag or the end of input.
			/// </summary>
			public bool MoveNext()
			{
				while (true)
				{
					// MoveToContent skips whitespace, comments and processing instructions.
					xml.MoveToContent();
					if (xml.ReadState != ReadState.Interactive || xml.NodeType == XmlNodeType.EndElement)
					{
						return false;
					}

					if (xml.NodeType != XmlNodeType.Element)
					{
						xml.Read();
						continue;
					}

					// Siblings other than "Документ" are skipped together with their whole
					// subtree.
					if (xml.Name != "Документ")
					{
						xml.Skip();
						continue;
					}

					bool added;
					// Only this document's subtree is loaded into memory. The rest of the stream
					// stays unread.
					using (var tmpReader = xml.ReadSubtree())
					{
						added = this.ReadDocument(XElement.Load(tmpReader));
					}

					// After the subtree reader closes, the main reader still sits on the
					// document's end tag, so this Read steps past it before the next loop.
					xml.Read();
					if (added)
					{
						break;
					}
				}

				return true;
			}

			bool ReadDocument(XElement doc)
			{
				// Documents whose operation differs from "Заказ товара" in anything other than
				// letter case are skipped without any error.
				if (!string.Equals(doc.Element("ХозОперация").Val(), "Заказ товара", StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}

				int id;
				// A missing or non-numeric number also skips the document silently. Current keeps
				// the previous order in that case.
				if (!int.TryParse(doc.Element("Номер").Val(), NumberStyles.Currency, context.CultureInfo, out id))
				{
					return false;
				}

				current = new OrderInfo {Id = id};

				decimal sum;
				// When the sum fails to parse, Sum stays null and the stored sum is not changed.
				if (decimal.TryParse(doc.Element("Сумма").Val(), NumberStyles.Currency, context.CultureInfo, out sum))
				{
					current.Sum = sum;
				}

				current.EmployeeComments = doc.Element("Комментарий").Val();
				// Traits stay null when the requisites block is absent.
				ReadTraits(doc.Element("ЗначенияРеквизитов"), x => this.current.Traits = x);
				current.Products = ReadProducts(doc.Element("Товары"));
				return true;
			}

			List<OrderProductInfo> ReadProducts(XElement e)
			{
				if (e == null)
				{
					return new List<OrderProductInfo>();
				}

				// Products is never null. A missing "Товары" element gives an empty list, so
				// UpdateActive then deletes every stored line.
				return e.Elements("Товар").Select(x => ReadProduct(x)).ToList();
			}

			OrderProductInfo ReadProduct(XElement e)
			{
				var res = new OrderProductInfo();
				res.Id = e.El("Ид").Val();
				res.Name = e.El("Наименование").Val();

				decimal tmpDecimal;
				if (decimal.TryParse(e.El("ЦенаЗаЕдиницу").Val(), NumberStyles.Currency, context.CultureInfo, out tmpDecimal))
				{
					res.Price = tmpDecimal;
				}

				// The quantity uses the quantity separator and is truncated toward zero by the
				// cast, so "2.75" becomes 2.
				if (decimal.TryParse(e.El("Количество").Val(), NumberStyles.Number, context.CultureInfo, out tmpDecimal))
				{
					res.Quantity = (int)tmpDecimal;
				}

				// Type comes from the first requisite named "ТипНоменклатуры". The null-safe
				// helpers make it null when the block or that requisite is missing.
				res.Type = e.El("ЗначенияРеквизитов").Els("ЗначениеРеквизита").Where(t => t.El("Наименование").Val() == "ТипНоменклатуры").FirstOrDefault().El("Значение").Val();

				// Only the first "Налог" is read. Without a tax name, VatRate and VatIncluded both
				// stay null and the stored values are kept.
				var tax = e.El("Налоги").El("Налог");
				var taxName = tax.El("Наименование").Val();
				if (!string.IsNullOrEmpty(taxName)) {
					var val = tax.El("Ставка").Val();
					if (val != null) {
						decimal dec;
						// A rate that is present but unparseable becomes 0 rather than null, so it
						// does overwrite the stored rate.
						res.VatRate = decimal.TryParse(val, NumberStyles.Currency, context.CultureInfo, out dec) ? dec : 0;
					}

					val = tax.El("УчтеноВСумме").Val();
					if (val != null) {
						bool bool_;
						// Text other than "true" or "false" gives false.
						res.VatIncluded = bool.TryParse(val, out bool_) ? bool_ : false;
					}
				}

				return res;
			}

			void ReadTraits(XElement e, Action<Dictionary<string, string>> f)
			{
				if (e == null)
				{
					return;
				}

				var result = new Dictionary<string, string>();
				foreach (var trait in e.Elements("ЗначениеРеквизита"))
				{
					// A missing name is stored under the "" key, and a repeated name keeps the
					// last value.
					result[trait.Element("Наименование").Val() ?? ""] = trait.Element("Значение").Val() ?? "";
				}

				f(result);
			}

			public void Dispose()
			{
			}

			public IEnumerator<OrderInfo> GetEnumerator()
			{
				return this;
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}


			public OrderInfo Current
			{
				get { return current; }
			}

			object System.Collections.IEnumerator.Current
			{
				get { return current; }
			}

			/// <summary>
			/// The underlying XmlReader cannot be rewound.
			/// </summary>
			public void Reset()
			{
				throw new NotSupportedException("Reset is not supported");
			}
		}

		/// <summary>
		/// Carries one parsed order document from OrderReader to OrderUpdater.
		/// </summary>
		class OrderInfo
		{
			public int Id;
			public decimal? Sum;
			public string EmployeeComments;
			public Dictionary<string, string> Traits;
			public List<OrderProductInfo> Products;
		}

		/// <summary>
		/// Carries one parsed product line. Null fields mean the value was absent or unparseable.
		/// </summary>
		class OrderProductInfo
		{
			public string Id;
			public string Name;
			public int? Quantity;
			public decimal? Price;
			public string Type;
			public decimal? VatRate;
			public bool? VatIncluded;
			/// <summary>
			/// Set by UpdateActive when a stored line matched this product.
			/// </summary>
			public bool Updated;
		}
	}
}
