using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Xml;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Currency;

namespace Nordenex.Sale
{
	/// <summary>
	/// Класс BXSaleOrder представляет один заказ из таблицы b_SaleOrder.
	/// </summary>
	public class BXSaleOrder : BXEntity<BXSaleOrder, BXSaleOrderCollection, BXSaleOrder.Scheme>
	{
		#region Constructor
		#endregion

		#region Protected members

		/// <include file='BXEntity.xml' path='doc/Внутр_класс_Scheme_в_бизнес_классе/item[@name="BXPersonCabinet"]/*' />
		public new class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Maps the entity to table b_SaleOrder.
				SetTable("b_SaleOrder", "SaleOrder");
				// Id is the key column.
				AddField("Id", new BXTableField("Id", SqlDbType.Int, 0, false, true, true));
				AddField("UserId", new BXTableField("UserId", SqlDbType.Int, true));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				AddField("CustomerTypeId", new BXTableField("CustomerTypeId", SqlDbType.Int, false));
				AddField("Sum", new BXTableField("Sum", SqlDbType.Decimal, false, 0m));
				AddField("SumPaid", new BXTableField("SumPaid", SqlDbType.Decimal, false, 0m));
				AddField("CurrencyId", new BXTableField("CurrencyId", SqlDbType.Int, false));
				AddField("DeliveryCost", new BXTableField("DeliveryCost", SqlDbType.Decimal, true));
				AddField("DeliveryVariant", new BXTableField("DeliveryVariant", SqlDbType.NVarChar, 128, true));
				AddField("Cancelled", new BXTableField("Cancelled", SqlDbType.Bit, false, 0));
				AddField("ReasonCancelled", new BXTableField("ReasonCancelled", SqlDbType.NVarChar, 30, true));
				AddField("Paid", new BXTableField("Paid", SqlDbType.Bit, false, 0));
				AddField("PaidDateUtc", new BXTableField("PaidDateUtc", SqlDbType.DateTime, true));
				AddField("PaidEmployeeId", new BXTableField("PaidEmployeeId", SqlDbType.Int, true));
				AddField("PaymentDocument", new BXTableField("PaymentDocument", SqlDbType.NVarChar, 256, true));
				AddField("PaymentDocumentDateUtc", new BXTableField("PaymentDocumentDateUtc", SqlDbType.DateTime, true));
				AddField("PaymentSystemId", new BXTableField("PaymentSystemId", SqlDbType.Int, true));
				AddField("StatusId", new BXTableField("StatusId", SqlDbType.Int, false));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				AddField("CancelledDateUtc", new BXTableField("CancelledDateUtc", SqlDbType.DateTime, true));
				AddField("StatusSetDateUtc", new BXTableField("StatusSetDateUtc", SqlDbType.DateTime, false));
				AddField("CancelledEmployeeId", new BXTableField("CancelledEmployeeId", SqlDbType.Int, true));
				AddField("StatusSetEmployeeId", new BXTableField("StatusSetEmployeeId", SqlDbType.Int, true));
				AddField("AllowShippingDateUtc", new BXTableField("AllowShippingDateUtc", SqlDbType.DateTime, true));
				AddField("AllowShippingEmployeeId", new BXTableField("AllowShippingEmployeeId", SqlDbType.Int, true));
				AddField("AllowShipping", new BXTableField("AllowShipping", SqlDbType.Bit, false, 0));
				// The payment provider response is kept as SQL Server xml and converted by the
				// PaymentSystemResponse property and VerifyEntry.
				AddField("PaymentSystemResponseXml", new BXTableField("PaymentSystemResponseXml", SqlDbType.Xml, true));
				AddField("CustomerComments", new BXTableField("CustomerComments", SqlDbType.NVarChar, true));
				AddField("EmployeeComments", new BXTableField("EmployeeComments", SqlDbType.NVarChar, true));
				AddField("AdditionalInfo", new BXTableField("AdditionalInfo", SqlDbType.NVarChar, true));
				// The column default is true. The AutoRecalculate getter uses the same default.
				AddField("AutoRecalculate", new BXTableField("AutoRecalculate", SqlDbType.Bit, false, true));
				AddField("CouponId", new BXTableField("CouponId", SqlDbType.Int, true));
				AddField("DiscountName", new BXTableField("DiscountName", SqlDbType.NVarChar, 50, true));
				AddField("DiscountValue", new BXTableField("DiscountValue", SqlDbType.Decimal, true));
				// Optional references use left joins, so an order with no user, discount, payment
				// system or employee still loads.
				AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("UserId"), "ID", "UU", false, BXSchemeJoinType.Left)));
				AddField("Discount", new BXSchemeField("Discount", typeof(BXSaleDiscount), new BXSchemeFieldBase.BXAssignField(SelectField("DiscountId"), "ID", "D", false, BXSchemeJoinType.Left)));
				AddField("PaymentSystem", new BXSchemeField("PaymentSystem", typeof(BXSalePaymentSystem), new BXSchemeFieldBase.BXAssignField(SelectField("PaymentSystemId"), "ID", "PS", false, BXSchemeJoinType.Left)));
				AddField("Site", new BXSchemeField("Site", typeof(BXSite), new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "ST", false, BXSchemeJoinType.Left)));
				AddField("PaidEmployee", new BXSchemeField("PaidEmployee", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("PaidEmployeeId"), "ID", "PUU", false, BXSchemeJoinType.Left)));
				AddField("CancelledEmployee", new BXSchemeField("CancelledEmployee", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("CancelledEmployeeId"), "ID", "CUU", false, BXSchemeJoinType.Left)));
				AddField("StatusSetEmployee", new BXSchemeField("StatusSetEmployee", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("StatusSetEmployeeId"), "ID", "SSUU", false, BXSchemeJoinType.Left)));
				AddField("AllowShippingEmployee", new BXSchemeField("AllowShippingEmployee", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("AllowShippingEmployeeId"), "ID", "SHUU", false, BXSchemeJoinType.Left)));
				// Currency, status and customer type are given no join type, unlike the optional
				// references above.
				AddField("Currency", new BXSchemeField("Currency", typeof(BXCurrency), new BXSchemeFieldBase.BXAssignField(SelectField("CurrencyId"), "ID", "CUR", false)));
				AddField("Status", new BXSchemeField("Status", typeof(BXSaleOrderStatus), new BXSchemeFieldBase.BXAssignField(SelectField("StatusId"), "Id", "SOS", false)));
				AddField("CustomerType", new BXSchemeField("CustomerType", typeof(BXSaleCustomerType), new BXSchemeFieldBase.BXAssignField(SelectField("CustomerTypeId"), BXSaleCustomerType.Fields.Id.Name, "CT", false)));
			}
			/// <summary>
			/// Copies this scheme's join definitions into the caller's list.
			/// </summary>
			internal void TransferAssigns(List<BXSchemeFieldBase.BXAssignField> assignTo)
			{
				assignTo.AddRange(this.assignField);
			}
			/// <summary>
			/// Поле Id модели данных.
			/// </summary>
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			/// <summary>
			/// Поле Sum модели данных.
			/// </summary>
			public BXSchemeFieldBase Sum { get { return GetField("Sum"); } }
			/// <summary>
			/// Поле SumPaid модели данных.
			/// </summary>
			public BXSchemeFieldBase SumPaid { get { return GetField("SumPaid"); } }
			/// <summary>
			/// Поле StatusId модели данных.
			/// </summary>
			public BXSchemeFieldBase StatusId { get { return GetField("StatusId"); } }
			/// <summary>
			/// Поле UserId модели данных.
			/// </summary>
			public BXSchemeFieldBase UserId { get { return GetField("UserId"); } }
			/// <summary>
			/// Поле CurrencyId модели данных.
			/// </summary>
			public BXSchemeFieldBase CurrencyId { get { return GetField("CurrencyId"); } }
			/// <summary>
			/// Поле Cancelled модели данных.
			/// </summary>
			public BXSchemeFieldBase Cancelled { get { return GetField("Cancelled"); } }
			/// <summary>
			/// Поле Paid модели данных.
			/// </summary>
			public BXSchemeFieldBase Paid { get { return GetField("Paid"); } }
			/// <summary>
			/// Поле PaymentDocument модели данных.
			/// </summary>
			public BXSchemeFieldBase PaymentDocument { get { return GetField("PaymentDocument"); } }
			/// <summary>
			/// Поле PaymentDocumentDateUtc модели данных.
			/// </summary>
			public BXSchemeFieldBase PaymentDocumentDateUtc { get { return GetField("PaymentDocumentDateUtc"); } }
			/// <summary>
			/// Поле CreatedUtc модели данных.
			/// </summary>
			public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
			/// <summary>
			/// Поле LastUpdatedUtc модели данных.
			/// </summary>
			public BXSchemeFieldBase LastUpdatedUtc { get { return GetField("LastUpdatedUtc"); } }
			/// <summary>
			/// Поле CancelledDateUtc модели данных.
			/// </summary>
			public BXSchemeFieldBase CancelledDateUtc { get { return GetField("CancelledDateUtc"); } }
			/// <summary>
			/// Поле ReasonCancelled модели данных.
			/// </summary>
			public BXSchemeFieldBase ReasonCancelled { get { return GetField("ReasonCancelled"); } }
			/// <summary>
			/// Поле PaidDateUtc модели данных.
			/// </summary>
			public BXSchemeFieldBase PaidDateUtc { get { return GetField("PaidDateUtc"); } }
			/// <summary>
			/// Поле StatusSetDateUtc модели данных.
			/// </summary>
			public BXSchemeFieldBase StatusSetDateUtc { get { return GetField("StatusSetDateUtc"); } }
			/// <summary>
			/// Поле DeliveryCost модели данных.
			/// </summary>
			public BXSchemeFieldBase DeliveryCost { get { return GetField("DeliveryCost"); } }
			/// <summary>
			/// Поле DeliveryVariant модели данных.
			/// </summary>
			public BXSchemeFieldBase DeliveryVariant { get { return GetField("DeliveryVariant"); } }
			/// <summary>
			/// Поле AllowShippingDateUtc модели данных.
			/// </summary>
			public BXSchemeFieldBase AllowShippingDateUtc { get { return GetField("AllowShippingDateUtc"); } }
			/// <summary>
			/// Поле AllowShipping модели данных.
			/// </summary>
			public BXSchemeFieldBase AllowShipping { get { return GetField("AllowShipping"); } }
			/// <summary>
			/// Поле SiteId модели данных.
			/// </summary>
			public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			/// <summary>
			/// Поле PaymentSystemId модели данных.
			/// </summary>
			public BXSchemeFieldBase PaymentSystemId { get { return GetField("PaymentSystemId"); } }
			/// <summary>
			/// Поле CustomerComments модели данных.
			/// </summary>
			public BXSchemeFieldBase CustomerComments { get { return GetField("CustomerComments"); } }
			/// <summary>
			/// Поле EmployeeComments модели данных.
			/// </summary>
			public BXSchemeFieldBase EmployeeComments { get { return GetField("EmployeeComments"); } }
			/// <summary>
			/// Поле AdditionalInfo модели данных.
			/// </summary>
			public BXSchemeFieldBase AdditionalInfo { get { return GetField("AdditionalInfo"); } }
			/// <summary>
			/// Поле AutoRecalculate модели данных.
			/// </summary>
			public BXSchemeFieldBase AutoRecalculate { get { return GetField("AutoRecalculate"); } }
			/// <summary>
			/// Поле CouponId модели данных.
			/// </summary>
			public BXSchemeFieldBase CouponId { get { return GetField("CouponId"); } }
			/// <summary>
			/// Поле DiscountName модели данных.
			/// </summary>
			public BXSchemeFieldBase DiscountName { get { return GetField("DiscountName"); } }
			/// <summary>
			/// Поле DiscountValue модели данных.
			/// </summary>
			public BXSchemeFieldBase DiscountValue { get { return GetField("DiscountValue"); } }
			/// <summary>
			/// Поле Site модели данных.
			/// </summary>
			public BXSite.Scheme Site { get { return ((BXSchemeField)GetField("Site")).Scheme as BXSite.Scheme; } }
			/// <summary>
			/// Поле PaymentSystem модели данных.
			/// </summary>
			public BXSalePaymentSystem.Scheme PaymentSystem { get { return (BXSalePaymentSystem.Scheme)((BXSchemeField)GetField("PaymentSystem")).Scheme; } }
			/// <summary>
			/// Поле User модели данных.
			/// </summary>
			public BXUser.Scheme User { get { return ((BXSchemeField)GetField("User")).Scheme as BXUser.Scheme; } }
			/// <summary>
			/// Поле PaidEmployee модели данных.
			/// </summary>
			public BXUser.Scheme PaidEmployee { get { return ((BXSchemeField)GetField("PaidEmployee")).Scheme as BXUser.Scheme; } }
			/// <summary>
			/// Поле CancelledEmployee модели данных.
			/// </summary>
			public BXUser.Scheme CancelledEmployee { get { return ((BXSchemeField)GetField("CancelledEmployee")).Scheme as BXUser.Scheme; } }
			/// <summary>
			/// Поле StatusSetEmployee модели данных.
			/// </summary>
			public BXUser.Scheme StatusSetEmployee { get { return ((BXSchemeField)GetField("StatusSetEmployee")).Scheme as BXUser.Scheme; } }
			/// <summary>
			/// Поле AllowShippingEmployee модели данных.
			/// </summary>
			public BXUser.Scheme AllowShippingEmployee { get { return ((BXSchemeField)GetField("AllowShippingEmployee")).Scheme as BXUser.Scheme; } }
			/// <summary>
			/// Поле Currency модели данных.
			/// </summary>
			public BXCurrency.Scheme Currency { get { return ((BXSchemeField)GetField("Currency")).Scheme as BXCurrency.Scheme; } }
			/// <summary>
			/// Поле Status модели данных.
			/// </summary>
			public BXSaleOrderStatus.Scheme Status { get { return ((BXSchemeField)GetField("Status")).Scheme as BXSaleOrderStatus.Scheme; } }
			/// <summary>
			/// Поле CustomerType модели данных.
			/// </summary>
			public BXSaleCustomerType.Scheme CustomerType { get { return (BXSaleCustomerType.Scheme)((BXSchemeField)GetField("CustomerType")).Scheme; } }
			/// <summary>
			/// Поле ShippingDocument модели данных.
			/// </summary>
			public BXSchemeFieldBase ShippingDocument { get { return GetField("ShippingDocument"); } }
			/// <summary>
			/// Поле ShippingDocumentDateUtc модели данных.
			/// </summary>
			public BXSchemeFieldBase ShippingDocumentDateUtc { get { return GetField("ShippingDocumentDateUtc"); } }
			/// <summary>
			/// Поле PaymentSystemResponseXml модели данных.
			/// </summary>
			public BXSchemeFieldBase PaymentSystemResponseXml { get { return GetField("PaymentSystemResponseXml"); } }
			/// <summary>
			/// Дополнительные поля для заказов
			/// </summary>
			public BXSaleOrderValuesScheme Values { get { return values ?? (values = new BXSaleOrderValuesScheme(this)); } }
			/// <summary>
			/// Created lazily on the first access to Values.
			/// </summary>
			private BXSaleOrderValuesScheme values;
		}

		// override
		/// <summary>
		/// Идентификатор модуля.
		/// </summary>
		public override string ModuleId
		{
			// Module identifier used by the entity framework.
			get { return "sale"; }
		}
		// override
		/// <summary>
		/// Алиас для имени сущности, используется для отображения в визуальном интерфейсе разработки.
		/// </summary>
		public override string EntityId
		{
			// Entity alias shown in the visual development interface.
			get { return "SaleOrder"; }
		}
		// Событие до обновления записи
		private bool initialStatusCodeSet = false;
		/// <summary>
		/// Holds the status read before the first assignment. It is meaningful only while
		/// initialStatusCodeSet is true.
		/// </summary>
		private int initialStatusId = 0;
		/// <summary>
		/// Set by the Cancelled setter and read in VerifyEntry.
		/// </summary>
		private bool setCancelledDate = false;
		/// <summary>
		/// Set by the Paid setter and read in VerifyEntry.
		/// </summary>
		private bool setPaidDate = false;
		/// <summary>
		/// Метод нужно переопределить чтобы делать предварительную обработку данных при изменении записи для данного бизнес-класса.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			// The current time is taken once and copied to the created, status, paid and cancelled
			// dates below, so all dates stamped in one save are equal.
			LastUpdatedUtc = DateTime.UtcNow;

			if (IsNew)
				CreatedUtc = LastUpdatedUtc;
			// The status date is stamped for a new order, or when StatusId now differs from the
			// value it had before its first assignment on this instance. Setting a status and then
			// setting it back leaves the date unchanged.
			if (IsNew || (initialStatusCodeSet && initialStatusId != StatusId))
				StatusSetDateUtc = LastUpdatedUtc;
			// setPaidDate becomes true only when Paid is assigned true. Assigning false does not
			// clear PaidDateUtc, and the date is stamped again on each save while the flag stays
			// set on this instance.
			if (setPaidDate)
				PaidDateUtc = LastUpdatedUtc;
			// Cancellation works like payment: assigning Cancelled true stamps the cancel date on
			// save, and assigning false leaves the old date.
			if (setCancelledDate)
				CancelledDateUtc = LastUpdatedUtc;

			// The XML column is rewritten only when a response object is held. It is held after
			// the setter or after reading PaymentSystemResponse, so a read before saving writes
			// the parsed object back as XML.
			if (paySysResponse != null)
			{
				// serializing to xml
				StringBuilder sb = new StringBuilder();
				using (StringWriter sw = new StringWriter(sb))
				{
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.CloseOutput = false;
					settings.ConformanceLevel = ConformanceLevel.Fragment;
					settings.OmitXmlDeclaration = true;
					settings.Indent = false;
					using (XmlWriter xw = XmlWriter.Create(sw, settings))
					{
						paySysResponse.WriteXml(xw);
					}
				}
				// The response is stored as an XML fragment with no declaration.
				// PaymentSystemResponse reads it back in fragment mode and picks the response type
				// from the root tag name.
				SetValue("PaymentSystemResponseXml", sb.ToString());
			}

			// Base verification runs after all timestamps and the XML are set, so it sees the
			// final values.
			return base.VerifyEntry();
		}
		/// <summary>
		/// Метод удаляет связанные объекта из дочерних таблиц. Будет вызван перед удалением главной записи.
		/// </summary>
		/// <param name="conn">Соединение с базой данных.</param>
		/// <param name="trans">Транзакция.</param>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Child rows are removed inside the caller's transaction before the order row goes, so
			// a failure rolls back the products, the extra values and the order together.
			BXFilter filter = new BXFilter(new BXFilterItem(BXSaleProduct.Fields.OrderId, BXSqlFilterOperators.Equal, this.Id));
			BXSaleProductCollection dbProducts = BXSaleProduct.GetList(filter, null, null, new BXQueryParams() { Transaction = trans });
			foreach (BXSaleProduct product in dbProducts)
				product.Delete(conn, trans);

			// Extra order field values are keyed by order Id and are removed after the products.
			BXSaleOrderValueManager.DeleteValues(Id, trans);
		}
		// override
		/// <summary>
		/// Событие возникает после конструирования сущности (для объектов, загруженных из базы данных - при загрузке их из хранилища.
		/// </summary>
		protected override void OnInit()
		{
			// Entities loaded from storage get their local-time mirrors filled from the UTC
			// columns.
			SetValue("Created", this.CreatedUtc.ToLocalTime());
			SetValue("LastUpdated", this.LastUpdatedUtc.ToLocalTime());
		}

		/// <summary>
		/// Id.
		/// </summary>
		public int Id { get { return GetValue<int>("Id"); } }

		/// <summary>
		/// Id валюты.
		/// </summary>
		public int CurrencyId
		{
			get { return GetValue<int>("CurrencyId"); }
			set
			{
				SetValue("CurrencyId", value);
				// Changing the foreign key drops the cached joined currency, so the Currency
				// property loads the new one on next access.
				if (values.ContainsKey("Currency"))
					values.Remove("Currency");
			}
		}

		/// <summary>
		/// Id сайта.
		/// </summary>
		public string SiteId
		{
			get { return GetValue<string>("SiteId"); }
			set
			{
				SetValue("SiteId", value);
				// Drops the cached site so Site reloads for the new Id.
				Values.Remove("Site");
			}
		}

		/// <summary>
		/// Id платежной плтформы.
		/// </summary>
		public int PaymentSystemId
		{
			get { return GetValue<int>("PaymentSystemId"); }
			set
			{
				SetValue("PaymentSystemId", value);
			}
		}

		/// <summary>
		/// Id статуса заказа.
		/// </summary>
		public int StatusId
		{
			get { return GetValue<int>("StatusId"); }
			set
			{
				// Only the first assignment records the original status, so later assignments on
				// the same instance compare against the loaded value, not against the previous
				// assignment.
				if (!initialStatusCodeSet)
				{
					initialStatusId = GetValue<int>("StatusId");
					initialStatusCodeSet = true;
				}
				SetValue("StatusId", value);
				// Drops the cached status object so Status reloads for the new Id.
				Values.Remove("Status");
			}
		}

		/// <summary>
		/// Id пользователя.
		/// </summary>
		public int UserId
		{
			get { return GetValue<int>("UserId"); }
			set
			{
				SetValue("UserId", value);
				// Drops the cached user so User reloads for the new Id.
				if (values.ContainsKey("User"))
					values.Remove("User");
			}
		}

		/// <summary>
		/// Id пользователя, который поставил значение оплаты.
		/// </summary>
		public int PaidEmployeeId
		{
			get { return GetValue<int>("PaidEmployeeId"); }
			set
			{
				// An Id of zero or less is stored as NULL, so "no employee" is written as 0 or any
				// negative value.
				SetValue("PaidEmployeeId", value > 0 ? value : (int?)null);
				values.Remove("PaidEmployee");
			}
		}

		/// <summary>
		/// Id пользователя, который поставил значение отмены.
		/// </summary>
		public int CancelledEmployeeId
		{
			get { return GetValue<int>("CancelledEmployeeId"); }
			set
			{
				// Zero or negative is stored as NULL, as for the paid employee.
				SetValue("CancelledEmployeeId", value > 0 ? value : (int?)null);
				values.Remove("CancelledEmployee");
			}
		}

		/// <summary>
		/// Id пользователя, который поставил столбец разрешения "Разрешить доставку".
		/// </summary>
		public int AllowShippingEmployeeId
		{
			get { return GetValue<int>("AllowShippingEmployeeId"); }
			set
			{
				// Zero or negative is stored as NULL, as for the paid employee.
				SetValue("AllowShippingEmployeeId", value > 0 ? value : (int?)null);
				values.Remove("AllowShippingEmployee");
			}
		}

		/// <summary>
		/// Id пользователя, который поставил статус.
		/// </summary>
		public int StatusSetEmployeeId
		{
			get { return GetValue<int>("StatusSetEmployeeId"); }
			set
			{
				// Zero or negative is stored as NULL, as for the paid employee.
				SetValue("StatusSetEmployeeId", value > 0 ? value : (int?)null);
				values.Remove("StatusSetEmployee");
			}
		}

		/// <summary>
		/// Id типа заказчика.
		/// </summary>
		public int CustomerTypeId
		{
			get { return GetValue<int>("CustomerTypeId"); }
			set
			{
				SetValue("CustomerTypeId", value);
				// Drops the cached customer type so CustomerType reloads for the new Id.
				values.Remove("CustomerType");
			}
		}

		/// <summary>
		/// Причина отмены.
		/// </summary>
		public BXSaleOrderCancelReason? ReasonCancelled
		{
			get
			{
				// An empty column, or text that names no BXSaleOrderCancelReason member, reads as
				// null instead of throwing.
				string val = GetValue<string>("ReasonCancelled");
				if (string.IsNullOrEmpty(val))
					return null;
				try
				{
					// Enum.Parse accepts a member name or its numeric text.
					return (BXSaleOrderCancelReason)Enum.Parse(typeof(BXSaleOrderCancelReason), val);
				}
				catch
				{
					return null;
				}
			}
			set
			{
				// The reason is stored as the enum member name, which must fit the 30-character
				// column.
				SetValue("ReasonCancelled", value == null ? null : value.Value.ToString());
			}
		}

		/// <summary>
		/// Объект валюты заказа
		/// </summary>
		public BXCurrency Currency { get { return GetJoinedEntity<BXCurrency, BXCurrencyCollection, BXCurrency.Scheme>("Currency", "Currency", "CurrencyId"); } }
		/// <summary>
		/// Объект пользователя
		/// </summary>
		public BXUser User { get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("User", "User", "UserId"); } }
		/// <summary>
		/// Объект сайта
		/// </summary>
		public BXSite Site { get { return GetJoinedEntity<BXSite, BXSiteCollection, BXSite.Scheme>("Site", "Site", "SiteId"); } }
		/// <summary>
		/// Объект платежной плтформы
		/// </summary>
		public BXSalePaymentSystem PaymentSystem { get { return GetJoinedEntity<BXSalePaymentSystem, BXSalePaymentSystemCollection, BXSalePaymentSystem.Scheme>("PaymentSystem", "PaymentSystem", "PaymentSystemId"); } }
		/// <summary>
		/// Объект пользователя, который поставил значение оплаты
		/// </summary>
		public BXUser PaidEmployee { get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("PaidEmployee", "PaidEmployee", "PaidEmployeeId"); } }
		/// <summary>
		/// Объект пользователя, который поставил значение отмены
		/// </summary>
		public BXUser CancelledEmployee { get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("CancelledEmployee", "CancelledEmployee", "CancelledEmployeeId"); } }
		/// <summary>
		/// Объект пользователя, который поставил столбец разрешения "Разрешить доставку"
		/// </summary>
		public BXUser AllowShippingEmployee { get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("AllowShippingEmployee", "AllowShippingEmployee", "AllowShippingEmployeeId"); } }
		/// <summary>
		/// Объект пользователя, который поставил статус
		/// </summary>
		public BXUser StatusSetEmployee { get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("StatusSetEmployee", "StatusSetEmployee", "StatusSetEmployeeId"); } }
		/// <summary>
		/// Объект статуса заказа
		/// </summary>
		public BXSaleOrderStatus Status { get { return GetJoinedEntity<BXSaleOrderStatus, BXSaleOrderStatusCollection, BXSaleOrderStatus.Scheme>("Status", "Status", "StatusId"); } }
		/// <summary>
		/// Объект типа заказчика
		/// </summary>
		public BXSaleCustomerType CustomerType { get { return GetJoinedEntity<BXSaleCustomerType, BXSaleCustomerTypeCollection, BXSaleCustomerType.Scheme>("CustomerType", "CustomerType", "CustomerTypeId"); } }
		/// <summary>
		/// Сумма заказа.
		/// </summary>
		public decimal Sum
		{
			get { return GetValue<decimal>("Sum"); }
			set { SetValue("Sum", value); }
		}

		/// <summary>
		/// Сумма заказа, которая уже оплачена.
		/// </summary>
		public decimal SumPaid
		{
			get { return GetValue<decimal>("SumPaid"); }
			set { SetValue("SumPaid", value); }
		}

		/// <summary>
		/// Id применённого купона.
		/// </summary>
		public int CouponId
		{
			get { return GetValue<int>("CouponId"); }
			set { SetValue("CouponId", value); }
		}

		/// <summary>
		/// Наименование применённой скидки.
		/// </summary>
		public string DiscountName
		{
			get { return GetValue<string>("DiscountName"); }
			set { SetValue("DiscountName", value); }
		}

		/// <summary>
		/// Значение примененной скидки.
		/// </summary>
		public decimal DiscountValue
		{
			get { return GetValue<decimal>("DiscountValue"); }
			set { SetValue("DiscountValue", value); }
		}

		/// <summary>
		/// Стоимость доставки.
		/// </summary>
		public decimal DeliveryCost
		{
			get { return GetValue<decimal>("DeliveryCost"); }
			set { SetValue("DeliveryCost", value); }
		}

		/// <summary>
		/// Вариант доставки.
		/// </summary>
		public string DeliveryVariant
		{
			get { return GetValue<string>("DeliveryVariant"); }
			set { SetValue("DeliveryVariant", value); }
		}

		/// <summary>
		/// Флаг разрешающий доставку.
		/// </summary>
		public bool AllowShipping
		{
			get { return GetValue<bool>("AllowShipping"); }
			set { SetValue("AllowShipping", value); }
		}

		/// <summary>
		/// Комментарии заказчика.
		/// </summary>
		public string CustomerComments
		{
			// Text is stored as given and encoded on every read. A value read here and assigned
			// back is stored in encoded form.
			get { return TextEncoder.Encode(GetValue<string>("CustomerComments")); }
			set { SetValue("CustomerComments", value); }
		}

		/// <summary>
		/// Комментарии сотрудника.
		/// </summary>
		public string EmployeeComments
		{
			// Stored raw and encoded on read, like the customer comments.
			get { return TextEncoder.Encode(GetValue<string>("EmployeeComments")); }
			set { SetValue("EmployeeComments", value); }
		}

		/// <summary>
		/// Дополнительная информация.
		/// </summary>
		public string AdditionalInfo
		{
			// Stored raw and encoded on read, like the customer comments.
			get { return TextEncoder.Encode(GetValue<string>("AdditionalInfo")); }
			set { SetValue("AdditionalInfo", value); }
		}

		/// <summary>
		/// Автоматический пересчет цен.
		/// </summary>
		public bool AutoRecalculate
		{
			// An unset value reads as true, matching the column default in the scheme.
			get { return GetValueOrDefault<bool>("AutoRecalculate", true); }
			set { SetValue("AutoRecalculate", value); }
		}

		/// <summary>
		/// Дата создания (UTC).
		/// </summary>
		public DateTime CreatedUtc
		{
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			// The local-time mirror "Created" is kept in step with the UTC value.
			private set { SetValue("CreatedUtc", value); SetValue("Created", value.ToLocalTime()); }
		}

		/// <summary>
		/// Дата создания.
		/// </summary>
		public DateTime Created
		{
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc).ToLocalTime(); }
			// Local input is converted to UTC before storing. For example, 12:00 at UTC+3 is
			// stored as 09:00 UTC.
			set { SetValue("CreatedUtc", value.ToUniversalTime()); }
		}

		/// <summary>
		/// Дата последнего изменения.
		/// </summary>
		public DateTime LastUpdatedUtc
		{
			get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			// Keeps the local-time mirror "LastUpdated" in step with the UTC value.
			private set { SetValue("LastUpdatedUtc", value); SetValue("LastUpdated", value.ToLocalTime()); }
		}

		/// <summary>
		/// Дата последнего изменения.
		/// </summary>
		public DateTime LastUpdated
		{
			get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc).ToLocalTime(); }
			set { SetValue("LastUpdatedUtc", value.ToUniversalTime()); }
		}

		/// <summary>
		/// Дата оплаты (UTC).
		/// </summary>
		public DateTime PaidDateUtc
		{
			get { return GetDateTime("PaidDateUtc", DateTimeKind.Utc); }
			// DateTime.MinValue means "no date" and is stored as NULL.
			private set { SetValue("PaidDateUtc", value == DateTime.MinValue ? null : (DateTime?)value); }
		}

		/// <summary>
		/// Дата оплаты.
		/// </summary>
		public DateTime PaidDate
		{
			get { return GetDateTime("PaidDateUtc", DateTimeKind.Utc).ToLocalTime(); }
			// MinValue clears the date. Any other value is converted from local time to UTC.
			set { SetValue("PaidDateUtc", value == DateTime.MinValue ? null : (DateTime?)value.ToUniversalTime()); }
		}

		/// <summary>
		/// Дата документа об оплате (UTC).
		/// </summary>
		public DateTime PaymentDocumentDateUtc
		{
			get { return GetDateTime("PaymentDocumentDateUtc", DateTimeKind.Utc); }
			// DateTime.MinValue is stored as NULL.
			private set { SetValue("PaymentDocumentDateUtc", value == DateTime.MinValue ? null : (DateTime?)value); }
		}

		/// <summary>
		/// Дата документа об оплате.
		/// </summary>
		public DateTime PaymentDocumentDate
		{
			get { return GetDateTime("PaymentDocumentDateUtc", DateTimeKind.Utc).ToLocalTime(); }
			// MinValue clears the date. Any other value is converted to UTC.
			set { SetValue("PaymentDocumentDateUtc", value == DateTime.MinValue ? null : (DateTime?)value.ToUniversalTime()); }
		}

		/// <summary>
		/// Дата документа об отгрузке (UTC).
		/// </summary>
		public DateTime ShippingDocumentDateUtc
		{
			get { return GetDateTime("ShippingDocumentDateUtc", DateTimeKind.Utc); }
			// DateTime.MinValue is stored as NULL.
			private set { SetValue("ShippingDocumentDateUtc", value == DateTime.MinValue ? null : (DateTime?)value); }
		}

		/// <summary>
		/// Дата документа об отгрузке.
		/// </summary>
		public DateTime ShippingDocumentDate
		{
			get { return GetDateTime("ShippingDocumentDateUtc", DateTimeKind.Utc).ToLocalTime(); }
			// MinValue clears the date. Any other value is converted to UTC.
			set { SetValue("ShippingDocumentDateUtc", value == DateTime.MinValue ? null : (DateTime?)value.ToUniversalTime()); }
		}

		/// <summary>
		/// Дата отмены (UTC).
		/// </summary>
		public DateTime CancelledDateUtc
		{
			get { return GetDateTime("CancelledDateUtc", DateTimeKind.Utc); }
			// DateTime.MinValue is stored as NULL.
			private set { SetValue("CancelledDateUtc", value == DateTime.MinValue ? null : (DateTime?)value); }
		}

		/// <summary>
		/// Дата отмены.
		/// </summary>
		public DateTime CancelledDate
		{
			get { return GetDateTime("CancelledDateUtc", DateTimeKind.Utc).ToLocalTime(); }
			// MinValue clears the date. Any other value is converted to UTC.
			set { SetValue("CancelledDateUtc", value == DateTime.MinValue ? null : (DateTime?)value.ToUniversalTime()); }
		}

		/// <summary>
		/// Дата установки статуса (UTC).
		/// </summary>
		public DateTime StatusSetDateUtc
		{
			get { return GetDateTime("StatusSetDateUtc", DateTimeKind.Utc); }
			// The column is NOT NULL, so no MinValue-to-NULL mapping is done here.
			private set { SetValue("StatusSetDateUtc", value); }
		}

		/// <summary>
		/// Дата установки статуса.
		/// </summary>
		public DateTime StatusSetDate
		{
			get { return GetDateTime("StatusSetDateUtc", DateTimeKind.Utc).ToLocalTime(); }
			set { SetValue("StatusSetDateUtc", value.ToUniversalTime()); }
		}

		/// <summary>
		/// Дата разрешения доставки (UTC).
		/// </summary>
		public DateTime AllowShippingDateUtc
		{
			get { return GetDateTime("AllowShippingDateUtc", DateTimeKind.Utc); }
			// DateTime.MinValue is stored as NULL.
			private set { SetValue("AllowShippingDateUtc", value == DateTime.MinValue ? null : (DateTime?)value); }
		}

		/// <summary>
		/// Дата разрешения доставки.
		/// </summary>
		public DateTime AllowShippingDate
		{
			get { return GetDateTime("AllowShippingDateUtc", DateTimeKind.Utc).ToLocalTime(); }
			// MinValue clears the date. Any other value is converted to UTC.
			set { SetValue("AllowShippingDateUtc", value == DateTime.MinValue ? null : (DateTime?)value.ToUniversalTime()); }
		}

		/// <summary>
		/// Признак отмены.
		/// </summary>
		public bool Cancelled
		{
			get { return GetValue<bool>("Cancelled"); }
			// The flag is recorded before the value so VerifyEntry knows to stamp the cancel date
			// on save.
			set { setCancelledDate = value; SetValue("Cancelled", value); }
		}

		/// <summary>
		/// Признак оплаты.
		/// </summary>
		public bool Paid
		{
			get { return GetValue<bool>("Paid"); }
			// The flag is recorded so VerifyEntry stamps the paid date on save.
			set { setPaidDate = value; SetValue("Paid", value); }
		}

		/// <summary>
		/// Документ об оплате.
		/// </summary>
		public string PaymentDocument
		{
			// Stored raw and encoded on read, like the customer comments.
			get { return TextEncoder.Encode(GetValue<string>("PaymentDocument")); }
			set { SetValue("PaymentDocument", value); }
		}

		/// <summary>
		/// Документ об отгрузке.
		/// </summary>
		public string ShippingDocument
		{
			// Stored raw and encoded on read, like the customer comments.
			get { return TextEncoder.Encode(GetValue<string>("ShippingDocument")); }
			set { SetValue("ShippingDocument", value); }
		}

		/// <summary>
		/// Ответ платежной системы.
		/// </summary>
		public BXSalePaymentCheckResponse PaymentSystemResponse
		{
			get
			{
				// A parsed or assigned response is cached, so the XML column is parsed at most
				// once per instance until a new value is assigned.
				if (paySysResponse != null)
					return paySysResponse;

				// deserializing
				string xml = GetValue<string>("PaymentSystemResponseXml");
				// An empty or null column yields a null response.
				if (!string.IsNullOrEmpty(xml))
				{
					using (StringReader sr = new StringReader(xml))
					{
						XmlReaderSettings settings = new XmlReaderSettings();
						settings.CloseInput = false;
						settings.ConformanceLevel = ConformanceLevel.Fragment;
						settings.ValidationType = ValidationType.None;
						using (XmlReader xr = XmlReader.Create(sr, settings))
						{
							// Leading whitespace and comments are skipped, so the element test
							// sees the root element.
							xr.MoveToContent();
							if (xr.NodeType == XmlNodeType.Element)
							{
								// The factory chooses the response class from the root element
								// name. An unknown name gives null, and the property then returns
								// null without reading further.
								if ((paySysResponse = BXSalePaymentManager.CreatePaymentCheckResponseByTagName(xr.Name)) != null)
								{
									paySysResponse.ReadXml(xr);
								}
							}
						}
					}
				}

				return paySysResponse;
			}
			set
			{
				paySysResponse = value;
			}
		}

		/// <include file='BXSaleOrder.xml' path='doc/Конвертировать_сумму_заказа' />
		public decimal GetConvertedSum(BXCurrency dstCurrency)
		{
			// Delegates by Id. dstCurrency must not be null.
			return GetConvertedSum(dstCurrency.Id);
		}

		/// <include file='BXSaleOrder.xml' path='doc/Конвертировать_сумму_заказа' />
		public decimal GetConvertedSum(int dstCurrencyId)
		{
			// Converts Sum from the order's joined currency. The Currency join must resolve for
			// this to run.
			return Currency.ConvertMoney(Sum, dstCurrencyId);
		}

		/// <summary>
		/// Cache shared by the PaymentSystemResponse getter and setter and by VerifyEntry.
		/// </summary>
		private BXSalePaymentCheckResponse paySysResponse = null;
		#endregion
	}
}
