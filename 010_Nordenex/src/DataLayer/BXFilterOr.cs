/*
 * Filter node that ORs its child items; the constructors pass their arguments unchanged to
 * BXFilterBase, and the override reports Or logic.
 */
using System;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Делает логическое сложение всех выражений внутри.
	/// </summary>
	[Serializable]
	public class BXFilterOr : BXFilterBase
	{
		public BXFilterOr() : base()
		{
		}

		public BXFilterOr(IBXFilterItem filterLeft, IBXFilterItem filterRight) : base(filterLeft, filterRight)
		{
		}

		/// <summary>
		/// Calls with no items or exactly two items bind to the matching non-params constructors
		/// instead.
		/// </summary>
		public BXFilterOr(params IBXFilterItem[] items) : base(items)
		{
		}
		
		public BXFilterOr(BXFilterCollection filter) : base(filter)
		{
		}

		public override BXFilterExpressionCombiningLogic GetFilterExpressionCombiningLogic()
		{
			return BXFilterExpressionCombiningLogic.Or;
		}
	}
}
