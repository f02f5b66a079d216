/*
 * Read-only rating component whose value is the FORUMPOST vote total of the rated item multiplied
 * by the configured coefficient. Vote totals are loaded lazily and discarded when the rated item
 * changes. The calculation members do nothing: the component always reports itself as calculated,
 * gives the current time as its last calculation, and refuses to be queued for calculation.
 */
using System;

using Nordenex.Services.Rating;
using Nordenex.Security;
using Nordenex.CommunicationUtility.Rating;

namespace Nordenex.Forum.Rating
{
	[BXRatingComponentClass("ForumPostVotingComponent")]
	public class BXForumPostVotingComponent : BXRatingComponent<BXForumPostVotingConfig>
	{
		public BXForumPostVotingComponent()
			: base("ForumPostVotingComponent")
		{
		}

		public BXForumPostVotingComponent(BXRatedItem ratedItem)
			: this()
		{
			RatedItem = ratedItem;
		}

		BXRatingVotingGroupTotalInfo info;
		internal BXRatingVotingGroupTotalInfo InternalInfo
		{
			// Loaded on first use for the current RatedItem, with vote group FORUMPOST.
			get { return info ?? (info = new BXRatingVotingGroupTotalInfo(RatedItem, "FORUMPOST")); }
		}

		BXRatingComponentDependency[] dependencies;
		public BXRatingComponentDependency[] Dependencies
		{
			get
			{
				return dependencies ?? (
					dependencies = new BXRatingComponentDependency[] { new BXRatingVotingDependency("FORUMPOST") }
				);
			}
		}

		protected override void HandleRatedItemChange()
		{
			// Clearing the cached totals makes the next read load them for the new item.
			info = null;
		}

		#region BXRatingComponentGenericCore

		protected override void SetValue(double value)
		{
			// get only
		}

		public override double GetValue()
		{
			// Returns 0 when no vote data exists. For example, a total of 12 with a coefficient of
			// 0.5 gives 6.
			if (!InternalInfo.Exists)
				return 0;

			return InternalInfo.TotalValue * Config.Coefficient;
		}

		public override DateTime LastCalculatedUtc
		{
			get { return DateTime.UtcNow; }
		}

		public override bool IsCalculated
		{
			get { return true; }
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
			get { return 0; }
			// The interval is fixed at 0, and setting it throws.
			protected set { throw new NotSupportedException(); }
		}

		public override BXRatingComponentDependency[] GetDependencies()
		{
			return Dependencies;
		}

		public override bool IsDependencySetupSupported
		{
			get { return false; }
		}

		/// <summary>
		/// Ignored, matching IsDependencySetupSupported returning false.
		/// </summary>
		public override void SetDependencies(BXRatingComponentDependency[] items)
		{
		}

		#endregion
	}
}
