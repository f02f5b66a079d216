/*
 * Maps rating vote totals grouped by a grouping entity type to the b_RatingVotingGroupTotal table,
 * for use inside the assembly only. The bound entity is held both as the BoundEntityTypeId and
 * BoundEntityId fields and as a lazily built BXRatedItem; VerifyEntry writes the item back into
 * those fields before the base checks and keeps GroupingEntityTypeId upper-case. Total values and
 * vote counts can only be set from this class or subclasses and read as 0 when absent.
 */
using System;
using System.Web;
using System.Xml.XPath;
using Nordenex.DataLayer;
using System.Data;
using Nordenex.Services.Rating;

namespace Nordenex.CommunicationUtility.Rating
{
    internal class BXRatingVotingGroupTotal : BXEntity<BXRatingVotingGroupTotal, BXRatingVotingGroupTotalCollection, BXRatingVotingGroupTotal.Scheme>
    {
        private BXRatedItem ratedItem;

        public override string ModuleId
        {
            get { return BXCommunicationUtilityModuleConfiguration.Id; }
        }

        public override string EntityId
        {
            get { return "RatingVotingGroupTotal"; }
        }

        public class Scheme : BXScheme<BXRatingVotingGroupTotal.Scheme>
        {
            static Scheme()
            {
                SetTable("b_RatingVotingGroupTotal", "RVGT");

                // The field is registered under the key "Id" but stored in the column "ID"; the
                // getters and setters use the key.
                AddField("Id", new BXTableField("ID", System.Data.SqlDbType.Int, 0, false, true, true));
                AddField("BoundEntityTypeId", new BXTableField("BoundEntityTypeId", System.Data.SqlDbType.NVarChar, 256, false,""));
                AddField("BoundEntityId", new BXTableField("BoundEntityId", System.Data.SqlDbType.NVarChar, 64, false, ""));
                AddField("GroupingEntityTypeId", new BXTableField("GroupingEntityTypeId", System.Data.SqlDbType.NVarChar, 256, false,""));
                AddField("TotalValue", new BXTableField("TotalValue", System.Data.SqlDbType.Float, 53, false, 0.0));
                AddField("TotalVotes", new BXTableField("TotalVotes", System.Data.SqlDbType.Int,false, 0));
                AddField("TotalPositiveVotes", new BXTableField("TotalPositiveVotes", System.Data.SqlDbType.Int, false, 0));
                AddField("TotalNegativeVotes", new BXTableField("TotalNegativeVotes", System.Data.SqlDbType.Int, false, 0));
                
                AddField("XmlId", new BXTableField("XmlId", System.Data.SqlDbType.VarChar, 256, true));              

            }

            public BXSchemeFieldBase Id { get { return GetField("Id"); } }
            public BXSchemeFieldBase BoundEntityTypeId { get { return GetField("BoundEntityTypeId"); } }
            public BXSchemeFieldBase BoundEntityId { get { return GetField("BoundEntityId"); } }
            public BXSchemeFieldBase GroupingEntityTypeId { get { return GetField("GroupingEntityTypeId"); } }
            public BXSchemeFieldBase TotalValue { get { return GetField("TotalValue"); } }
            public BXSchemeFieldBase TotalVotes { get { return GetField("TotalVotes"); } }
            public BXSchemeFieldBase TotalPositiveVotes { get { return GetField("TotalPositiveVotes"); } }
            public BXSchemeFieldBase TotalNegativeVotes { get { return GetField("TotalNegativeVotes"); } }
            public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
        }

        /// <summary>
        /// Runs before the base verification: a RatedItem that was read through the property is
        /// copied back into the two bound fields, and a non-empty grouping type is upper-cased,
        /// e.g. "blog" becomes "BLOG", so values that bypassed the property setter are normalised
        /// too.
        /// </summary>
        protected override BXModifyStatus VerifyEntry()
        {
            if (ratedItem != null)
            {
                SetValue("BoundEntityTypeId", ratedItem.TypeName);
                SetValue("BoundEntityId", ratedItem.Identity);
            }
            
            string e = GetValueOrDefault<string>("GroupingEntityTypeId",string.Empty);
            if (e.Length > 0) SetValue("GroupingEntityTypeId", e.ToUpperInvariant());

            return base.VerifyEntry();
        }

        public int Id
        {
            get { return GetValueOrDefault<int>("Id",0); }
            // Zero and negative ids are stored as 0, e.g. -5 becomes 0.
            set { SetValue("Id", value > 0 ? value : 0); }
        }

        public BXRatedItem RatedItem
        {
            get 
            {
                // Built on first read from the stored type and id fields and then kept; later
                // changes to those fields do not rebuild it, and VerifyEntry writes it back over
                // them.
                if (ratedItem == null)
                    ratedItem = new BXRatedItem((string)GetValue("BoundEntityTypeId"), (string)GetValue("BoundEntityId"));
                return ratedItem;
            }
        }

        public string GroupingEntityTypeId
        {
            get { return GetValueOrDefault<string>("GroupingEntityTypeId",string.Empty); }
            // Null and empty are stored as an empty string; anything else is upper-cased with the
            // invariant culture.
            set { SetValue("GroupingEntityTypeId", !string.IsNullOrEmpty(value) ? value.ToUpperInvariant() : string.Empty); } 
        }

        public double TotalValue
        {
            // Totals fall back to 0 when no value is stored; their setters are protected, so only
            // this class or a subclass changes them.
            get { return GetValueOrDefault<double>("TotalValue",0.0); }
            protected set { SetValue("TotalValue", value); }
        }

        public int TotalVotes
        {
            get { return GetValueOrDefault<int>("TotalVotes",0); }
            protected set { SetValue("TotalVotes", value); }
        }

        public int TotalPositiveVotes
        {
            get { return GetValueOrDefault<int>("TotalPositiveVotes",0); }
            protected set { SetValue("TotalPositiveVotes", value); }
        }

        public int TotalNegativeVotes
        {
            get { return GetValueOrDefault<int>("TotalNegativeVotes",0); }
            protected set { SetValue("TotalNegativeVotes", value); }
        }
    }

    internal class BXRatingVotingGroupTotalCollection : BXEntityCollection<BXRatingVotingGroupTotal, BXRatingVotingGroupTotalCollection, BXRatingVotingGroupTotal.Scheme>
    {
    }
}
