/*
 * Keeps rating counters and voting records in step for the rating voting component. Engage looks
 * up the rating's bound entity type, asks that type's info for a batch of engaging items, and
 * ensures a counter exists for each one. RunCustomAction handles the 'Synchronize' action by
 * resynchronizing a single voting.
 */
#region Using

using System;

using Nordenex.DataLayer;
using Nordenex.Services.Rating;
using Nordenex.DataTypes;

#endregion Using

namespace Nordenex.CommunicationUtility.Rating
{
    /// <summary>
    /// Represends BXRatingVotingSynchronizer class. Helps us to synchronize BXRatingCounter and BXRatingVote objects.
    /// </summary>
    public class BXRatingVotingSynchronizer : BXRatingComponentSynchronizer
    {
        #region Methods

        #region Synchronize Voting

        public override bool Engage(BXParamsBag<object> parameters)
        {
            int ratingId;
            // A missing RatingId is a hard error, not a finished pass.
            if (!parameters.TryGetValue("RatingId", out ratingId))
                throw new InvalidOperationException("Could not find ratingId!");

            // Only Id and BoundEntityTypeId are selected and at most one row is fetched, since
            // only the bound type is needed.
            BXFilter filter = new BXFilter(
                new BXFilterItem(Nordenex.Services.Rating.BXRating.Fields.Id, BXSqlFilterOperators.Equal, ratingId));
            BXRatingCollection ratings = Nordenex.Services.Rating.BXRating.GetList(
                filter,
                null,
                new BXSelect(
                    BXSelectFieldPreparationMode.Normal,
                    Nordenex.Services.Rating.BXRating.Fields.Id,
                    Nordenex.Services.Rating.BXRating.Fields.BoundEntityTypeId
                ),
                new BXQueryParams(BXPagingOptions.Top(1))
            );

            if (ratings.Count == 0)
                throw new InvalidOperationException(string.Format("Could not find Rating by Id = '{0}'!", ratingId.ToString()));

            //find engaging items
            BXRatableEntityTypeInfo ratableEntityTypeInfo = BXRatingManager.GetRatableEntityTypeInfo(ratings[0].BoundEntityTypeId);
            if (ratableEntityTypeInfo == null)
                throw new InvalidOperationException("Could not find RatableEntityTypeInfo!");

            BXRatedItem[] engagingItems = ratableEntityTypeInfo.GetEngagingItems(ratingId, 5);
            // Returning true here marks the pass as having nothing left to process; a non-empty
            // batch leads to false below.
            if (engagingItems == null || engagingItems.Length == 0)
                return true;

            for (int i = 0; i < engagingItems.Length; i++)
            {
                // Null entries in the batch are skipped; CreateIfNeed is called for every other
                // item.
                if (engagingItems[i] != null)
                    BXRatingCounter.CreateIfNeed(ratingId, engagingItems[i]);
            }

            return false;
        }

        #endregion Synchronize Voting

        #region Custom Actions

        public override bool RunCustomAction(BXRatingComponentAction customAction)
        {
            if (customAction == null)
                throw new ArgumentNullException("customAction");

            // Actions for other component types are ignored but still reported as true.
            if (!string.Equals(customAction.ComponentTypeName, typeof(BXRatingVotingComponent).FullName, StringComparison.Ordinal))
                return true;

            //try to get rating voting id
            int votingId;
            // Only the 'Synchronize' action with an Int32 RatingVotingId parameter does any work;
            // any other name or a missing parameter falls through to true, and Synchronize
            // receives a null connection and transaction.
            if (string.Equals(customAction.Name, "Synchronize", StringComparison.Ordinal)
                && customAction.TryGetParameterValueAsInt32("RatingVotingId", out votingId))
            {
                BXRatingVoting.Synchronize(votingId, null, null);
            }
            return true;
        }

        #endregion Custom Actions

        #endregion Methods
    }
}
