/*
 * Maps delivery service settings, keyed by service name and site, onto table b_SaleDeliverySrvCfg
 * through the data layer's entity base class. The static constructor of Scheme declares the table
 * and its columns. The entity's properties read and write those fields by name and fall back to
 * defaults when a value is absent. On save, VerifyEntry stamps the times and recomputes
 * ServiceNameHash from the stored name. GetByServiceNameAndSite filters on that hash rather than
 * on the long name text, and the collection class is the list type its GetList returns.
 */
using System;
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	#region Class - BXSaleDeliveryServiceConfigEntity

	internal class BXSaleDeliveryServiceConfigEntity : BXEntity<BXSaleDeliveryServiceConfigEntity, BXSaleDeliveryServiceConfigEntityCollection, BXSaleDeliveryServiceConfigEntity.Scheme>
	{
		#region $ Constructor $ //

		public BXSaleDeliveryServiceConfigEntity()
			: base()
		{
		}

		/// <summary>
		/// Throws ArgumentException for a null or empty serviceName; siteId is stored as given,
		/// null included.
		/// </summary>
		public BXSaleDeliveryServiceConfigEntity(string serviceName, string siteId)
		{
			if (string.IsNullOrEmpty(serviceName))
				throw new ArgumentException("Is not defined", "serviceName");

			ServiceName = serviceName;
			SiteId = siteId;
		}

		#endregion
		#region $ Overrides $ //

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.ConstantId; }
		}

		public override string EntityId
		{
			get { return "SaleDeliveryServiceConfig"; }
		}

		/// <summary>
		/// Custom fields are keyed by EntityId alone, so every record shares one key whatever id is
		/// passed to the internal variant.
		/// </summary>
		protected override string CustomFieldsKey
		{
			get { return EntityId; }
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return EntityId;
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Both stamps come from one UtcNow reading, so a new entry's CreatedUtc equals its
			// LastUpdatedUtc.
			LastUpdatedUtc = DateTime.UtcNow;

			if (IsNew) CreatedUtc = LastUpdatedUtc;

			// Reads the raw stored name, not the encoded ServiceName property, so the saved hash
			// matches what GetServiceNameHash computes for the plain name in lookups.
			SetValue("ServiceNameHash", GetServiceNameHash(GetValueOrDefault("ServiceName", string.Empty)));

			return base.VerifyEntry();
		}

		#endregion

		/// <summary>
		/// Null is hashed the same as the empty string.
		/// </summary>
		internal static int GetServiceNameHash(string serviceName)
		{
			return (serviceName ?? string.Empty).GetHashCode();
		}

		#region $ Static methods $ //

		/// <summary>
		/// Matches on the name hash and, only when siteId is non-empty, on SiteId too; with an
		/// empty siteId a config from any site can be returned.
		/// </summary>
		internal static BXSaleDeliveryServiceConfigEntity GetByServiceNameAndSite(string serviceName, string siteId)
		{
			if (string.IsNullOrEmpty(serviceName))
				throw new ArgumentException("Is not defined", "serviceName");

			var filter = new BXFilter(new BXFilterItem(Fields.ServiceNameHash, BXSqlFilterOperators.Equal, GetServiceNameHash(serviceName)));

			if (!string.IsNullOrEmpty(siteId))
				filter.Add(new BXFilterItem(Fields.SiteId, BXSqlFilterOperators.Equal, siteId));


			var configs = GetList(filter, null, null, new BXQueryParams(new BXPagingOptions(0, 1)));

			// Returns the first record of the result, or null when nothing matched.
			return configs.Count > 0 ? configs[0] : null;
		}

		#endregion

		#region $ Entity Fields $ //

		public int Id
		{
			get { return GetValueOrDefault("Id", 0); }
			set { SetValue("Id", value); }
		}

		/// <summary>
		/// Getters return the value passed through TextEncoder while setters store the raw input,
		/// so a value read back may differ from what was written.
		/// </summary>
		public string ServiceName
		{
			get { return TextEncoder.Encode(GetValueOrDefault("ServiceName", string.Empty)); }
			set { SetValue("ServiceName", value); }
		}

		public string SiteId
		{
			get { return TextEncoder.Encode(GetValueOrDefault("SiteId", string.Empty)); }
			set { SetValue("SiteId", value); }
		}

		/// <summary>
		/// Defaults to true when no value is loaded, the same default the Active column declares.
		/// </summary>
		public bool Active
		{
			get { return GetValueOrDefault("Active", true); }
			set { SetValue("Active", value); }
		}

		public string Name
		{
			get { return TextEncoder.Encode(GetValueOrDefault("Name", string.Empty)); }
			set { SetValue("Name", value); }
		}

		public string Description
		{
			get { return TextEncoder.Encode(GetValueOrDefault("Description", string.Empty)); }
			set { SetValue("Description", value); }
		}

		public decimal Extra
		{
			get { return GetValueOrDefault("Extra", 0M); }
			set { SetValue("Extra", value); }
		}

		public int Sort
		{
			// Defaults to 100, matching the Sort column default.
			get { return GetValueOrDefault("Sort", 100); }
			set { SetValue("Sort", value); }
		}

		/// <summary>
		/// The setter is private; only VerifyEntry assigns the timestamps, which are read back with
		/// DateTimeKind.Utc.
		/// </summary>
		public DateTime CreatedUtc
		{
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			private set { SetValue("CreatedUtc", value); }
		}

		public DateTime LastUpdatedUtc
		{
			get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			private set { SetValue("LastUpdatedUtc", value); }
		}

		/// <summary>
		/// Returned as stored, without the encoding the other text properties apply.
		/// </summary>
		public string SettingsXml
		{
			get { return GetValueOrDefault("SettingsXml", string.Empty); }
			set { SetValue("SettingsXml", value); }
		}

		#endregion

		#region Class - Scheme

		/// <summary>
		/// The field names registered here are the keys the entity properties pass to
		/// GetValueOrDefault and SetValue; the getters below expose them for filters such as the
		/// ServiceNameHash lookup.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_SaleDeliverySrvCfg", "SaleDlvrSrvCfg");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("ServiceName", new BXTableField("ServiceName", SqlDbType.NVarChar, 1024, false, string.Empty));
				// Lets lookups compare an int instead of the name text; VerifyEntry keeps it in
				// step with ServiceName on every save.
				AddField("ServiceNameHash", new BXTableField("ServiceNameHash", SqlDbType.Int, false, 0));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false, string.Empty));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 1024, false, string.Empty));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, 4000, false, string.Empty));
				AddField("Extra", new BXTableField("Extra", SqlDbType.Decimal, false, 0M));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 100));
				AddField("SettingsXml", new BXTableField("SettingsXml", SqlDbType.Xml, true));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase ServiceName { get { return GetField("ServiceName"); } }
			public BXSchemeFieldBase ServiceNameHash { get { return GetField("ServiceNameHash"); } }
			public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase Description { get { return GetField("Description"); } }
			public BXSchemeFieldBase Extra { get { return GetField("Extra"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase SettingsXml { get { return GetField("SettingsXml"); } }
			public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
			public BXSchemeFieldBase LastUpdatedUtc { get { return GetField("LastUpdatedUtc"); } }
		}

		#endregion
	}

	/// <summary>
	/// List type that GetList returns for delivery service configs.
	/// </summary>
	internal class BXSaleDeliveryServiceConfigEntityCollection : BXEntityCollection<BXSaleDeliveryServiceConfigEntity, BXSaleDeliveryServiceConfigEntityCollection, BXSaleDeliveryServiceConfigEntity.Scheme>
	{
		public BXSaleDeliveryServiceConfigEntityCollection()
			: base()
		{
		}
	}

	#endregion
}
