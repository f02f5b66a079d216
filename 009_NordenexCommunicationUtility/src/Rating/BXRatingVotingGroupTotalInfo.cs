/*
 * Lazily loads, and can create, the single stored vote total for one rated item grouped by one
 * grouping entity type. The first read of any total property runs one query filtered on the item's
 * type name, identity and the upper-cased grouping type, limited to one row. The result is cached
 * for the life of the object, including "not found". Totals read as zero while no row exists.
 */
using System;

using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Rating;

namespace Nordenex.CommunicationUtility.Rating {
	public class BXRatingVotingGroupTotalInfo {
		private BXRatedItem ratedItem;
		private BXRatingVotingGroupTotal total;
		private bool totalLoaded;
		private string groupingEntityTypeId = String.Empty;

		public BXRatingVotingGroupTotalInfo(BXRatedItem ratedItem, string groupingEntityTypeId)
		{
			this.ratedItem = ratedItem;
			// Upper-casing means the query filter and any created record always use upper case, so
			// "post" and "POST" address the same total.
			this.groupingEntityTypeId = !String.IsNullOrEmpty(groupingEntityTypeId) ? groupingEntityTypeId.ToUpperInvariant() : String.Empty;
		}

		public BXRatedItem RatedItem {
			get { return ratedItem; }
		}

		public string GroupingEntityTypeId {
			get { return groupingEntityTypeId; }
		}



		internal BXRatingVotingGroupTotal InternalTotal {
			get {
				if (!totalLoaded) LoadTotal();
				return total;
			}
		}

		private void LoadTotal() {
			if (totalLoaded) return;
			if (IsValid) {
				BXRatingVotingGroupTotalCollection totals = BXRatingVotingGroupTotal.GetList(
					new BXFilter(
						new BXFilterItem(BXRatingVotingGroupTotal.Fields.BoundEntityTypeId, BXSqlFilterOperators.Equal, ratedItem.TypeName),
						new BXFilterItem(BXRatingVotingGroupTotal.Fields.BoundEntityId, BXSqlFilterOperators.Equal, ratedItem.Identity),
						new BXFilterItem(BXRatingVotingGroupTotal.Fields.GroupingEntityTypeId, BXSqlFilterOperators.Equal, groupingEntityTypeId)),
					null,
					null,
					new BXQueryParams(new BXPagingOptions(0, 1))
				);

				if (totals.Count > 0) total = totals[0];
			}

			// Set even when IsValid is false or no row matched, so an invalid or missing total is
			// queried at most once and Exists stays false.
			totalLoaded = true;
		}

		public bool IsValid {
			get {
				return
					ratedItem != null
					&&
					!String.IsNullOrEmpty(ratedItem.TypeName)
					&&
					!String.IsNullOrEmpty(ratedItem.Identity)
					&&
					!String.IsNullOrEmpty(groupingEntityTypeId);
			}
		}

		public bool Exists {
			get { return this.InternalTotal != null; }
		}

		internal void Create() {
			if (!IsValid) throw new InvalidOperationException("Is not valid.");
			// Exists triggers the lazy load first, so an already stored row is found and no
			// duplicate is created; the new entity is kept in total so later reads see it without
			// another query.
			if (Exists) return; //Already created

			total = new BXRatingVotingGroupTotal();
			total.RatedItem.Assign(this.RatedItem);
			total.GroupingEntityTypeId = this.GroupingEntityTypeId;

			((BXEntity)total).Create();
		}

		public double TotalValue {
			get { return this.InternalTotal != null ? this.InternalTotal.TotalValue : 0; }
		}

		public int TotalVotes {
			get { return this.InternalTotal != null ? this.InternalTotal.TotalVotes : 0; }
		}

		public int TotalPositiveVotes {
			get { return this.InternalTotal != null ? this.InternalTotal.TotalPositiveVotes : 0; }
		}

		public int TotalNegativeVotes {
			get { return this.InternalTotal != null ? this.InternalTotal.TotalNegativeVotes : 0; }
		}
	}
}
