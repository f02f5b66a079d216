using System;
using System.Data;

using Nordenex.DataLayer;

namespace Nordenex.Services.Rating
{
    /// <summary>
    /// A rating component bound to a rating counter. Stores the component type; the component is
    /// recreated from it with the configuration that the counter's rating holds for that type.
    /// </summary>
    internal class BXRatingComponentEntity
        : BXEntity<BXRatingComponentEntity, BXRatingComponentEntityCollection, BXRatingComponentEntity.Scheme>
    {
        private int ratingId;
        private BXRatedItem ratedItem;
        private BXRatingComponent component;

        public BXRatingComponentEntity()
            : base()
        {
        }

        /// <summary>
        /// Creates an entity for a component that has been built for a counter of the rating.
        /// </summary>
        /// <param name="ratingId">Identifier of the rating.</param>
        /// <param name="ratedItem">Rated item of the counter.</param>
        /// <param name="component">Configured component.</param>
        public BXRatingComponentEntity(int ratingId, BXRatedItem ratedItem, BXRatingComponent component)
            : base()
        {
            if (component == null)
            {
                throw new ArgumentNullException("component");
            }

            this.ratingId = ratingId;
            this.ratedItem = ratedItem;
            this.component = component;
            ComponentTypeName = component.GetType().FullName;
        }

        #region Identification

        public override string ModuleId
        {
            get
            {
                return "Main";
            }
        }

        public override string EntityId
        {
            get
            {
                return "RatingCounterComponent";
            }
        }

        #endregion

        /// <summary>
        /// Deletes the components of a counter.
        /// </summary>
        /// <param name="ratingCounterId">Identifier of the counter.</param>
        /// <param name="con">Connection to the database</param>
        /// <param name="tran">Transaction.</param>
        public static void Delete(int ratingCounterId, BXSqlConnection con, BXSqlTransaction tran)
        {
            if (ratingCounterId <= 0)
            {
                return;
            }

            using (BXSqlCommand com = new BXSqlCommand("RatingCounterComponent_Delete", CommandType.StoredProcedure).InTransaction(tran))
            {
                com.AddParameter("@RatingCounterId", SqlDbType.Int, ratingCounterId);
                com.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gets or sets identifier of the counter the component belongs to.
        /// </summary>
        public int RatingCounterId
        {
            get { return GetValueOrDefault<int>("RatingCounterId", 0); }
            set
            {
                SetValue("RatingCounterId", value);
                values.Remove("RatingCounter");
            }
        }

        /// <summary>
        /// Gets or sets full type name of the component.
        /// </summary>
        public string ComponentTypeName
        {
            get { return GetValueOrDefault<string>("ComponentTypeName", string.Empty); }
            set { SetValue("ComponentTypeName", value ?? string.Empty); }
        }

        /// <summary>
        /// Gets the counter the component belongs to.
        /// </summary>
        public BXRatingCounter RatingCounter
        {
            get
            {
                return GetJoinedEntity<BXRatingCounter, BXRatingCounterCollection, BXRatingCounter.Scheme>("RatingCounter", "RatingCounter", "RatingCounterId");
            }
        }

        /// <summary>
        /// Returns the component. A loaded entity creates it once from its type name, for the
        /// rating and rated item of its counter, and sets the rating's configuration for that type.
        /// </summary>
        public BXRatingComponent GetComponent()
        {
            if (component != null)
            {
                return component;
            }

            if (ratedItem == null)
            {
                BXRatingCounter counter = RatingCounter;
                if (counter == null)
                {
                    throw new InvalidOperationException("The rating component could not be created. Rating counter is not found.");
                }
                ratingId = counter.RatingId;
                ratedItem = counter.RatedItem;
            }

            BXRatingComponent rc = BXRatingManager.CreateRatingComponent(ComponentTypeName, ratingId, ratedItem);
            if (rc == null)
            {
                throw new InvalidOperationException(string.Format("The rating component '{0}' could not be created.", ComponentTypeName));
            }

            BXRating rating = BXRating.GetById(ratingId);
            BXRatingComponentConfig config = rating != null ? rating.GetComponentConfig(ComponentTypeName) : null;
            if (config != null)
            {
                rc.SetConfig(config);
            }

            return component = rc;
        }

        #region Scheme

        public class Scheme
            : BXScheme<Scheme>
        {
            static Scheme()
            {
                SetTable("b_RatingCounterComponent", "RCC");

                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
                AddField("RatingCounterId", new BXTableField("RatingCounterId", SqlDbType.Int, false));
                AddField("ComponentTypeName", new BXTableField("ComponentTypeName", SqlDbType.NVarChar, 256, false, string.Empty));

                AddField("RatingCounter", new BXSchemeField(
                    "RatingCounter", typeof(BXRatingCounter), new BXSchemeFieldBase.BXAssignField(SelectField("RatingCounterId"), "ID", "RCCC", false)
                ));
            }

            public BXSchemeFieldBase RatingCounterId { get { return GetField("RatingCounterId"); } }
        }

        #endregion
    }
}
