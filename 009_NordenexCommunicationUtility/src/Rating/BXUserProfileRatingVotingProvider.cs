using System;
using System.Globalization;
using System.Web;

using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services.User;

namespace Nordenex.CommunicationUtility.Rating
{
	/// <summary>
	/// Adds the totals of the voting on the user (rated item "USER") to user profiles; the fields
	/// are read-only. One shared instance is exposed through Instance.
	/// </summary>
	public sealed class BXUserProfileRatingVotingProvider : BXUserProfileExtensionProvider
	{
		private static readonly BXUserProfileRatingVotingProvider instance = new BXUserProfileRatingVotingProvider();

		public static BXUserProfileRatingVotingProvider Instance { get { return instance; } }

		private BXUserProfileRatingVotingProvider() { }

		public override string UniqueKey { get { return "NordenexRatingVoting"; } }
		public override string ShortTitle { get { return BXCommunicationUtilityModule.GetMessage("RatingVoting.TypeDescription"); } }
		public override string LongTitle { get { return BXCommunicationUtilityModule.GetMessage("VotingComponent.DescriptionHtml"); } }

		public override BXUserProfileFieldInfo[] GetAvailableFields()
		{
			return new BXUserProfileFieldInfo[]
			{
				new BXUserProfileFieldInfo("VotingTotalValue", BXCommunicationUtilityModule.GetMessage("Rating.Property.VotingTotalValue"), true),
				new BXUserProfileFieldInfo("VotingTotalVotes", BXCommunicationUtilityModule.GetMessage("Rating.Property.VotingTotalVotes"), true)
			};
		}

		/// <summary>
		/// The totals are counted from the votes, so the administrator has nothing to edit.
		/// </summary>
		public override BXUserProfileAdminFacade CreateAdminFacade()
		{
			return new AdminFacade();
		}

		public override BXUserProfilePublicFacade CreatePublicFacade()
		{
			return new PublicFacade();
		}

		public override BXUserProfileFieldPublicEditor CreateDefaultPublicEditor(string name)
		{
			throw new InvalidOperationException("The field '" + name + "' doesn't support editing.");
		}

		public override BXUserProfileFieldPublicView ProvideDefaultPublicView(string name)
		{
			switch (name)
			{
				case "VotingTotalValue":
					return new FieldView(delegate(BXRatingVotingTotals totals) { return totals.Value.ToString("N0", CultureInfo.InvariantCulture); });
				case "VotingTotalVotes":
					return new FieldView(delegate(BXRatingVotingTotals totals) { return totals.TotalVotes.ToString(CultureInfo.InvariantCulture); });
			}
			throw new InvalidOperationException("The field '" + name + "' doesn't support viewing.");
		}

		private sealed class AdminFacade : BXUserProfileAdminFacade
		{
		}

		/// <summary>
		/// Reads the totals of the voting on the profile's user; a user not yet saved has none.
		/// </summary>
		public sealed class PublicFacade : BXUserProfilePublicFacade
		{
			private BXRatingVotingTotals totals;

			public BXRatingVotingTotals Totals
			{
				get { return totals; }
			}

			public override void Init()
			{
				totals = (User != null && !User.IsNew)
					? BXRatingVotingTotals.Create("USER", User.UserId.ToString(CultureInfo.InvariantCulture), 0)
					: null;
			}

			/// <summary>
			/// Nothing to save: the totals change only through votes.
			/// </summary>
			public override void Save(BXSqlTransaction transaction)
			{
			}
		}

		private sealed class FieldView : BXUserProfileFieldPublicView
		{
			private Func<BXRatingVotingTotals, string> format;
			private BXRatingVotingTotals totals;

			public FieldView(Func<BXRatingVotingTotals, string> format)
			{
				this.format = format;
			}

			public override void Init(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
			{
				base.Init(profile, settings);
				totals = ((PublicFacade)profile).Totals;
			}

			public override string Render(string uniqueID)
			{
				return IsEmpty ? string.Empty : HttpUtility.HtmlEncode(format(totals));
			}

			/// <summary>
			/// Empty when the user has not been voted on.
			/// </summary>
			public override bool IsEmpty
			{
				get { return totals == null || totals.TotalVotes == 0; }
			}
		}
	}
}
