/*
 * Rating component whose value comes from a forum activity record for one user. The rated item
 * supplies the user id, and the activity is loaded or created lazily. Every value, calculation and
 * config member first ensures the activity is loaded and then delegates to it, so the component
 * itself keeps only ids, the cached activity and a loaded flag. Dependencies and direct value
 * setting are not supported.
 */
using System;
using System.Linq;
using Nordenex.Services.Rating;

namespace Nordenex.Forum.Rating
{
    public class BXForumActivityComponent : BXRatingComponent<BXForumActivityConfig>
    {
        private int activityId;
        private bool isActivityLoaded;
        private BXForumActivity activity;
        private int ratingId;
        private int userId;

        public BXForumActivityComponent()
            : base("ForumActivityComponent")
        {
        }

        public BXForumActivityComponent(int ratingId, BXRatedItem ratedItem)
            : this()
        {
            this.ratingId = ratingId;
            this.RatedItem = ratedItem;
        }

        public int ActivityId
        {
            get
            {
                return activityId;
            }
            private set
            {
                // Negative ids are clamped to 0, so -5 and 0 both mean no stored activity; a real
                // change drops the cached activity so the next access reloads it.
                int newValue = value > 0 ? value : 0;

                if (activityId == newValue)
                    return;

                activityId = newValue;
                this.isActivityLoaded = false;
                this.activity = null;
            }
        }

        /// <summary>
        /// Resolves the activity once. If the id is positive and the record exists, its rating and
        /// user ids overwrite this component's. Otherwise, for example with id 0 or a missing
        /// record, a new activity is created from the current ratingId and userId, and its id is
        /// kept.
        /// </summary>
        private void EnsureActivityLoaded()
        {
            if (this.isActivityLoaded)
                return;

            if (activityId > 0 && (this.activity = BXForumActivity.GetById(activityId)) != null)
            {
                this.ratingId = this.activity.RatingId;
                this.userId = this.activity.UserId;
            }
            else
            {
                this.activity = BXForumActivity.Create(ratingId, userId);
                this.activityId = this.activity.Id;
            }

            this.isActivityLoaded = true;
        }

        /// <summary>
        /// Returns the cached field without loading, so it is null until a member that calls
        /// EnsureActivityLoaded has run.
        /// </summary>
        internal BXForumActivity Activity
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
                // The comparison is ordinal, so only the exact upper-case type name is accepted.
                if (!string.Equals(this.RatedItem.TypeName, "USER", StringComparison.Ordinal))
                    throw new InvalidOperationException("RatedItem TypeName must be \"User\".");
                
                int userId;

                // The identity must parse as an int; a non-numeric identity throws instead of
                // keeping the previous user id.
                if (!this.RatedItem.TryGetIdentityAsInt32(out userId))
                    throw new InvalidOperationException(string.Format("Could not parse user ID from RatedItem Identity '{0}.'", this.RatedItem.Identity));

                this.userId = userId;
            }
            else
            {
                this.userId = 0;
            }
        }

        /// <summary>
        /// Ignores the value; the result always comes from the activity through GetValue.
        /// </summary>
        protected override void SetValue(double value)
        {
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
            // Marks the activity as not calculated and always reports success.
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
                return 1440;
            }
            // The interval is fixed, and any attempt to set it throws.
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

        /// <summary>
        /// Accepts and discards any items, in line with IsDependencySetupSupported returning false.
        /// </summary>
        public override void SetDependencies(BXRatingComponentDependency[] items)
        {
        }

        protected override void InitializeConfig()
        {
            this.EnsureActivityLoaded();
            // Copies the activity's stored config into this component's existing config object
            // instead of replacing it.
            this.Config.Assign(this.Activity.GetConfig());
        }

        protected override void HandleConfigChange()
        {
            this.EnsureActivityLoaded();
            // Pushes each config change straight into the activity.
            this.Activity.SetConfig(this.Config);
        }

        public override bool NeedToPersistState
        {
            get
            {
                this.EnsureActivityLoaded();
                return !this.Activity.IsNew;
            }
        }
    }
}
