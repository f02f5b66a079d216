using System;
using System.Web;
using System.Data;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Provides methods that are used for synchronization of the promo vetting tables.
	/// </summary>
	public class BXUserPromoVettingSynchronizer : BXPromoVettingSynchronizer
	{
		/// <summary>
		/// Gets the ID of the bound entity type that is supported by the current synchronizer.
		/// </summary>
		public override string BoundEntityTypeId
		{
			get
			{
				return "User";
			}
		}

		/// <summary>
		/// Updates promo vetting data to reflect the creation of a promo vetting.
		/// </summary>
		/// <param name="parameters">A collection of parameters describing the nature of the creation action.</param>
		/// <returns>Value, determining whether the operation succeeded.</returns>
		public override bool Create(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int promoRuleId;
			// PromoRuleId is required and must read as an int; otherwise the call fails before
			// touching the database.
			if (!parameters.TryGetInt("PromoRuleId", out promoRuleId))
				throw new ArgumentException("Could not find 'PromoRuleId' in 'parameters'");

			using (BXSqlCommand cmd = new BXSqlCommand("UserPromoVettingSync_Create", CommandType.StoredProcedure))
			{
				// The int id is bound as NVarChar, so the database receives it as text.
				cmd.AddParameter("@PromoRuleId", SqlDbType.NVarChar, promoRuleId);
				// The current UTC time is passed in so the stored procedure stamps the change in
				// UTC.
				cmd.AddParameter("@UtcNow", SqlDbType.DateTime, DateTime.UtcNow);
				cmd.ExecuteNonQuery();
			}

			// Always true on return; any database failure surfaces as an exception instead.
			return true;
		}

		/// <summary>
		/// Updates promo vetting data to reflect the deletion of a promo vetting.
		/// </summary>
		/// <param name="parameters">A collection of parameters describing the nature of the deletion action.</param>
		/// <returns>Value, determining whether the operation succeeded.</returns>
		public override bool Delete(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int promoRuleId;
			if (!parameters.TryGetInt("PromoRuleId", out promoRuleId))
				throw new ArgumentException("Could not find 'PromoRuleId' in 'parameters'");

			using (BXSqlCommand cmd = new BXSqlCommand("UserPromoVettingSync_Delete", CommandType.StoredProcedure))
			{
				// Deletion takes no timestamp, unlike create and invalidate.
				cmd.AddParameter("@PromoRuleId", SqlDbType.NVarChar, promoRuleId);
				cmd.ExecuteNonQuery();
			}

			return true;
		}

		/// <summary>
		/// Updates promo vetting data to reflect the invalidation of a promo vetting.
		/// </summary>
		/// <param name="parameters">A collection of parameters describing the nature of the invalidation action.</param>
		/// <returns>Value, determining whether the operation succeeded.</returns>
		public override bool Invalidate(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int promoRuleId;
			if (!parameters.TryGetInt("PromoRuleId", out promoRuleId))
				throw new ArgumentException("Could not find 'PromoRuleId' in 'parameters'");

			using (BXSqlCommand cmd = new BXSqlCommand("UserPromoVettingSync_Invalidate", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@PromoRuleId", SqlDbType.NVarChar, promoRuleId);
				cmd.AddParameter("@UtcNow", SqlDbType.DateTime, DateTime.UtcNow);
				cmd.ExecuteNonQuery();
			}

			return true;
		}
	}
}
