/*
 * A stored VAT rate entity, mapped to the b_CatalogVat table through a scheme of eight fields. Its
 * typed properties read and write the base entity's value store. GetById serves rates from a list
 * in the application memory cache under a static lock. On a miss it queries the database for at
 * most one row and appends the result to that list, which expires ten minutes after it was
 * created. Successful create, update and delete hooks clear the list, so later lookups read fresh
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Caching;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Catalog
{
	public class BXCatalogVATRate : BXEntity<BXCatalogVATRate, BXCatalogVATRateCollection, BXCatalogVATRate.Scheme>
	{
		#region Cache support

        /// <summary>
        /// itemSync guards both reads and changes to the shared cached List, which is not
        /// thread-safe on its own.
        /// </summary>
        private static object itemSync = new object();
        private static readonly string itemCacheKey = "_BX_CATALOG_VAT_RATE_ITEMS_";
		public override string ModuleId { get { return BXCatalogModuleConfiguration.Id; } }
		public override string EntityId { get { return "CatalogVATRate"; } }
		protected override string CustomFieldsKey { get { return "CatalogVATRate"; } }

        protected override string GetCustomFieldsKeyInternal(string id)
        {
            return "CatalogVATRate";
        }

        protected override void CreateAfterSuccess()
        {
            ResetItemCache();
        }

        protected override void UpdateAfterSuccess()
        {
            ResetItemCache();
        }

        protected override void DeleteAfterSuccess()
        {
            ResetItemCache();
        }
		#endregion Cache support

		public BXCatalogVATRate()
		{
			// New instances stamp both timestamps with the same UTC moment; their setters are
			// private, so only the entity can set them.
			this.CreatedUtc = this.LastUpdatedUtc = DateTime.UtcNow;
		}

		public int Id
		{
			get { return this.GetValueOrDefault<Int32>("Id", 0); }
			set { this.SetValue("Id", value); }
		}

		public string Name
		{
			// The name is stored as given, with null stored as empty, and is encoded with
			// TextEncoder only when read.
			get { return TextEncoder.Encode(this.GetValueOrDefault<String>("Name", String.Empty)); }
			set { this.SetValue("Name", value ?? String.Empty); }
		}

		public Boolean Active
		{
			// Active defaults to true when no value has been set.
			get { return this.GetValueOrDefault<Boolean>("Active", true); }
			set { this.SetValue("Active", value); }
		}

		public Int32 Sort
		{
			get { return this.GetValueOrDefault<Int32>("Sort", 0); }
			set { this.SetValue("Sort", value); }
		}

		public decimal Value
		{
			get { return this.GetValueOrDefault <decimal>("Value", 0.0m); }
			set { this.SetValue("Value", value); }
		}

		public DateTime CreatedUtc
		{
			get { return this.GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			private set { this.SetValue("CreatedUtc", value); }
		}

		public DateTime LastUpdatedUtc
		{
			get { return this.GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			private set { this.SetValue("LastUpdatedUtc", value); }
		}

		public String XmlId
		{
			// XmlId is encoded on read in the same way as Name, but a null value is stored as null
			// rather than replaced.
			get { return TextEncoder.Encode(this.GetValue<String>("XmlId")); }
			set { this.SetValue("XmlId", value); }
		}


		public static BXCatalogVATRate GetById(int id)
		{
			// A non-positive id throws ArgumentException rather than returning null.
			if (id <= 0)
				throw new ArgumentException("Is not defined", "id");

			lock (itemSync)
            {
                List<BXCatalogVATRate> itemList = BXCacheManager.MemoryCache.Application.Get(itemCacheKey) as List<BXCatalogVATRate>;
                if(itemList != null && itemList.Count > 0)
                {
                    // This is a linear scan of the cached rates for a matching id.
                    for (int i = 0, n = itemList.Count; i < n; i++)
                    {
                        if (itemList[i].Id == id)
                            return itemList[i];
                    }
                }

                // On a cache miss, the database is queried by id, limited to one row with Top(1)
                // paging.
                BXCatalogVATRateCollection vatRates = GetList(
                    new BXFilter(new BXFilterItem(Fields.Id, BXSqlFilterOperators.Equal, id)),
                    null,
                    null,
                    new BXQueryParams(BXPagingOptions.Top(1))
                );

                // An id that is not found is never cached, so every lookup for it queries the
                // database again.
                if (vatRates.Count == 0)
                    return null;

                // The first miss that finds a row creates the list and inserts it with a
                // ten-minute absolute expiry, no sliding expiry and low priority. Later misses
                // append to that same list, so the expiry counts from when the list was created.
                if(itemList == null)
                {
                    itemList = new List<BXCatalogVATRate>();
                    BXCacheManager.MemoryCache.Application.Insert(itemCacheKey, itemList, null, DateTime.Now.AddMinutes(10), Cache.NoSlidingExpiration, CacheItemPriority.Low, null);
                }
                // The object stored in the cache and the one returned to the caller are the same
                // instance.
                itemList.Add(vatRates[0]);

                return vatRates[0];
            }
		}

		

        /// <summary>
        /// Сбрасывает кэш элемента
        /// </summary>
        private static void ResetItemCache()
        {
            lock (itemSync)
            {
                List<BXCatalogVATRate> itemList = BXCacheManager.MemoryCache.Application.Get(itemCacheKey) as List<BXCatalogVATRate>;
                // The list is emptied in place rather than removed, so the cache entry and its
                // original expiry stay.
                if (itemList != null && itemList.Count > 0)
                    itemList.Clear();
            }
        }

        public class Scheme : BXScheme<Scheme>
		{
			public BXSchemeFieldBase Id { get { return base.GetField("Id"); } }
			public BXSchemeFieldBase Name { get { return base.GetField("Name"); } }
			public BXSchemeFieldBase Active { get { return base.GetField("Active"); } }
			public BXSchemeFieldBase Sort { get { return base.GetField("Sort"); } }
			public BXSchemeFieldBase Value { get { return base.GetField("Value"); } }
			public BXSchemeFieldBase CreatedUtc { get { return base.GetField("CreatedUtc"); } }
			public BXSchemeFieldBase LastUpdatedUtc { get { return base.GetField("LastUpdatedUtc"); } }
			public BXSchemeFieldBase XmlId { get { return base.GetField("XmlId"); } }
			
			
			/// <summary>
			/// These field keys are the names the entity properties pass to GetValue and SetValue,
			/// each mapped to a column; for example, the key "Id" maps to the column "ID".
			/// </summary>
			static Scheme()
			{
				SetTable("b_CatalogVat", "CatalogVat");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 50, false, String.Empty));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 0));
				AddField("Value", new BXTableField("Value", SqlDbType.Decimal, false, 0.0m));

				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
			}
		}
	}

	public class BXCatalogVATRateCollection : BXEntityCollection<BXCatalogVATRate, BXCatalogVATRateCollection, BXCatalogVATRate.Scheme>
	{

	}
}
