/*
 * A rating component whose value is the rated item's voting total scaled by the config
 * coefficient. The voting record is loaded lazily on first use and reset when the rated item
 * changes. Calculation is delegated to the voting record. The component always reports itself as
 * calculated, with no refresh interval, and ignores SetValue and SetDependencies.
 */
using System;
using System.Data.SqlClient;

using Nordenex.DataLayer;
using Nordenex.Services.Text;
using Nordenex.Services.Rating;
using Nordenex.Services;

namespace Nordenex.CommunicationUtility.Rating
{
	public class BXRatingVotingComponent : BXRatingComponent<BXRatingVotingConfig>
	{
		private bool isVotingLoaded = false;
		private BXRatingVoting voting;
		private BXRatingComponentDependency[] dependencies;

		public BXRatingVotingComponent() : base("RatingVotingComponent") { }
		public BXRatingVotingComponent(BXRatedItem ratedItem) : this() { this.RatedItem = ratedItem; }

		public static string GetComponentTypeName() { return "RatingVotingComponent"; }

		/// <summary>
		/// Runs before any use of the voting. It requires a rated item with a non-empty TypeName
		/// and Identity, gets the record from BXRatingVoting.CreateIfNeed and caches it until
		/// HandleRatedItemChange.
		/// </summary>
		private void EnsureVotingLoaded()
		{
			if (isVotingLoaded)
				return;
			if (String.IsNullOrEmpty(this.RatedItem.TypeName) || String.IsNullOrEmpty(this.RatedItem.Identity))
				throw new InvalidOperationException("Rated item is not valid.");
			this.voting = BXRatingVoting.CreateIfNeed(this.RatedItem);
			this.isVotingLoaded = true;
		}

		#region Data Access

		/// <summary>
		/// Returns the cached field without loading it, so it is null until GetValue,
		/// LastCalculatedUtc or Calculate has run.
		/// </summary>
		public BXRatingVoting Voting { get { return voting; } }

		#endregion

		#region BXRatingComponent Members Implementation

		protected override void HandleRatedItemChange()
		{
			this.isVotingLoaded = false;
			this.voting = null;
		}

		protected override void SetValue(double value)
		{
			return;
		}

		/// <summary>
		/// Example: a voting TotalValue of 12 with a coefficient of 0.5 gives 6.
		/// </summary>
		public override double GetValue()
		{
			EnsureVotingLoaded();
			return this.Voting.TotalValue * this.Config.Coefficient;
		}

		public override DateTime LastCalculatedUtc
		{
			get
			{
				EnsureVotingLoaded();
				return this.Voting.LastCalculatedUtc;
			}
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
			EnsureVotingLoaded();
			this.Voting.Calculate(force);
		}

		/// <summary>
		/// Fixed at 0; setting it throws NotSupportedException.
		/// </summary>
		public override int RefreshInterval
		{
			get
			{
				return 0;
			}
			protected set
			{
				throw new NotSupportedException();
			}
		}


		/// <summary>
		/// Built on first access from the rated item's TypeName and cached afterwards.
		/// </summary>
		public BXRatingComponentDependency[] Dependencies
		{
			get
			{
				if (dependencies == null)
					dependencies = new BXRatingComponentDependency[] { new BXRatingVotingDependency(this.RatedItem.TypeName) };
				return dependencies;
			}
		}

		public override BXRatingComponentDependency[] GetDependencies()
		{
			return Dependencies;
		}

		public override bool IsDependencySetupSupported
		{
			get { return false; }
		}

		public override void SetDependencies(BXRatingComponentDependency[] items)
		{
			return;
		}

		#endregion
	}
}
