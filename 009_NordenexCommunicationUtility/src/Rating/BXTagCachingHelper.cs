/*
 * Builds the cache tag strings for rating votings and their votes, all prefixed "ratingVoting:",
 * so cached query results can be registered and later invalidated. Reads register
 * "ratingVoting:<id>" tags found in filters. Operations on entities produce the id tag plus "all"
 * and, on create, "new" tags. CreateSpecialTag gives the "all" or "new" tag for an entity type.
 */
using System;
using System.Collections.Generic;

using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.UI;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility.Rating {
	 static internal class BXTagCachingHelper {
		public static void PrepareForTagCachingByRatingVotingId(BXTagCachingScope scope,int ratingVotingId) {
			// Ids of zero or less add no tag: an id of 5 adds "ratingVoting:5", while 0 adds
			// nothing.
			if (scope != null && ratingVotingId > 0) scope.AddTag(String.Concat("ratingVoting:", ratingVotingId.ToString()));
		}

		public static void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter) {
			if (scope == null || filter == null) return;

			IBXFilterItem[] filterItems = filter.GetFilterItems();
			if (filterItems.Length == 0) return;

			BXFilterItem item;
			foreach (IBXFilterItem i in filterItems) {
				item = i as BXFilterItem;
				// Only plain BXFilterItem entries with a field count; a filter on
				// b_RatingVoting.Id or b_RatingVote.RatingVotingId tags the scope with that id.
				if (item == null || item.filterField == null) continue;

				if (
					(String.Equals(item.filterField.Table, "b_RatingVoting", StringComparison.Ordinal)
					&& String.Equals(item.filterField.Key, "Id", StringComparison.Ordinal))
					||
					(String.Equals(item.filterField.Table, "b_RatingVote", StringComparison.Ordinal)
					&& String.Equals(item.filterField.Key, "RatingVotingId", StringComparison.Ordinal))
				   ) {
					// A filter value that cannot be read as an integer throws FormatException and
					// is skipped, leaving the scope unchanged for that item.
					try {
						PrepareForTagCachingByRatingVotingId(scope,Convert.ToInt32(item.filterValue));
					}
					catch (FormatException) {
					}
				}
			}
		}

		static public IEnumerable<string> CreateTagsForOperationByRatingVotingId(BXEntity.BaseOperation operation, int ratingVotingId) {
			if (ratingVotingId <= 0) return null;

			string specifiedTagPrefix = String.Concat("ratingVoting", ":", ratingVotingId.ToString());
			// For id 7: Read and Delete give ["ratingVoting:7"], Create gives ["ratingVoting:new",
			// "ratingVoting:all", "ratingVoting:7"], and any other operation gives
			// ["ratingVoting:all", "ratingVoting:7"].
			if (operation == BXEntity.BaseOperation.Read || operation == BXEntity.BaseOperation.Delete) {
				return new string[] { specifiedTagPrefix };
			}
			else if (operation == BXEntity.BaseOperation.Create) {
				return new string[] { String.Concat("ratingVoting", ":", "new"), String.Concat("ratingVoting", ":", "all"), specifiedTagPrefix };
			}
			else {
				return new string[] { String.Concat("ratingVoting", ":", "all"), specifiedTagPrefix };
			}
		}

		static public IEnumerable<string> CreateTagsForOperation(BXEntity.BaseOperation operation, BXEntity entity) {
			if (entity == null) return null;

			BXRatingVoting realEvent = entity as BXRatingVoting;
			if (realEvent != null) {
				return CreateTagsForOperationByRatingVotingId(operation, realEvent.Id);
			}

			BXRatingVote realParticipant = entity as BXRatingVote;
			if (realParticipant != null && realParticipant.RatingVotingId > 0) {
				// A modifying operation on a single vote is mapped to Update on its voting, so it
				// invalidates the voting's own tag and the "all" tag, not "new".
				return CreateTagsForOperationByRatingVotingId(BXEntity.IsModifierOperation(operation) ? BXEntity.BaseOperation.Update : operation, realParticipant.RatingVotingId);
			}

			return null;
		}

		static public string CreateSpecialTag(BXCacheSpecialTagType tagType, Type entityType) {
			if (entityType == null) return String.Empty;

			if (entityType == typeof(BXRatingVoting)) {
				if (tagType == BXCacheSpecialTagType.All) return String.Concat("ratingVoting", ":", "all");
				if (tagType == BXCacheSpecialTagType.New) return String.Concat("ratingVoting", ":", "new");
			}
			else if (entityType == typeof(BXRatingVote)) {
				// For vote types both New and All map to the voting "all" tag; any other
				// combination returns an empty string.
				if (tagType == BXCacheSpecialTagType.All || tagType == BXCacheSpecialTagType.New) return String.Concat("ratingVoting", ":", "all");
			}

			return String.Empty;
		}
	}
}
