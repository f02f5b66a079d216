/*
 * Keeps a shared BXRatingComponentEngagingInfo in step with rating and rating-vote events. A
 * created, updated or deleted rating resets it, except when a newly created rating is inactive.
 * While it reports being engaged, creating or deleting a vote engages or disengages ratings for
 * the voted item.
 */
namespace Nordenex.CommunicationUtility.Rating
{
	using System;
	using Nordenex.Modules;
	using Nordenex.Services.Rating;

	[BXMessageReceiver]
	public static class BXRatingVotingComponentSyncManager
	{
		#region Ratings

		[BXEventListenerAttribute("Nordenex.Main.Rating.OnAfterCreate")]
		[BXEventListenerAttribute("Nordenex.Main.Rating.OnAfterUpdate")]
		[BXEventListenerAttribute("Nordenex.Main.Rating.OnAfterDelete")]
		public static void HandleRatingChange(BXCommand command)
		{
			BXRating rating;
			// Events without a command or without a BXRating under "Entity" are ignored.
			if (command == null ||
				!command.Parameters.TryGetValue<BXRating>("Entity", out rating) ||
				rating == null)
			{
				return;
			}

			if (!rating.Active && string.Equals(command.Action, "Nordenex.Main.Rating.OnAfterCreate", StringComparison.Ordinal))
				return;

			info.Reset();
		}
		#endregion

		#region Voting

		/// <summary>
		/// Shared by both handlers: rating changes call Reset, and IsEngaged gates the vote
		/// handler.
		/// </summary>
		private static readonly BXRatingComponentEngagingInfo info = new BXRatingComponentEngagingInfo(new BXRatingVotingConfigInfo());

		[BXEventListenerAttribute("Nordenex.CommunicationUtility.RatingVoting.OnAfterDelete")]
		[BXEventListenerAttribute("Nordenex.CommunicationUtility.RatingVoting.OnAfterCreate")]
		public static void HandleRatingVotingChange(BXCommand command)
		{
			// Vote events do nothing until info reports being engaged.
			if (!info.IsEngaged)
				return;
			BXRatingVoting vote;
			if (command == null ||
				!command.Parameters.TryGetValue<BXRatingVoting>("Entity", out vote) ||
				vote == null)
			{
				return;
			}

			// The action string chooses engage or disengage; any other action does nothing.
			if (string.Equals(command.Action, "Nordenex.CommunicationUtility.RatingVoting.OnAfterCreate", StringComparison.Ordinal))
			{
				BXRating.EngageRatings(new BXRatingVotingConfigInfo(), vote.RatedItem);
			}
			else if (string.Equals(command.Action, "Nordenex.CommunicationUtility.RatingVoting.OnAfterDelete", StringComparison.Ordinal))
			{
				BXRating.DisengageRatings(new BXRatingVotingConfigInfo(), vote.RatedItem);
			}
		}

		#endregion
	}
}
