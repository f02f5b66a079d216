/*
 * Wraps the two rating totals stored as custom fields (names from BXRatingVoting) for use in
 * queries and entity reads. It can add them to a select list or an ORDER BY, and it reads their
 * values with zero defaults. The select and sort helpers look the field up in the supplied
 * custom-field scheme and do nothing when the scheme is null or lacks the field.
 */
using System;

using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.CommunicationUtility.Rating {
	public static class BXRatingDataLayerHelper {
		/// <summary>
		/// Returns whether the sort was added, so a caller can fall back to another ordering when
		/// the field is absent; orderBy and fieldName are validated before the scheme is consulted,
		/// so bad arguments throw even with a null scheme.
		/// </summary>
		static private bool AddSorting(BXSchemeBase customFieldScheme, BXOrderBy orderBy, string fieldName, BXOrderByDirection direction) {
			if (orderBy == null) throw new ArgumentNullException("orderBy");
			if (String.IsNullOrEmpty(fieldName)) throw new ArgumentException("Is not defined", "fieldName");

			BXSchemeFieldBase scheme = customFieldScheme != null ? customFieldScheme.GetFieldByName(fieldName) : null;
			if (scheme != null) orderBy.Add(scheme, direction);

			return scheme != null;
		}

		/// <summary>
		/// Returns the same select instance it was given, whether or not a field was added, so
		/// calls can be chained.
		/// </summary>
		static private BXSelect AddToSelection(BXSelect select, BXSchemeBase customFieldScheme, string fieldName) {
			if (select == null) throw new ArgumentNullException("select");
			if (String.IsNullOrEmpty(fieldName)) throw new ArgumentException("Is not defined", "fieldName");

			BXSchemeFieldBase scheme = customFieldScheme != null ? customFieldScheme.GetFieldByName(fieldName) : null;
			if (scheme != null) select.Add(scheme);

			return select;
		}

		static public BXSelect AddTotalValueToSelection(BXSelect select, BXSchemeBase customFieldScheme) {
			return AddToSelection(select, customFieldScheme, BXRatingVoting.TotalValueCustomFieldName);
		}

		static public BXSelect AddTotalVotesToSelection(BXSelect select, BXSchemeBase customFieldScheme) {
			return AddToSelection(select, customFieldScheme, BXRatingVoting.TotalVotesCustomFieldName);
		}



		static public bool AddSortingByVotingTotalValue(BXSchemeBase customFieldScheme, BXOrderBy orderBy, BXOrderByDirection direction) {
			return AddSorting(customFieldScheme, orderBy, BXRatingVoting.TotalValueCustomFieldName, direction);
		}

		static public bool AddSortingByVotingTotalVotes(BXSchemeBase customFieldScheme, BXOrderBy orderBy, BXOrderByDirection direction) {
			return AddSorting(customFieldScheme, orderBy, BXRatingVoting.TotalVotesCustomFieldName, direction);
		}

		static public double GetVotingTotalValue(BXEntity entity) {
			if (entity == null) throw new ArgumentNullException("entity");
			// An entity with no stored total reads as 0.0 here (and 0 votes below) rather than
			// failing.
			return entity.CustomPublicValues.GetDouble(BXRatingVoting.TotalValueCustomFieldName, 0.0);
		}

		static public int GetVotingTotalVotes(BXEntity entity) {
			if (entity == null) throw new ArgumentNullException("entity");
			return entity.CustomPublicValues.GetInt32(BXRatingVoting.TotalVotesCustomFieldName, 0);
		}

	}
}
