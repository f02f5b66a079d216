/*
 * Collection type for BXPromoVetting entities, adding nothing to its generic base.
 */
using Nordenex.DataLayer;

namespace Nordenex.Services.Promo
{
	public class BXPromoVettingCollection : BXEntityCollection<BXPromoVetting, BXPromoVettingCollection, BXPromoVetting.Scheme>
	{
	}
}
