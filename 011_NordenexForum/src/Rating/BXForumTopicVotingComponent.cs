/*
 * Rating component that computes a rated topic's value on every read: the "FORUMTOPIC" voting
 * total times the configured coefficient. It reports itself as always calculated and current,
 * declines to be put under calculation, and exposes one fixed dependency that cannot be changed.
 */
using System;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.Services.Rating;

namespace Nordenex.Forum.Rating
{
	public class BXForumTopicVotingComponent : BXRatingComponent<BXForumTopicVotingConfig>
	{
		private BXRatingVotingGroupTotalInfo info;

		public BXForumTopicVotingComponent() : base("ForumTopicVotingComponent")
		{
		}

		public BXForumTopicVotingComponent(BXRatedItem ratedItem) : this()
		{
			RatedItem = ratedItem;
		}

		internal BXRatingVotingGroupTotalInfo InternalInfo
		{
			get
			{
				// Created lazily for the current rated item and cached until HandleRatedItemChange
				// clears it.
				return info ?? (info = new BXRatingVotingGroupTotalInfo(RatedItem, "FORUMTOPIC"));
			}
		}

		BXRatingComponentDependency[] dependencies;

		public BXRatingComponentDependency[] Dependencies
		{
			get { return dependencies ?? (dependencies = new BXRatingComponentDependency[] { new BXRatingVotingDependency("FORUMTOPIC") }); }
		}

		protected override void HandleRatedItemChange()
		{
			// Dropping the cache makes the next read build totals for the new rated item.
			info = null;
		}

		protected override void SetValue(double value)
		{
		}

		public override double GetValue()
		{
			// trivial method to calculate value, precalculated values are processed in base
			if (!InternalInfo.Exists)
				return 0d;
			// A total of 12 with a coefficient of 0.5 gives 6; an item with no voting data gives
			// 0.
			return InternalInfo.TotalValue * Config.Coefficient;
		}

		public override DateTime LastCalculatedUtc
		{
			get
			{
				return DateTime.UtcNow;
			}
		}

		public override bool IsCalculated
		{
			get
			{
				return true;
			}
		}

		public override bool TryPutUnderCalculation()
		{
			return false;
		}

		public override void Calculate(bool force)
		{
		}

		public override int RefreshInterval
		{
			get
			{
				return 0;
			}
			protected set
			{
				// The interval is fixed at 0 and cannot be set.
				throw new NotSupportedException();
			}
		}

		public override BXRatingComponentDependency[] GetDependencies()
		{
			return Dependencies;
		}

		public override bool IsDependencySetupSupported
		{
			get
			{
				return false;
			}
		}

		public override void SetDependencies(BXRatingComponentDependency[] items)
		{
		}
	}
}
