/*
 * Stores, per customer type, an export type and a field mapping serialized to text in table
 * b_SaleExportMapping. Mapping is deserialized on first read into a bag of BXSaleOrderFieldMapping
 * and then cached. VerifyEntry writes the bag back on save only for new entries or when the cache
 * has been built, so an unread mapping keeps its stored text. As a message receiver, the class
 * also deletes a customer type's mappings when that type's delete event fires, within the event's
 * transaction.
 */
using System.Data;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Sale
{
	/// <summary>
	/// <para>Представляет объект <b>Настройка соответствия полей для экспорта</b>.</para>
	/// </summary>
	[BXMessageReceiver]
	public class BXSaleExportMapping : BXEntity<BXSaleExportMapping, BXSaleExportMappingCollection, BXSaleExportMapping.Scheme>
	{
		public BXSaleExportMapping()
			: base()
		{
		}

		public BXSaleExportMapping(IBXTextEncoder textEncoder): base(textEncoder)
		{
		}

		#region $ Overrides $ //

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.ConstantId; }
		}

		public override string EntityId
		{
			get { return "SaleExportMapping"; }
		}

		#endregion

		#region $ Framework properties $ //

		public int CustomerTypeId
		{
			get { return GetValue<int>("CustomerTypeId"); }
			set { SetValue("CustomerTypeId", value); }
		}

		public BXSaleExportMappingExportType ExportType
		{
			get { return GetValue<BXSaleExportMappingExportType>("ExportType"); }
			set { SetValue("ExportType", value); }
		}

		/// <summary>
		/// Null until Mapping is first read; once set, it marks the mapping for serialization on
		/// save.
		/// </summary>
		private BXParamsBag<BXSaleOrderFieldMapping> _Mapping;
		public BXParamsBag<BXSaleOrderFieldMapping> Mapping
		{
			get { return _Mapping ?? PrepareMapping(); }
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// For a new entry this reads Mapping, which builds an empty bag when no text is
			// stored, so some value is always written.
			if (IsNew || _Mapping != null)
				SetValue("Mapping", BXSerializer.Serialize(Mapping.ToParamsBag((k, v) => v.ToParamsBag())));

			return base.VerifyEntry();
		}

		private BXParamsBag<BXSaleOrderFieldMapping> PrepareMapping()
		{
			var paramsBag = GetValue<string>("Mapping");

			// A null or empty string yields an empty bag; otherwise the text must deserialize to a
			// bag of bags, each converted by FromParamsBag, and any other shape makes the cast
			// throw InvalidCastException.
			_Mapping = string.IsNullOrEmpty(paramsBag)
					? new BXParamsBag<BXSaleOrderFieldMapping>()
					: ((BXParamsBag<BXParamsBag<object>>)BXSerializer.Deserialize(paramsBag))
						  .ToParamsBag((k, v) => BXSaleOrderFieldMapping.FromParamsBag(v));

			return _Mapping;
		}

		#endregion

		#region $ Event Listeners $ //

		[BXEventListener("Nordenex.Sale.SaleCustomerType.OnDelete")]
		public void OnCustomerTypeDelete(BXCommand cmd)
		{
			// The transaction may be absent; the lookup and every delete then run with a null
			// transaction and a null connection.
			var customerType = cmd.Parameters.Get<BXSaleCustomerType>("Entity");
			var transaction = cmd.Parameters.Get<BXSqlTransaction>("Transaction");

			var filter = new BXFilter(new BXFilterItem(Fields.CustomerTypeId, BXSqlFilterOperators.Equal, customerType.Id));
			var exportMappingCollection = BXSaleExportMapping.GetList(filter, null
																	  , null
																	  , new BXQueryParams { Transaction = transaction }
																	  , BXTextEncoder.EmptyTextEncoder);

			foreach (var exportMapping in exportMappingCollection)
				exportMapping.Delete(transaction != null ? transaction.Connection : null, transaction);
		}

		#endregion

		#region Class - Scheme

		public class Scheme : BXScheme<Scheme>
		{
			public Scheme()
			{
				SetTable("b_SaleExportMapping", "sale_mapping");
				AddField("CustomerTypeId"
						, new BXTableField("CustomerTypeId", SqlDbType.Int, 0, false, true, false));
				// New records default to the Physical export type.
				AddField("ExportType"
						, new BXTableField("ExportType", SqlDbType.Int, false
										   , BXSaleExportMappingExportType.Physical));
				AddField("Mapping"
						, new BXTableField("Mapping", SqlDbType.NVarChar, false));
			}

			public BXSchemeFieldBase CustomerTypeId { get { return GetField("CustomerTypeId"); } }
			public BXSchemeFieldBase ExportType { get { return GetField("ExportType"); } }
			public BXSchemeFieldBase Mapping { get { return GetField("Mapping"); } }
		}

		#endregion
	}

	/// <summary>
	/// List type that GetList returns for export mappings.
	/// </summary>
	public class BXSaleExportMappingCollection : BXEntityCollection<BXSaleExportMapping, BXSaleExportMappingCollection, BXSaleExportMapping.Scheme>
	{
		public BXSaleExportMappingCollection()
			: base()
		{
		}
	}
}
