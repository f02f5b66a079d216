using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.Catalog
{
	/// <summary>
	/// A catalog discount: a percent of the price or a fixed sum, for a site, a period, some user
	/// roles and price types, on the products its Filter rule (BXDiscountFilterParser) accepts.
	/// The roles and price types are kept as comma-separated ids; none listed means all.
	/// </summary>
	public class BXCatalogDiscount : BXEntity<BXCatalogDiscount, BXCatalogDiscountCollection, BXCatalogDiscount.Scheme>
	{
		private List<int> userRolesList;
		private List<int> priceTypesList;

		public override string ModuleId
		{
			get { return BXCatalogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "CatalogDiscount"; }
		}

		protected override string CustomFieldsKey
		{
			get { return "CatalogDiscount"; }
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return "CatalogDiscount";
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// The lists are written back only when they were read or changed.
			if (userRolesList != null)
				SetValue("UserRoles", JoinIds(userRolesList));
			if (priceTypesList != null)
				SetValue("PriceTypes", JoinIds(priceTypesList));
			return base.VerifyEntry();
		}

		/// <summary>
		/// Shown with the discounted price, e.g. in the sale cart.
		/// </summary>
		public string Name
		{
			get { return GetValueOrDefault<string>("Name", string.Empty); }
			set { SetValue("Name", value ?? string.Empty); }
		}

		public bool Active
		{
			get { return GetValueOrDefault<bool>("Active", true); }
			set { SetValue("Active", value); }
		}

		public string SiteId
		{
			get { return GetValueOrDefault<string>("SiteId", string.Empty); }
			set { SetValue("SiteId", value ?? string.Empty); }
		}

		/// <summary>
		/// MinValue when the discount has no start.
		/// </summary>
		public DateTime ActiveFromUtc
		{
			get { return GetDateTime("ActiveFromUtc", DateTimeKind.Utc); }
			set { SetValue("ActiveFromUtc", value != DateTime.MinValue ? (object)value.ToUniversalTime() : null); }
		}

		public DateTime ActiveFrom
		{
			get
			{
				DateTime utc = ActiveFromUtc;
				return utc != DateTime.MinValue ? utc.ToLocalTime() : DateTime.MinValue;
			}
		}

		/// <summary>
		/// MinValue when the discount has no end; the discount then holds through the whole day
		/// of ActiveTo.
		/// </summary>
		public DateTime ActiveToUtc
		{
			get { return GetDateTime("ActiveToUtc", DateTimeKind.Utc); }
			set { SetValue("ActiveToUtc", value != DateTime.MinValue ? (object)value.ToUniversalTime() : null); }
		}

		public DateTime ActiveTo
		{
			get
			{
				DateTime utc = ActiveToUtc;
				return utc != DateTime.MinValue ? utc.ToLocalTime() : DateTime.MinValue;
			}
		}

		/// <summary>
		/// True: Value is a percent of the price; false: a sum in CurrencyId.
		/// </summary>
		public bool IsPercent
		{
			get { return GetValueOrDefault<bool>("IsPercent", true); }
			set { SetValue("IsPercent", value); }
		}

		public decimal Value
		{
			get { return GetValueOrDefault<decimal>("Value", 0m); }
			set { SetValue("Value", value); }
		}

		/// <summary>
		/// Upper bound of the discount in CurrencyId; 0 means none.
		/// </summary>
		public decimal MaxSum
		{
			get { return GetValueOrDefault<decimal>("MaxSum", 0m); }
			set { SetValue("MaxSum", value); }
		}

		public int CurrencyId
		{
			get { return GetValueOrDefault<int>("CurrencyId", 0); }
			set { SetValue("CurrencyId", value); }
		}

		/// <summary>
		/// The rule XML the products must meet; empty means every product.
		/// </summary>
		public string Filter
		{
			get { return GetValueOrDefault<string>("Filter", string.Empty) ?? string.Empty; }
			set { SetValue("Filter", value ?? string.Empty); }
		}

		public List<int> UserRolesList
		{
			get { return userRolesList ?? (userRolesList = SplitIds(GetValueOrDefault<string>("UserRoles", string.Empty))); }
		}

		public List<int> PriceTypesList
		{
			get { return priceTypesList ?? (priceTypesList = SplitIds(GetValueOrDefault<string>("PriceTypes", string.Empty))); }
		}

		/// <summary>
		/// "3,5" gives 3 and 5; parts that are no numbers are skipped.
		/// </summary>
		private static List<int> SplitIds(string ids)
		{
			List<int> result = new List<int>();
			if (string.IsNullOrEmpty(ids))
				return result;
			foreach (string part in ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int id;
				if (int.TryParse(part.Trim(), out id))
					result.Add(id);
			}
			return result;
		}

		private static string JoinIds(List<int> ids)
		{
			return string.Join(",", ids.ConvertAll(delegate(int id) { return id.ToString(); }).ToArray());
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_CatalogDiscount", "CtlgD");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false, string.Empty));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false, string.Empty));
				AddField("ActiveFromUtc", new BXTableField("ActiveFromUtc", SqlDbType.DateTime, true));
				AddField("ActiveToUtc", new BXTableField("ActiveToUtc", SqlDbType.DateTime, true));
				AddField("IsPercent", new BXTableField("IsPercent", SqlDbType.Bit, false, true));
				AddField("Value", new BXTableField("Value", SqlDbType.Decimal, false, 0m));
				AddField("MaxSum", new BXTableField("MaxSum", SqlDbType.Decimal, false, 0m));
				AddField("CurrencyId", new BXTableField("CurrencyId", SqlDbType.Int, false, 0));
				AddField("Filter", new BXTableField("Filter", SqlDbType.NText, false, string.Empty));
				AddField("UserRoles", new BXTableField("UserRoles", SqlDbType.VarChar, 1000, false, string.Empty));
				AddField("PriceTypes", new BXTableField("PriceTypes", SqlDbType.VarChar, 1000, false, string.Empty));
			}

			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
		}
	}
}
