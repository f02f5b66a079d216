using System.Web;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Main;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Provides a common interface and default behaviour of a synchronizer that keeps the promo vettings data consistent.
	/// </summary>
	public abstract class BXPromoVettingSynchronizer
	{
		/// <summary>
		/// Gets the ID of the bound entity type that is supported by the current synchronizer.
		/// </summary>
		public abstract string BoundEntityTypeId
		{
			// Identifies which bound entity type a synchronizer serves, e.g. "User".
			get;
		}

		/// <summary>
		/// Updates promo vetting data to reflect the creation of a promo vetting.
		/// </summary>
		/// <param name="parameters">A collection of parameters describing the nature of the creation action.</param>
		/// <returns>Value, determining whether the operation succeeded.</returns>
		public virtual bool Create(BXParamsBag<object> parameters)
		{
			// The defaults report success without doing anything, so a synchronizer only overrides
			// the operations it needs.
			return true;
		}

		/// <summary>
		/// Updates promo vetting data to reflect the deletion of a promo vetting.
		/// </summary>
		/// <param name="parameters">A collection of parameters describing the nature of the deletion action.</param>
		/// <returns>Value, determining whether the operation succeeded.</returns>
		public virtual bool Delete(BXParamsBag<object> parameters)
		{
			return true;
		}

		/// <summary>
		/// Updates promo vetting data to reflect the invalidation of a promo vetting.
		/// </summary>
		/// <param name="parameters">A collection of parameters describing the nature of the invalidation action.</param>
		/// <returns>Value, determining whether the operation succeeded.</returns>
		public virtual bool Invalidate(BXParamsBag<object> parameters)
		{
			return true;
		}
	}
}
