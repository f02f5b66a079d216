/*
 * Gives lazy access to the stored rating counter for one rated item under one rating. The first
 * read of a value property fetches the counter once with a fixed set of fields. Later reads reuse
 * that result, even when no counter was found. With no counter, the properties fall back to false,
 * zero, or the current time.
 */
using System;

using Nordenex;
using Nordenex.DataLayer;

namespace Nordenex.Services.Rating
{
    public class BXRatingTotalInfo
    {
        #region Constructor

        private BXRatedItem ratedItem;
        private Int32 ratingId;
        private BXRatingCounter counter;
        /// <summary>
        /// Records whether the fetch has run, separately from counter, so that a missing counter
        /// (null) is not fetched again on every read.
        /// </summary>
        private Boolean isCounterLoaded;

        public BXRatingTotalInfo(BXRatedItem ratedItem, Int32 ratingId)
        {
            if (ratedItem == null)
                throw new ArgumentNullException("ratedItem");
            this.ratedItem = ratedItem;

            // Zero and negative ids are rejected.
            if (ratingId <= 0)
                throw new ArgumentException("Is not defined", "ratingId");
            this.ratingId = ratingId;
        }

        #endregion


        public BXRatedItem RatedItem
        {
            get { return ratedItem; }
        }

        public Int32 RatingId
        {
            get { return ratingId; }
        }


        /// <summary>
        /// Reading this does not trigger loading: it stays null until another property has run
        /// EnsureCounterLoaded.
        /// </summary>
        internal BXRatingCounter InternalCounter
        {
            get { return this.counter; }
        }

        private void EnsureCounterLoaded()
        {
            if (this.isCounterLoaded == true)
                return;

            // Only these fields are requested; other counter values are not asked for here.
            this.counter = BXRatingCounter.GetByRatedItem(
                ratedItem, ratingId,
                BXRatingCounter.Fields.Id,
                BXRatingCounter.Fields.IsBuilt,
                BXRatingCounter.Fields.IsCalculated,
                BXRatingCounter.Fields.LastCalculated,
                BXRatingCounter.Fields.CurrentValue,
                BXRatingCounter.Fields.PreviousValue);

            this.isCounterLoaded = true;
        }

        public Boolean Exists
        {
            get
            {
                this.EnsureCounterLoaded();
                return (counter != null);
            }
        }

        public Double CurrentValue
        {
            get
            {
                this.EnsureCounterLoaded();
                return (counter != null ? counter.CurrentValue : 0);
            }
        }

        public Double PreviousValue
        {
            get
            {
                this.EnsureCounterLoaded();
                return (counter != null ? counter.PreviousValue : 0);
            }
        }

        public Boolean IsCalculated
        {
            get
            {
                this.EnsureCounterLoaded();
                return (counter != null && counter.IsCalculated == true);
            }
        }

        /// <summary>
        /// Eligibility needs both flags: a counter that is built but not calculated is not
        /// eligible.
        /// </summary>
        public Boolean IsEligible
        {
            get
            {
                this.EnsureCounterLoaded();
                return (counter != null && counter.IsBuilt == true && counter.IsCalculated == true);
            }
        }

        /// <summary>
        /// With no counter this returns DateTime.Now, so the value changes on each read.
        /// </summary>
        public DateTime LastCalculated
        {
            get
            {
                this.EnsureCounterLoaded();
                return (counter != null ? counter.LastCalculated : DateTime.Now);
            }
        }

    }
}
