/*
 * Exposes a blogging activity record for one user and one rating as a rating component.
 * EnsureActivityLoaded loads or creates the record lazily. Every value, calculation, config and
 * persistence member calls it first and then delegates to the record. The user id comes from the
 * rated item, so the item must be set before the first of these calls; otherwise a record is
 * created for user 0.
 */
namespace Nordenex.Blog.Rating
{
	using System;
	using Nordenex;
	using Nordenex.DataLayer;
	using Nordenex.Services.Rating;

	public class BXBloggingActivityComponent : BXRatingComponent<BXBloggingActivityConfig>
	{
		private int activityId;
		private bool isActivityLoaded;

		private BXBloggingActivity activity;
		private int ratingId;
		private int userId;

		public BXBloggingActivityComponent() : base("BloggingActivityComponent") { }

		public BXBloggingActivityComponent(int ratingId, BXRatedItem ratedItem) : this()
		{
			this.ratingId = ratingId;
			this.RatedItem = ratedItem;
		}

		public int ActivityId
		{
			get
			{
				return this.activityId;
			}
			private set
			{
				// Negative ids are clamped to 0. A changed id drops the cached record, so the next
				// access loads it again.
				int val = value > 0 ? value : 0;

				if (this.activityId == val)
				{
					return;
				}

				this.activityId = val;
				this.isActivityLoaded = false;
				this.activity = null;
			}
		}

		private void EnsureActivityLoaded()
		{
			if (this.isActivityLoaded)
			{
				return;
			}

			// When a stored record is found, its rating and user ids replace the local ones.
			// Otherwise, including when activityId is 0, a record is created from the current
			// ratingId and userId, and its id is kept.
			if (this.activityId > 0 && (this.activity = BXBloggingActivity.GetById(this.activityId)) != null)
			{
				this.ratingId = this.activity.RatingId;
				this.userId = this.activity.UserId;
			}
			else
			{
				this.activity = BXBloggingActivity.Create(this.ratingId, this.userId);
				this.activityId = this.activity.Id;
			}

			this.isActivityLoaded = true;
		}

		internal BXBloggingActivity Activity
		{
			get
			{
				return this.activity;
			}
		}

		public int RatingId
		{
			get
			{
				return this.ratingId;
			}
		}

		public int UserId
		{
			get
			{
				return this.userId;
			}
		}

		protected override void HandleRatedItemChange()
		{
			if (this.RatedItem != null)
			{
                // The type name must be exactly "USER" in upper case, and the identity must parse
                // as an int. For example, "42" sets userId to 42, while a null item resets it to
                // 0.
                if (!string.Equals(this.RatedItem.TypeName, "USER", StringComparison.Ordinal))
				{
					throw new InvalidOperationException("RatedItem TypeName must be \"User\".");
				}

				int userId;

				if (!this.RatedItem.TryGetIdentityAsInt32(out userId))
				{
					throw new InvalidOperationException(
						string.Format("Could not parse user ID from RatedItem Identity '{0}.'", this.RatedItem.Identity));
				}

				this.userId = userId;
				return;
			}

			this.userId = 0;
		}

		protected override void SetValue(double value)
		{
			// NOOP
		}

		public override double GetValue()
		{
			this.EnsureActivityLoaded();
			return this.Activity.GetValue();
		}

		public override DateTime LastCalculatedUtc
		{
			get
			{
				this.EnsureActivityLoaded();
				return this.Activity.LastCalculatedUtc;
			}
		}

		public override bool IsCalculated
		{
			get
			{
				this.EnsureActivityLoaded();
				return this.Activity.IsCalculated;
			}
		}

		public override bool TryPutUnderCalculation()
		{
			this.EnsureActivityLoaded();
			// Only clears the calculated flag on the record; this always reports success.
			this.Activity.IsCalculated = false;
			return true;
		}

		public override void Calculate(bool force)
		{
			this.EnsureActivityLoaded();
			this.Activity.Calculate(force);
		}

		public override int RefreshInterval
		{
			get
			{
				// Fixed at 1440 and cannot be changed: the setter throws NotSupportedException.
				return 24 * 60;
			}
			protected set
			{
				throw new NotSupportedException();
			}
		}

		public override BXRatingComponentDependency[] GetDependencies()
		{
			return new BXRatingComponentDependency[0];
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
			// NOOP
		}

		protected override void InitializeConfig()
		{
			this.EnsureActivityLoaded();
			// Config is read from the record here and written back in HandleConfigChange, so the
			// record holds the stored settings.
			this.Config.Assign(this.Activity.GetConfig());
		}

		protected override void HandleConfigChange()
		{
			this.EnsureActivityLoaded();
			this.Activity.SetConfig(this.Config);
		}

		public override bool NeedToPersistState
		{
			get
			{
				this.EnsureActivityLoaded();
				// State needs persisting only once the record is no longer new.
				return !this.Activity.IsNew;
			}
		}
	}
}
