using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;

using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	/// <summary>
	/// Discount of the shop from the table b_SaleDiscount: when and for whom it is active, how
	/// much it takes off and the conditions (Filter for the cart, FilterApply for the product)
	/// compiled by the catalog's discount filter parser.
	/// </summary>
	public class BXSaleDiscount : BXEntity<BXSaleDiscount, BXSaleDiscountCollection, BXSaleDiscount.Scheme>
	{
		#region Constructors
		public BXSaleDiscount() : base() { }
		#endregion

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.ConstantId; }
		}

		public override string EntityId
		{
			get { return BXSaleModuleConfiguration.SaleDiscountId; }
		}

		#region Properties
		public int Id
		{
			get { return GetValueOrDefault<int>("Id", 0); }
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
		/// Start of the active period (UTC); DateTime.MinValue means no start.
		/// </summary>
		public DateTime ActiveFromUtc
		{
			get { return GetDateTime("ActiveFromUtc", DateTimeKind.Utc); }
		}

		public DateTime ActiveFrom
		{
			get { return ActiveFromUtc == DateTime.MinValue ? DateTime.MinValue : ActiveFromUtc.ToLocalTime(); }
			set { SetValue("ActiveFromUtc", value == DateTime.MinValue ? null : (DateTime?)value.ToUniversalTime()); }
		}

		/// <summary>
		/// Last day of the active period (UTC); DateTime.MinValue means no end.
		/// </summary>
		public DateTime ActiveToUtc
		{
			get { return GetDateTime("ActiveToUtc", DateTimeKind.Utc); }
		}

		public DateTime ActiveTo
		{
			get { return ActiveToUtc == DateTime.MinValue ? DateTime.MinValue : ActiveToUtc.ToLocalTime(); }
			set { SetValue("ActiveToUtc", value == DateTime.MinValue ? null : (DateTime?)value.ToUniversalTime()); }
		}

		public BXSaleDiscountType Type
		{
			get { return (BXSaleDiscountType)GetValueOrDefault<byte>("Type", 0); }
			set { SetValue("Type", (byte)value); }
		}

		/// <summary>
		/// Percent or sum, as Type says.
		/// </summary>
		public decimal Value
		{
			get { return GetValueOrDefault<decimal>("Value", 0M); }
			set { SetValue("Value", value); }
		}

		/// <summary>
		/// Largest sum taken off in <see cref="CurrencyId"/>; 0 means no limit.
		/// </summary>
		public decimal MaxSum
		{
			get { return GetValueOrDefault<decimal>("MaxSum", 0M); }
			set { SetValue("MaxSum", value); }
		}

		public int CurrencyId
		{
			get { return GetValueOrDefault<int>("CurrencyId", 0); }
			set { SetValue("CurrencyId", value); }
		}

		/// <summary>
		/// Largest number of units the discount covers in one cart; 0 means any number.
		/// </summary>
		public int MaxElementsCount
		{
			get { return GetValueOrDefault<int>("MaxElementsCount", 0); }
			set { SetValue("MaxElementsCount", value); }
		}

		/// <summary>
		/// The discount is given only for a coupon of its own.
		/// </summary>
		public bool UseCoupons
		{
			get { return GetValueOrDefault<bool>("UseCoupons", false); }
			set { SetValue("UseCoupons", value); }
		}

		/// <summary>
		/// Condition on the cart; an empty string means none.
		/// </summary>
		public string Filter
		{
			get { return GetValueOrDefault<string>("Filter", string.Empty) ?? string.Empty; }
			set { SetValue("Filter", value ?? string.Empty); }
		}

		/// <summary>
		/// Condition on the product the discount applies to; an empty string means any product.
		/// </summary>
		public string FilterApply
		{
			get { return GetValueOrDefault<string>("FilterApply", string.Empty) ?? string.Empty; }
			set { SetValue("FilterApply", value ?? string.Empty); }
		}

		private List<int> userRolesList;
		/// <summary>
		/// Roles the discount is given to, kept as a comma-separated list; empty means everyone.
		/// </summary>
		public List<int> UserRolesList
		{
			get
			{
				if (this.userRolesList != null)
					return this.userRolesList;

				this.userRolesList = new List<int>();
				string stored = GetValueOrDefault<string>("UserRoles", string.Empty);
				if (!string.IsNullOrEmpty(stored))
				{
					int roleId;
					foreach (string s in stored.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
						if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out roleId))
							this.userRolesList.Add(roleId);
				}
				return this.userRolesList;
			}
		}
		#endregion

		/// <summary>
		/// Discounts that have an active coupon among the given ones.
		/// </summary>
		public static List<BXSaleDiscount> GetAvailableDiscountsForCoupons(IList<string> coupons)
		{
			List<BXSaleDiscount> result = new List<BXSaleDiscount>();
			if (coupons == null || coupons.Count == 0)
				return result;

			List<int> discountIds = new List<int>();
			StringBuilder sql = new StringBuilder("SELECT DISTINCT DiscountId FROM b_SaleDiscountCoupon WHERE Active = 1 AND Coupon IN (");
			using (BXSqlCommand command = new BXSqlCommand())
			{
				for (int i = 0; i < coupons.Count; i++)
				{
					if (i > 0)
						sql.Append(", ");
					sql.Append("@coupon").Append(i.ToString(CultureInfo.InvariantCulture));
					command.AddParameter("@coupon" + i.ToString(CultureInfo.InvariantCulture), SqlDbType.NVarChar, coupons[i]);
				}
				sql.Append(")");
				command.CommandText = sql.ToString();
				using (BXSqlDataReader reader = command.ExecuteReader())
					while (reader.Read())
						discountIds.Add(reader.GetInt32(0));
			}

			if (discountIds.Count > 0)
				result.AddRange(GetList(new BXFilter(new BXFilterItem(Fields.Id, BXSqlFilterOperators.In, discountIds)), null));
			return result;
		}

		protected override BXModifyStatus VerifyEntry()
		{
			if (this.userRolesList != null)
				SetValue("UserRoles", string.Join(",", this.userRolesList.ConvertAll(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));
			return base.VerifyEntry();
		}

		#region Scheme
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_SaleDiscount", "SaleDiscount");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false, string.Empty));
				AddField("ActiveFromUtc", new BXTableField("ActiveFromUtc", SqlDbType.DateTime, true));
				AddField("ActiveToUtc", new BXTableField("ActiveToUtc", SqlDbType.DateTime, true));
				AddField("Type", new BXTableField("Type", SqlDbType.TinyInt, false, (byte)0));
				AddField("Value", new BXTableField("Value", SqlDbType.Decimal, false, 0M));
				AddField("MaxSum", new BXTableField("MaxSum", SqlDbType.Decimal, false, 0M));
				AddField("CurrencyId", new BXTableField("CurrencyId", SqlDbType.Int, false, 0));
				AddField("MaxElementsCount", new BXTableField("MaxElementsCount", SqlDbType.Int, false, 0));
				AddField("UseCoupons", new BXTableField("UseCoupons", SqlDbType.Bit, false, false));
				AddField("UserRoles", new BXTableField("UserRoles", SqlDbType.VarChar, 1024, false, string.Empty));
				AddField("Filter", new BXTableField("Filter", SqlDbType.NVarChar, false, string.Empty));
				AddField("FilterApply", new BXTableField("FilterApply", SqlDbType.NVarChar, false, string.Empty));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
		}
		#endregion
	}
}
