/*
 * Typed entity collection for promo rules; adds no members of its own.
 */
using Nordenex.DataLayer;

namespace Nordenex.Services.Promo
{
	public class BXPromoRuleCollection : BXEntityCollection<BXPromoRule, BXPromoRuleCollection, BXPromoRule.Scheme>
	{
	}
}
