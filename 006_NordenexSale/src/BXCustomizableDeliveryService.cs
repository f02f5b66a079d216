/*
 * Stores admin-defined flat-rate delivery options as database rows and plugs each one into the
 * sale module's delivery pipeline. When the delivery-services event fires, the static listener
 * loads the active rows for the request's site, plus rows with no site, ordered by Sort, and
 * returns each one as a command result. For a delivery request, ProcessRequest runs IsEnabled,
 * which checks the active flag, site, weight and cost limits and builds up error flags on the
 * shared response, then IsAvailable, and only after both pass adds one variant priced in the
 * request currency. Variant ids take the form prefix$CODE; TryGetVariantDescription parses them
 * back, and Delete uses them to find orders that still refer to this service. Most property
 * getters read the row value once and cache it in a nullable field, and setters write both the
 * field and the row.
 */
namespace Nordenex.Sale
{
	using System;
	using Nordenex.DataLayer;
	using Nordenex.Modules;
	using Nordenex.Currency;
	using System.Collections.Generic;

	[BXMessageReceiver]
	public class BXCustomizableDeliveryService: BXEntity<BXCustomizableDeliveryService, BXCustomizableDeliveryServiceCollection, BXCustomizableDeliveryService.Scheme>, IBXSaleDeliveryService
	{
		/// <summary>
		/// Collects the candidate services for a delivery lookup. Without a CONTEXT parameter only
		/// the active filter applies, so rows for every site are returned; a null command adds
		/// nothing.
		/// </summary>
		[BXEventListener("Nordenex.Sale.OnBuildNonPersistentDeliveryServices")]
		public static void OnBuildNonPersistentDeliveryServices(BXCommand command)
		{
			if (command == null)
				return;

			BXSaleDeliveryContext context;
			command.Parameters.TryGetValue("CONTEXT", out context);

			BXFilter filter = new BXFilter(
				new BXFilterItem(Fields.Active, BXSqlFilterOperators.Equal, true)
			);
			// An empty SiteId marks a service for all sites, so those rows are kept next to the
			// current site's rows.
			if (context != null)
				filter.Add(new BXFilterOr(
					new BXFilterItem(Fields.SiteId, BXSqlFilterOperators.Equal, context.SiteId),
					new BXFilterItem(Fields.SiteId, BXSqlFilterOperators.Equal, string.Empty))
				);

			BXCustomizableDeliveryServiceCollection items = BXCustomizableDeliveryService.GetList(filter, new BXOrderBy(new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc)));
			foreach (BXCustomizableDeliveryService item in items)
				command.AddCommandResult(typeof(BXCustomizableDeliveryService).FullName + "$" + item.Code, new BXCommandResult(BXCommandResultType.Boolean, item));
		}

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "SaleCustomDeliveryService"; }
		}

		protected override string CustomFieldsKey
		{
			get { return "SaleCustomDeliveryService"; }
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return "SaleCustomDeliveryService";
		}

		/// <summary>
		/// Refuses deletion while any order's DeliveryVariant equals this service's variant id and
		/// throws InvalidOperationException with the display name in the message. Only the Id
		/// column is selected because the code uses nothing but the count.
		/// </summary>
		public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXFilter filter = new BXFilter(
				new BXFilterItem(BXSaleOrder.Fields.DeliveryVariant, BXSqlFilterOperators.Equal, BuildVariantId())
				);

			BXSaleOrderCollection items = BXSaleOrder.GetList(filter, null,
				new BXSelect(BXSelectFieldPreparationMode.Normal, BXSaleOrder.Fields.Id), null);

			if (items.Count > 0)
				throw new InvalidOperationException(string.Format(BXSaleModule.GetMessage("Exception.CustomDeliveryServiceDeletionButOrdersExists", false), GetValue<string>("DisplayName")));

			base.Delete(con, tran);
		}

		/// <summary>
		/// LastUpdatedUtc is stamped on every verify, and a new entity gets the same instant as
		/// CreatedUtc, so the two values are equal right after insert.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			this.LastUpdatedUtc = DateTime.UtcNow;
			if (this.IsNew)
				this.CreatedUtc = this.LastUpdatedUtc;

			return base.VerifyEntry();
		}

		public static string GetName()
		{
			return "Nordenex.Customizable";
		}

		public static string GetDisplayName()
		{
			return BXSaleModule.GetMessage("ServiceName.Customizable", false);
		}

		#region Properties.
		public int Id
		{
			get { return this.GetValueOrDefault<int>(Fields.Id, 0); }
			set { this.SetValue(Fields.Id, value);  }
		}
		private string code = null;
		public string Code
		{
			get { return (code == null) ? (code = this.GetValueOrDefault<string>(Fields.Code, string.Empty)) : code; }
			// Codes are stored upper-case, and null or empty becomes an empty string; "express" is
			// stored as "EXPRESS". TryGetVariantDescription depends on this when it upper-cases
			// the parsed code and compares it with Code.
			set { this.SetValue(Fields.Code, code = (!string.IsNullOrEmpty(value)) ? value.ToUpperInvariant() : string.Empty); }
		}
		private bool? active = null;
		public bool Active
		{
			// A row without a value counts as active.
			get { return (active == null) ? (active = this.GetValueOrDefault<bool>(Fields.Active, true)).Value : active.Value; }
			set { this.SetValue(Fields.Active, (active = value).Value); }
		}
		private string siteId = null;
		public string SiteId
		{
			// An empty SiteId means the service is not tied to one site; both the listener filter
			// and IsEnabled treat it that way.
			get { return (siteId == null) ? (siteId = this.GetValueOrDefault<string>(Fields.SiteId, string.Empty)) : siteId; }
			set { this.SetValue(Fields.SiteId, siteId = ((value != null) ? value : string.Empty)); }
		}
		public string Description
		{
			// Returns HTML-encoded text, so ProcessRequest and TryGetVariantDescription decode it
			// before use.
			get { return this.TextEncoder.Encode(this.GetValueOrDefault<string>(Fields.Description, string.Empty)); }
			set { this.SetValue(Fields.Description, description = ((value != null) ? value : string.Empty)); }
		}
		private string description = null;
		public string DisplayName
		{
			get { return this.TextEncoder.Encode(this.GetValueOrDefault<string>(Fields.DisplayName, string.Empty)); }
			set { this.SetValue(Fields.DisplayName, displayName = ((value != null) ? value  : string.Empty)); }
		}
		private string displayName = null;
		private int? deliveryTimeFrom = null;
		public int DeliveryTimeFrom
		{
			get { return (deliveryTimeFrom == null) ? (deliveryTimeFrom = this.GetValueOrDefault<int>(Fields.DeliveryTimeFrom, 0)).Value : deliveryTimeFrom.Value; }
			set { this.SetValue(Fields.DeliveryTimeFrom,  (deliveryTimeFrom = value).Value); }
		}
		private int? deliveryTimeTo = null;
		public int DeliveryTimeTo
		{
			get { return (deliveryTimeTo == null) ? (deliveryTimeTo = this.GetValueOrDefault<int>(Fields.DeliveryTimeTo, 0)).Value : deliveryTimeTo.Value; }
			set { this.SetValue(Fields.DeliveryTimeTo, (deliveryTimeTo = value).Value); }
		}
		private int? weightFrom = null;
		public int WeightFrom
		{
			get { return (weightFrom == null) ? (weightFrom = this.GetValueOrDefault<int>(Fields.WeightFrom, 0)).Value : weightFrom.Value; }
			set { this.SetValue(Fields.WeightFrom, (weightFrom = value).Value); }
		}
		private int? weightTo = null;
		public int WeightTo
		{
			get { return (weightTo == null) ? (weightTo = this.GetValueOrDefault<int>(Fields.WeightTo, 0)).Value : weightTo.Value; }
			set { this.SetValue(Fields.WeightTo, (weightTo = value).Value); }
		}
		private int? currencyId = null;
		public int CurrencyId
		{
			get { return (currencyId == null) ? (currencyId = this.GetValueOrDefault<int>(Fields.CurrencyId, 0)).Value : currencyId.Value; }
			// Setting the value already cached does nothing. Any other value is written and clears
			// the cached Currency, so the next read loads the matching currency.
			set
			{
				if (currencyId != null && currencyId.Value == value)
					return;

				this.SetValue(Fields.CurrencyId, (currencyId = value).Value);
				this.currency = null;
			}
		}
		private BXCurrency currency = null;
		public BXCurrency Currency
		{
			// Loaded on first use by id and then reused until CurrencyId changes.
			get { return (currency == null) ? (currency = BXCurrency.GetById(this.CurrencyId)) : currency; }
		}

		private decimal? costFrom = null;
		public decimal CostFrom
		{
			get { return (costFrom == null) ? (costFrom = this.GetValueOrDefault<decimal>(Fields.CostFrom, 0)).Value : costFrom.Value; }
			set { this.SetValue(Fields.CostFrom, (costFrom = value).Value); }
		}
		private decimal? costTo = null;
		public decimal CostTo
		{
			get { return (costTo == null) ? (costTo = this.GetValueOrDefault<decimal>(Fields.CostTo, 0)).Value : costTo.Value; }
			set { this.SetValue(Fields.CostTo, (costTo = value).Value); }
		}
		private decimal? deliveryCost = null;
		public decimal DeliveryCost
		{
			get { return (deliveryCost == null) ? (deliveryCost = this.GetValueOrDefault<decimal>(Fields.DeliveryCost, 0)).Value : deliveryCost.Value; }
			set { this.SetValue(Fields.DeliveryCost, (deliveryCost = value).Value); }
		}
		private int? sort = null;
		public int Sort
		{
			// Defaults to 100 when unset, the same as the column default in Scheme.
			get { return (sort == null) ? (sort = this.GetValueOrDefault<int>(Fields.Sort, 100)).Value : sort.Value; }
			set { this.SetValue(Fields.Sort, (sort = value).Value); }
		}
		private DateTime? сreatedUtc = null;
		public DateTime CreatedUtc
		{
			// Read with its kind set to UTC, matching the UTC values VerifyEntry writes.
			get { return (сreatedUtc == null) ? (сreatedUtc = GetDateTime("CreatedUtc", DateTimeKind.Utc)).Value : сreatedUtc.Value; }
			private set { this.SetValue(Fields.CreatedUtc, (сreatedUtc = value).Value); }
		}
		private DateTime? lastUpdatedUtc = null;
		public DateTime LastUpdatedUtc
		{
			get { return (lastUpdatedUtc == null) ? (lastUpdatedUtc = GetDateTime("LastUpdatedUtc", DateTimeKind.Utc)).Value : lastUpdatedUtc.Value; }
			private set { this.SetValue(Fields.LastUpdatedUtc, (lastUpdatedUtc = value).Value); }
		}
		public string XmlId
		{
			get { return TextEncoder.Encode(GetValue<string>(Fields.XmlId)); }
			set { this.SetValue(Fields.XmlId, value); }
		}
		#endregion

		public static string GetVariantIdPrefix()
		{
			return "BXCSTM";
		}

		/// <summary>
		/// Code "EXPRESS" gives "BXCSTM$EXPRESS", the same id that ProcessRequest puts on the
		/// variant and that Delete searches orders for.
		/// </summary>
		private string BuildVariantId()
		{
			return GetVariantIdPrefix() + '$' + this.Code;
		}

		/// <summary>
		/// Checks run in a fixed order. If IsEnabled fails, its accumulated flags are replaced by
		/// NotEnabled alone, and if IsAvailable fails the error is NotAvailable. In either case no
		/// variant is added.
		/// </summary>
		public void ProcessRequest(BXSaleDeliveryContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			BXSaleDeliveryRequest request = context.Request;
			BXSaleDeliveryResponse response = context.Response;
			if (!IsEnabled(context))
			{
				response.Error = BXSaleDeliveryResponseError.NotEnabled;
				return;
			}

			if (!IsAvailable(context))
			{
				response.Error = BXSaleDeliveryResponseError.NotAvailable;
				return;
			}

			// Clears any error left on the response before a variant is added, so a successful
			// result carries no error.
			if (response.Error != BXSaleDeliveryResponseError.None)
				response.Error = BXSaleDeliveryResponseError.None;

			BXSaleDeliveryVariant variant = new BXSaleDeliveryVariant();
			variant.Id = this.BuildVariantId();
			variant.Currency = request.Currency;
			// DeliveryCost is stored in the service's own currency and converted into the request
			// currency. The variant is therefore always priced in the currency the caller asked
			// for.
			variant.Cost = BXCurrency.ConvertMoney(this.DeliveryCost, this.Currency, request.Currency);
			// The properties return encoded text, so they are decoded to give the variant plain
			// title and description strings.
			variant.Title = this.TextEncoder.Decode(this.DisplayName);
			variant.Description = this.TextEncoder.Decode(this.Description);
			response.AddVariant(variant);

		}

		/// <summary>
		/// Resets response.Error, then ORs in one flag per failed check, so one call can report
		/// several problems. A zero bound means no limit. With WeightFrom 500 and WeightTo 0, a 300
		/// g request is flagged WeightOutOfRange, while an 800 g request passes. An inactive
		/// service returns at once with only NotEnabled.
		/// </summary>
		public bool IsEnabled(BXSaleDeliveryContext context)
		{
			BXSaleDeliveryResponse response = context.Response;
			response.Error = BXSaleDeliveryResponseError.None;

			if (!this.Active)
			{
				response.Error |= BXSaleDeliveryResponseError.NotEnabled;
				return false;
			}

			// The site comparison ignores case and is skipped entirely when the service has no
			// SiteId.
			if (!string.IsNullOrEmpty(this.SiteId) && !string.Equals(context.SiteId, this.SiteId, StringComparison.InvariantCultureIgnoreCase))
				response.Error |= BXSaleDeliveryResponseError.SiteOutOfRange;

			if (context != null)
			{
				BXSaleDeliveryRequest request = context.Request;
				if ((this.WeightFrom > 0 && request.WeightInGrams < this.WeightFrom)
					|| (this.WeightTo > 0 && request.WeightInGrams > this.WeightTo))
					response.Error |= BXSaleDeliveryResponseError.WeightOutOfRange;

				// The conversion runs only when a cost limit is set. It turns the request total
				// into the service's currency so the bounds are compared in that currency. With
				// CostFrom 100 and CostTo 0, a converted total of 99.99 is flagged CostOutOfRange.
				if (this.CostFrom > 0 || this.CostTo > 0)
				{
					decimal cost = BXCurrency.ConvertMoney(request.Cost, request.Currency, this.Currency);
					if ((this.CostFrom > 0 && cost < this.CostFrom)
						|| (this.CostTo > 0 && cost > this.CostTo))
						response.Error |= BXSaleDeliveryResponseError.CostOutOfRange;
				}
			}

			// True only when none of the checks above set a flag.
			return (response.Error == BXSaleDeliveryResponseError.None);
		}
		public bool IsAvailable(BXSaleDeliveryContext context)
		{
			// Returns true for every context, so the availability branch in ProcessRequest does
			// not trigger for this service.
			return true;
		}

		/// <summary>
		/// Parses ids of the form prefix$CODE[$anything]. For "BXCSTM$express$x", the part after
		/// the prefix is "express$x", the first segment is "express", and after upper-casing it
		/// matches Code "EXPRESS". The prefix test is ordinal and case-sensitive, while the code
		/// part is upper-cased first. descr stays empty when the method returns false.
		/// </summary>
		public bool TryGetVariantDescription(string variantId, out string descr)
		{
			descr = string.Empty;
			string prefix = GetVariantIdPrefix() + '$';
			if (!variantId.StartsWith(prefix, StringComparison.Ordinal))
				return false;

			string customCode = variantId.Substring(prefix.Length);
			string cleanCustomCode = string.Empty;
			if (!string.IsNullOrEmpty(customCode))
			{
				string[] arr = customCode.Split(new[] { '$' });
				if (arr.Length > 0)
					cleanCustomCode = arr[0];
			}

			if (!string.Equals(cleanCustomCode.ToUpperInvariant(), this.Code, StringComparison.InvariantCulture))
				return false;

			// The fallback runs Description, then DisplayName, then the bracketed code, so a
			// matched id always gets non-empty text.
			descr = TextEncoder.Decode(this.Description);
			if (string.IsNullOrEmpty(descr))
				descr = this.TextEncoder.Decode(this.DisplayName);
			if (string.IsNullOrEmpty(descr))
				descr = '[' + this.Code + ']';

			return true;
		}

		public BXSaleDeliveryServiceConfig CreateConfig()
		{
			return null;
		}

		public string Name
		{
			get { return BXCustomizableDeliveryService.GetName(); }
		}

		public string DescriptionHtml
		{
			get { return string.Empty; }
		}

		/// <summary>
		/// Wraps this service together with the caller's context; a null context throws before
		/// anything is built.
		/// </summary>
		public BXSaleDeliveryServiceInfo CreateInfo(BXSaleDeliveryContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			return new BXSaleDeliveryServiceInfo(this, context);
		}

		/// <summary>
		/// Maps the entity to its table. The static constructor registers the table and every
		/// column once per type, and the named accessors return those registered field definitions
		/// for use in filters, sorting and value access.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_SaleCustomDeliverySrv", "SaleCstmDlvrSrv");

				AddField("Id", new BXTableField("ID", System.Data.SqlDbType.Int, 0, false, true, true));
				// Code holds at most 32 characters, which limits the codes that can be stored.
				AddField("Code", new BXTableField("Code", System.Data.SqlDbType.NVarChar, 32, false, string.Empty));
				AddField("Active", new BXTableField("Active", System.Data.SqlDbType.Bit, false, true));
				AddField("SiteId", new BXTableField("SiteId", System.Data.SqlDbType.VarChar, 50, false, string.Empty));
				AddField("DisplayName", new BXTableField("DisplayName", System.Data.SqlDbType.NVarChar, 1024, false, string.Empty));
				AddField("Description", new BXTableField("Description", System.Data.SqlDbType.NVarChar, 4000, false, string.Empty));
				AddField("DeliveryTimeFrom", new BXTableField("DeliveryTimeFrom", System.Data.SqlDbType.Int, false, 0));
				AddField("DeliveryTimeTo", new BXTableField("DeliveryTimeTo", System.Data.SqlDbType.Int, false, 0));
				AddField("WeightFrom", new BXTableField("WeightFrom", System.Data.SqlDbType.Int, false, 0));
				AddField("WeightTo", new BXTableField("WeightTo", System.Data.SqlDbType.Int, false, 0));
				AddField("CurrencyId", new BXTableField("CurrencyId", System.Data.SqlDbType.Int, false, 0));
				AddField("CostFrom", new BXTableField("CostFrom", System.Data.SqlDbType.Decimal, false, 0M));
				AddField("CostTo", new BXTableField("CostTo", System.Data.SqlDbType.Decimal, false, 0M));
				AddField("DeliveryCost", new BXTableField("DeliveryCost", System.Data.SqlDbType.Decimal, false, 0M));
				AddField("Sort", new BXTableField("Sort", System.Data.SqlDbType.Int, false, 100));
				// Both timestamps are filled by VerifyEntry rather than by callers, because their
				// setters are private.
				AddField("CreatedUtc", new BXTableField("CreatedUtc", System.Data.SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", System.Data.SqlDbType.DateTime, false));
				AddField("XmlId", new BXTableField("XmlId", System.Data.SqlDbType.VarChar, 256, true));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase Code { get { return GetField("Code"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			public BXSchemeFieldBase DisplayName { get { return GetField("DisplayName"); } }
			public BXSchemeFieldBase Description { get { return GetField("Description"); } }
			public BXSchemeFieldBase DeliveryTimeFrom { get { return GetField("DeliveryTimeFrom"); } }
			public BXSchemeFieldBase DeliveryTimeTo { get { return GetField("DeliveryTimeTo"); } }
			public BXSchemeFieldBase WeightFrom { get { return GetField("WeightFrom"); } }
			public BXSchemeFieldBase WeightTo { get { return GetField("WeightTo"); } }
			public BXSchemeFieldBase CurrencyId { get { return GetField("CurrencyId"); } }
			public BXSchemeFieldBase CostFrom { get { return GetField("CostFrom"); } }
			public BXSchemeFieldBase CostTo { get { return GetField("CostTo"); } }
			public BXSchemeFieldBase DeliveryCost { get { return GetField("DeliveryCost"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
			public BXSchemeFieldBase LastUpdatedUtc { get { return GetField("LastUpdatedUtc"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
		}
	}

}
