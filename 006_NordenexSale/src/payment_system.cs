/*
 * Maps payment systems to table b_SalePaymentSystem, with typed properties over the entity's value
 * dictionary and the column definitions and defaults in the nested Scheme. Text getters return
 * values passed through the entity's TextEncoder, while setters store the raw text. Saving goes
 * through VerifyEntry, which stamps the creation and update times in UTC. Deleting first refuses
 * any payment system that an order still references. It then removes the system's configuration
 * rows and the record itself on the caller's connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using System.Data;

using Nordenex;
using Nordenex.Catalog;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Services;

namespace Nordenex.Sale
{
	/// <summary>
	/// Represents payment system.
	/// </summary>
	public class BXSalePaymentSystem : BXEntity<BXSalePaymentSystem, BXSalePaymentSystemCollection, BXSalePaymentSystem.Scheme>
	{
		public override string ModuleId
		{
			get { return "sale"; }
		}

		public override string EntityId
		{
			get { return "SalePaymentSystem"; }
		}

		protected override string CustomFieldsKey
		{
			get
			{
				return EntityId;
			}
		}

		/// <summary>
		/// All payment systems share one custom-fields key, the entity id, whatever id is passed
		/// in.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return EntityId;
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Both stamps come from one UtcNow read, so a new record gets CreatedUtc equal to
			// LastUpdatedUtc, and later saves change only LastUpdatedUtc.
			this.LastUpdatedUtc = System.DateTime.UtcNow;
			if (this.IsNew == true)
				this.CreatedUtc = this.LastUpdatedUtc;

			return base.VerifyEntry();
		}

		public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXFilter filter = new BXFilter(
				new BXFilterItem(BXSaleOrder.Fields.PaymentSystemId, BXSqlFilterOperators.Equal, this.Id)
			);
			// Selects only the order ids, because only the count decides whether deletion may go
			// ahead.
			BXSaleOrderCollection orders = BXSaleOrder.GetList(filter, null, new BXSelect(BXSelectFieldPreparationMode.None, BXSaleOrder.Fields.Id));

			// The message is formatted with the raw Name value, not with the encoded Name
			// property.
			if (orders.Count > 0)
				throw new InvalidOperationException(String.Format(BXSaleModule.GetMessage("Exception.BXSalePaymentSystemDeletionButOrdersExists"), this.GetValue<string>("Name")));

			// The configuration rows are deleted first, using the same connection and transaction
			// that the base delete then uses.
			BXSalePaymentSystemConfig.DeleteByPaymentSystemId(this.Id, con, tran);

			base.Delete(con, tran);
		}

		/// <summary>
		/// Уникальный идентификатор записи в базе данных.
		/// </summary>
		public int Id
		{
			// Returns 0 when no Id value is present.
			get { return this.GetValueOrDefault<int>("Id", 0); }
			set { this.SetValue("Id", value); }
		}

		/// <summary>
		/// Идентификатор сайта, к которому привязана система платежей, или пустая строка.
		/// </summary>
		public string SiteId
		{
			// The getter returns the encoded site id, or an empty string when none is set; the
			// setter stores the value without encoding it.
			get { return this.TextEncoder.Encode(this.GetValueOrDefault<string>("SiteId", String.Empty)); }
			set { this.SetValue("SiteId", value); }
		}

		/// <summary>
		/// Флаг активности.
		/// </summary>
		public bool Active
		{
			// Defaults to active when no value is present.
			get { return this.GetValueOrDefault<bool>("Active", true); }
			set { this.SetValue("Active", value); }
		}

		/// <summary>
		/// Имя.
		/// </summary>
		public string Name
		{
			get { return this.TextEncoder.Encode(this.GetValueOrDefault<string>("Name", String.Empty)); }
			set { this.SetValue("Name", value); }
		}

		/// <summary>
		/// Описание.
		/// </summary>
		public string Description
		{
			get { return this.TextEncoder.Encode(this.GetValueOrDefault<string>("Description", String.Empty)); }
			set { this.SetValue("Description", value); }
		}

		/// <summary>
		/// Индекс сортировки.
		/// </summary>
		public int Sort
		{
			// Falls back to 100 when no sort value is set.
			get { return this.GetValueOrDefault<int>("Sort", 100); }
			set { this.SetValue("Sort", value); }
		}

		/// <summary>
		/// Дата создания записи в формате UTC.
		/// </summary>
		public DateTime CreatedUtc
		{
			get { return this.GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			private set { this.SetValue("CreatedUtc", value); }
		}

		/// <summary>
		/// Дата последнего обновления записи в фортам UTC.
		/// </summary>
		public DateTime LastUpdatedUtc
		{
			get { return this.GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			private set { this.SetValue("LastUpdatedUtc", value); }
		}

		/// <summary>
		/// Внешний идентификатор записи.
		/// </summary>
		public string XmlId
		{
			// Unlike the other text getters, XmlId has no fallback, so an unset value goes to the
			// encoder exactly as stored.
			get { return this.TextEncoder.Encode(this.GetValue<string>("XmlId")); }
			set { this.SetValue("XmlId", value); }
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Registers table b_SalePaymentSystem under the alias SalePaySys, and the property
				// keys above must match the names given to AddField.
				SetTable("b_SalePaymentSystem", "SalePaySys");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false, String.Empty));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 1024, false, String.Empty));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, 4000, false, String.Empty));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 100));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
			}

			public BXSchemeFieldBase Id { get { return this.GetField("Id"); } }
			public BXSchemeFieldBase SiteId { get { return this.GetField("SiteId"); } }
			public BXSchemeFieldBase Active { get { return this.GetField("Active"); } }
			public BXSchemeFieldBase Name { get { return this.GetField("Name"); } }
			public BXSchemeFieldBase Description { get { return this.GetField("Description"); } }
			public BXSchemeFieldBase Sort { get { return this.GetField("Sort"); } }
			public BXSchemeFieldBase CreatedUtc { get { return this.GetField("CreatedUtc"); } }
			public BXSchemeFieldBase LastUpdatedUtc { get { return this.GetField("LastUpdatedUtc"); } }
			public BXSchemeFieldBase XmlId { get { return this.GetField("XmlId"); } }
		}
	}

	/// <summary>
	/// Represents payment system collection.
	/// </summary>
	public class BXSalePaymentSystemCollection : BXEntityCollection<BXSalePaymentSystem, BXSalePaymentSystemCollection, BXSalePaymentSystem.Scheme>
	{
	}
}
