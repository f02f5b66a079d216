/*
 * Entity for a customer type that belongs to a site, mapped to the b_SaleCustomerType table by the
 * nested Scheme. Typed properties read and write the base entity's value store, and a join gives
 * the owning site. GetAllForSite serves each site's list from an in-memory application cache with
 * 60-second sliding expiration. A successful create, update or delete flushes that site's entry,
 * so the next call reloads from the database.
 */
using System;
using System.Data;
using System.Web;
using System.Collections.Generic;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;


namespace Nordenex.Sale
{
	public class BXSaleCustomerType : BXEntity<BXSaleCustomerType, BXSaleCustomerTypeCollection, BXSaleCustomerType.Scheme>
	{
		#region Overrides
		#region ModuleId and EntityId
		public override string ModuleId
		{
			get
			{
				return "sale";
			}
		}

		public override string EntityId
		{
			get
			{
				return "SaleCustomerType";
			}
		}
		#endregion ModuleId and EntityId
		#endregion Overrides


		#region Constructors
		public BXSaleCustomerType() : base()
		{
		}

		public BXSaleCustomerType(IBXTextEncoder textEncoder): base(textEncoder)
		{
		}
		#endregion Constructors


		#region Properties
		public int Id
		{
			get { return this.GetValue<int>("Id"); }
		}

		public string SiteId
		{
			get { return this.GetValue<string>("SiteId"); }
			set
			{
				this.SetValue("SiteId", value);
				// Drops any loaded 'Site' value, so it is not left paired with the old SiteId.
				this.Values.Remove("Site");
			}
		}

		public BXSite Site 
		{
			get { return this.GetJoinedEntity<BXSite, BXSiteCollection, BXSite.Scheme>("Site", "Site", "SiteId"); }
		}

		public string Name
		{
			// Name and XmlId come back encoded by the entity's text encoder, while their setters
			// store the raw value. Callers who need raw text decode it, as the JSON converter
			// does.
			get { return this.TextEncoder.Encode(this.GetValue<string>("Name")); }
			set { this.SetValue("Name", value); }
		}

		public string Code
		{
			get { return this.GetValue<string>("Code"); }
			set { this.SetValue("Code", value); }
		}

		public int Sort
		{
			get { return this.GetValue<int>("Sort"); }
			set { this.SetValue("Sort", value); }
		}

		public string XmlId
		{
			get { return this.TextEncoder.Encode(this.GetValue<string>("XmlId")); }
			set { this.SetValue("XmlId", value); }
		}
		#endregion Properties


		#region Cache
		private static object itemSync = new object();
		private static readonly string itemCacheKey = "_BX_SALECUSTOMERTYPE_ITEM_";

		private static string GetCacheKey(string siteId)
		{
			return itemCacheKey + siteId;
		}

		public static BXSaleCustomerTypeCollection GetAllForSite(string siteId)
		{
			// A null or empty siteId is rejected before the cache is touched.
			if (String.IsNullOrEmpty(siteId))
				throw new ArgumentException("Can not be null or empty", "siteId");

			// One lock covers the lookup, the database read on a miss and the insert, for every
			// site. Callers wait in turn, and each miss runs one query.
			lock (BXSaleCustomerType.itemSync)
			{
				string key = BXSaleCustomerType.GetCacheKey(siteId);
				object _result = BXCacheManager.MemoryCache.Application.Get(key);
				if (_result != null)
					return _result as BXSaleCustomerTypeCollection;

				BXSaleCustomerTypeCollection result = BXEntity<BXSaleCustomerType, BXSaleCustomerTypeCollection, BXSaleCustomerType.Scheme>.GetList(
					new BXFilter(new BXFilterItem(Fields.Site.ID, BXSqlFilterOperators.Equal, siteId)));

				_result = result;
				// Uses a 60-second sliding expiration with no absolute expiry, at low priority, so
				// the cache may evict the entry sooner.
				BXCacheManager.MemoryCache.Application.Insert(key, _result, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(60), System.Web.Caching.CacheItemPriority.Low, null);
				return result;
			}
		}

		private static void FlushCacheForSite(string siteId)
		{
			// Uses the same lock as GetAllForSite, so a flush cannot interleave with a reload in
			// progress.
			lock (BXSaleCustomerType.itemSync)
				BXCacheManager.MemoryCache.Application.Remove(BXSaleCustomerType.GetCacheKey(siteId));
		}

		protected override void CreateAfterSuccess()
		{
			// Flushes the entry for the entity's current SiteId once the insert has succeeded.
			BXSaleCustomerType.FlushCacheForSite(this.SiteId);
		}

		protected override void UpdateAfterSuccess()
		{
			BXSaleCustomerType.FlushCacheForSite(this.SiteId);
		}

		protected override void DeleteAfterSuccess()
		{
			BXSaleCustomerType.FlushCacheForSite(this.SiteId);
		}
		#endregion Cache


		#region Database Scheme
		public new class Scheme : BXScheme<BXSaleCustomerType.Scheme>
		{
			static Scheme()
			{
				// Runs once per Scheme type and registers the table, its columns and the Site
				// field. That field joins SiteId to the site's ID, which the Site property and the
				// site filter in GetAllForSite rely on.
				BXScheme<BXSaleCustomerType.Scheme>.SetTable("b_SaleCustomerType", "SaleCustomerType");

				BXScheme<BXSaleCustomerType.Scheme>.AddField("Id",		new BXTableField("Id", SqlDbType.Int, 0, false, true, true));
				BXScheme<BXSaleCustomerType.Scheme>.AddField("SiteId",	new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				BXScheme<BXSaleCustomerType.Scheme>.AddField("Name",	new BXTableField("Name", SqlDbType.NVarChar, 256, false));
				BXScheme<BXSaleCustomerType.Scheme>.AddField("Code",	new BXTableField("Code", SqlDbType.VarChar, 30, false, String.Empty));
				BXScheme<BXSaleCustomerType.Scheme>.AddField("Sort",	new BXTableField("Sort", SqlDbType.Int, 0, false, 100));
				BXScheme<BXSaleCustomerType.Scheme>.AddField("XmlId",	new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

				// Joined entities' schemes

				BXScheme<BXSaleCustomerType.Scheme>.AddField("Site", new BXSchemeField(
							"Site", typeof(BXSite),
							new BXSchemeField.BXAssignField(
								BXSaleCustomerType.Scheme.SelectField("SiteId"),
								BXSite.Fields.ID.Name, "S", false
								)
						)
					);

			}

			public BXSchemeFieldBase Id
			{
				get { return GetField("Id"); }
			}

			public BXSite.Scheme Site
			{
				get { return ((BXSchemeField)GetField("Site")).Scheme as BXSite.Scheme; }
			}

			public BXSchemeFieldBase Name
			{
				get { return GetField("Name"); }
			}

			public BXSchemeFieldBase Code
			{
				get { return GetField("Code"); }
			}

			public BXSchemeFieldBase Sort
			{
				get { return GetField("Sort"); }
			}

			public BXSchemeFieldBase XmlId
			{
				get { return GetField("XmlId"); }
			}
		}
		#endregion Database Scheme
	}
}
