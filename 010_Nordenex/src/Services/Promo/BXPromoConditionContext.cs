/*
 * Builds a promo context from a rule and an item, adding nothing beyond what the base constructor
 * does with them.
 */
namespace Nordenex.Services.Promo
{
	public class BXPromoConditionContext
		: BXPromoContext
	{
		public BXPromoConditionContext(BXPromoRule rule, BXPromoItem item)
			: base(rule, item)
		{
		}
	}
}
