/*
 * Stores one blog's posting-activity score for one rating, along with three coefficients named for
 * today, week and month. Create finds the stored row for a (rating, blog) pair or builds an
 * unsaved one. Calculate refreshes Value through the BlogPostingActivity_Synchronize procedure
 * when the score is not yet calculated or when it is forced. SynchronizeByBlog runs the per-blog
 * procedure without loading an entity. Both database paths either join the caller's connection and
 * transaction or open, commit and close their own. Scheme maps the b_BlogPostingActivity table and
 * the Rating and Blog joins behind the navigation properties.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
    internal class BXBlogPostingActivity : BXEntity<BXBlogPostingActivity, BXBlogPostingActivityCollection, BXBlogPostingActivity.Scheme>
    {
        public override String ModuleId
        {
            get { return BXBlogModuleConfiguration.Id; }
        }

        public override String EntityId
        {
            get { return "BloggingActivity"; }
        }

        public BXBlogPostingActivity()
        {
            // Stamps both times; the (ratingId, blogId) overload chains to this constructor
            // so CreatedUtc and LastCalculatedUtc are set there too.
            CreatedUtc = LastCalculatedUtc = DateTime.UtcNow;
        }

        public BXBlogPostingActivity(int ratingId, int blogId)
            : this()
        {
            RatingId = ratingId;
            BlogId = blogId;
        }

        public static String GetXmlTagName()
        {
            return "blogPostingActivity";
        }

        #region Static methods

        public static BXBlogPostingActivity Create(int ratingId, int blogId)
        {
            // If either id is non-positive, the result is a blank entity with both ids left at 0
            // rather than one bound to the pair.
            if (ratingId <= 0 || blogId <= 0)
            {
                return new BXBlogPostingActivity();
            }

            // Filters on both ids and pages to a single row; when nothing matches, a new unsaved
            // entity carrying the pair is returned, and the caller must Save it to persist it.
            BXBlogPostingActivityCollection items = GetList(
                new BXFilter(new BXFilterItem(Fields.RatingId, BXSqlFilterOperators.Equal, ratingId),
                new BXFilterItem(Fields.BlogId, BXSqlFilterOperators.Equal, blogId)), null, null, new BXQueryParams(new BXPagingOptions(0, 1)));

            return items.Count > 0 ? items[0] : new BXBlogPostingActivity(ratingId, blogId);
        }

        protected void Synchronize(BXSqlConnection con, BXSqlTransaction tran)
        {
            // Does nothing for an unsaved entity, since the procedure is keyed by Id.
            if (IsNew) return;

            Boolean created = false;
            try
            {
                // Ownership rules: a given con is used as is, with tran if one is supplied; with
                // only tran, its connection is used; with neither, a connection and transaction
                // are opened here and flagged by created. Only objects created here are committed,
                // rolled back or closed.
                if (con == null)
                {
                    if (tran != null) { con = tran.Connection; }
                    else
                    {
                        created = true;

                        con = new BXSqlConnection();
                        con.Open();
                        tran = con.BeginTransaction();
                    }
                }

                using (BXSqlCommand cmd = new BXSqlCommand())
                {
                    cmd.Connection = con;
                    if (tran != null) { cmd.Transaction = tran; }

                    cmd.CommandText = "BlogPostingActivity_Synchronize";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.AddParameter("@BlogPostingActivityId", SqlDbType.Int, Id);
                    // @Now is local time, while the entity's own timestamps use UTC.
                    cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);
                    Object result = cmd.ExecuteScalar();
                    Double value = 0;
                    // A result that is not a boxed Double, such as DBNull, leaves value at 0
                    // instead of throwing.
                    try { value = (Double)result; }
                    catch { }
                    // SetValue(Double) already stamps LastCalculatedUtc; setting IsCalculated lets
                    // Calculate skip later calls unless they are forced.
                    SetValue(value);
                    SetValue("LastCalculatedUtc", DateTime.UtcNow);
                    SetValue("IsCalculated", true);
                }

                if (created) { tran.Commit(); }
            }
            catch
            {
                if (created && tran != null) { tran.Rollback(); }
                throw;
            }
            finally
            {
                if (created && con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }
        /// <summary>
        /// Static counterpart that runs the per-blog procedure for blogId without an entity or a
        /// result, following the same connection and transaction ownership rules as Synchronize;
        /// blogId is not range-checked.
        /// </summary>
        public static void SynchronizeByBlog(int blogId, BXSqlConnection con, BXSqlTransaction tran)
        {
            Boolean created = false;
            try
            {
                if (con == null)
                {
                    if (tran != null) { con = tran.Connection; }
                    else
                    {
                        created = true;

                        con = new BXSqlConnection();
                        con.Open();
                        tran = con.BeginTransaction();
                    }
                }

                using (BXSqlCommand cmd = new BXSqlCommand())
                {
                    cmd.Connection = con;
                    if (tran != null) { cmd.Transaction = tran; }

                    cmd.CommandText = "BlogPostingActivity_SynchronizeByBlog";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.AddParameter("@BlogId", SqlDbType.Int, blogId);
                    cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);
                    cmd.ExecuteNonQuery();
                }

                if (created) { tran.Commit(); }
            }
            catch
            {
                if (created && tran != null) { tran.Rollback(); }
                throw;
            }
            finally
            {
                if (created && con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        #endregion

        #region Properties

        public Int32 Id
        {
            get { return GetValueOrDefault<Int32>(Fields.Id, 0); }
            // Non-positive ids are stored as 0, so an Id of 0 reads the same as an unset one.
            set { SetValue(Fields.Id, value <= 0 ? 0 : value); }
        }

        public Int32 RatingId
        {
            get { return GetValueOrDefault<Int32>(Fields.RatingId, 0); }
            set
            {
                Int32 id = value <= 0 ? 0 : value;
                // Clamps to 0 like Id; an unchanged value is a no-op, and a real change drops the
                // cached "Rating" entry so the Rating property resolves the new id.
                if (RatingId == id) return;

                SetValue(Fields.RatingId, id);
                Values.Remove("Rating");
            }
        }
        public BXRating Rating
        {
            // Reads the joined rating stored under "Rating" via RatingId; the RatingId setter
            // clears that entry.
            get { return GetJoinedEntity<BXRating, BXRatingCollection, BXRating.Scheme>("Rating", "Rating", "RatingId"); }
        }

        public Boolean Active
        {
            get { return GetValueOrDefault<Boolean>(Fields.Active, false); }
            set { SetValue(Fields.Active, value); }
        }
        public Boolean IsCalculated
        {
            get { return GetValueOrDefault<Boolean>(Fields.IsCalculated, false); }
            set { SetValue(Fields.IsCalculated, value); }
        }
        public Int32 BlogId
        {
            get { return GetValueOrDefault<Int32>(Fields.BlogId, 0); }
            set
            {
                Int32 id = value <= 0 ? 0 : value;
                // Same rule as RatingId: an unchanged value is a no-op, and a change clears the
                // cached "Blog" entry read by the Blog property.
                if (BlogId == id) return;
                
                SetValue(Fields.BlogId, id);
                Values.Remove("Blog");
            }
        }
        public BXBlog Blog
        {
            get { return GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("Blog", "Blog", "BlogId"); }
        }

        public DateTime CreatedUtc
        {
            get { return GetValue<DateTime>(Fields.CreatedUtc); }
            protected set { SetValue(Fields.CreatedUtc, value); }
        }
        public DateTime LastCalculatedUtc
        {
            get { return GetValue<DateTime>(Fields.LastCalculatedUtc); }
            protected set { SetValue(Fields.LastCalculatedUtc, value); }
        }

        public Double TodayPostCoef
        {
            // When no value is held, the getters fall back to 20, 10 and 5 for today, week and
            // month, while the Scheme columns declare 0d for each.
            get { return GetValueOrDefault<Double>(Fields.TodayPostCoef, 20); }
            set { SetValue(Fields.TodayPostCoef, value); }
        }
        public Double WeekPostCoef
        {
            get { return GetValueOrDefault<Double>(Fields.WeekPostCoef, 10); }
            set { SetValue(Fields.WeekPostCoef, value); }
        }
        public Double MonthPostCoef
        {
            get { return GetValueOrDefault<Double>(Fields.MonthPostCoef, 5); }
            set { SetValue(Fields.MonthPostCoef, value); }
        }
        
        public String XmlId
        {
            get { return GetValueOrDefault<String>(Fields.XmlId, String.Empty); }
            set { SetValue(Fields.XmlId, value); }
        }
       
        public Double GetValue()
        {
            return GetValueOrDefault<Double>(Fields.Value, 0);
        }
        public void SetValue(Double value)
        {
            // Any write to Value also moves LastCalculatedUtc to the current UTC time, including
            // values set by hand.
            SetValue(Fields.Value, value);
            LastCalculatedUtc = DateTime.UtcNow;
        }

        public void Calculate(Boolean force)
        {
            // No-op for unsaved entities; otherwise it recalculates when IsCalculated is false or
            // force is true, always in its own connection and transaction because both arguments
            // are null.
            if (IsNew) return;

            if (!IsCalculated || force) { Synchronize(null, null); }
        }

        #endregion
        #region Rating

        private BXRatedItem ratedItem;
        public BXRatedItem RatedItem
        {
            get
            {
                // Built once, on first read, from the BlogId field; the cached instance is not
                // rebuilt when BlogId changes later.
                return ratedItem ?? (ratedItem = new BXRatedItem("Blog", GetValue(Fields.BlogId).ToString()));
            }
        }

        public BXBlogPostingActivityConfig GetConfig()
        {
            // Copies the three coefficients, including the 20/10/5 fallbacks when unset; SetConfig
            // writes them back and dereferences item without a null check.
            return new BXBlogPostingActivityConfig()
            {
                TodayPostCoef = TodayPostCoef,
                WeekPostCoef = WeekPostCoef,
                MonthPostCoef = MonthPostCoef
            };
        }
        public void SetConfig(BXBlogPostingActivityConfig item)
        {
            TodayPostCoef = item.TodayPostCoef;
            WeekPostCoef = item.WeekPostCoef;
            MonthPostCoef = item.MonthPostCoef;
        }

        #endregion

        #region Scheme

        public class Scheme : BXScheme<Scheme>
        {
            static Scheme()
            {
                // PT is the table alias; the joins below use PTR and PTB, matching RatingId and
                // BlogId to the ID of each target.
                SetTable("b_BlogPostingActivity", "PT");
                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
                AddField("RatingId", new BXTableField("RatingId", SqlDbType.Int, false));
                AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
                AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, 0, false, String.Empty));
                AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
                AddField("LastCalculatedUtc", new BXTableField("LastCalculatedUtc", SqlDbType.DateTime, false));
                AddField("IsCalculated", new BXTableField("IsCalculated", SqlDbType.Bit, false, false));
                AddField("Value", new BXTableField("Value", SqlDbType.Float, 53, false, 0d));
                AddField("TodayPostCoef", new BXTableField("TodayPostCoef", SqlDbType.Float, 53, false, 0d));
                AddField("WeekPostCoef", new BXTableField("WeekPostCoef", SqlDbType.Float, 53, false, 0d));
                AddField("MonthPostCoef", new BXTableField("MonthPostCoef", SqlDbType.Float, 53, false, 0d));
                AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
                AddField("Rating", new BXSchemeField("Rating", typeof(BXRating), new BXSchemeFieldBase.BXAssignField(SelectField("RatingId"), "ID", "PTR", false)));
                AddField("Blog", new BXSchemeField("Blog", typeof(BXBlog), new BXSchemeFieldBase.BXAssignField(SelectField("BlogId"), "ID", "PTB", false)));
            }

            public BXSchemeFieldBase Id { get { return GetField("Id"); } }
            public BXSchemeFieldBase RatingId { get { return GetField("RatingId"); } }
            public BXRating.Scheme Rating { get { return (BXRating.Scheme)((BXSchemeField)GetField("Rating")).Scheme; } }
            public BXSchemeFieldBase Active { get { return GetField("Active"); } }
            public BXSchemeFieldBase IsCalculated { get { return GetField("IsCalculated"); } }
            public BXSchemeFieldBase BlogId { get { return GetField("BlogId"); } }
            public BXBlog.Scheme Blog { get { return (BXBlog.Scheme)((BXSchemeField)GetField("Blog")).Scheme; } }
            public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
            public BXSchemeFieldBase LastCalculatedUtc { get { return GetField("LastCalculatedUtc"); } }
            public BXSchemeFieldBase Value { get { return GetField("Value"); } }
            public BXSchemeFieldBase TodayPostCoef { get { return GetField("TodayPostCoef"); } }
            public BXSchemeFieldBase WeekPostCoef { get { return GetField("WeekPostCoef"); } }
            public BXSchemeFieldBase MonthPostCoef { get { return GetField("MonthPostCoef"); } }
            public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
        }

        #endregion
    }
    internal class BXBlogPostingActivityCollection : BXEntityCollection<BXBlogPostingActivity, BXBlogPostingActivityCollection, BXBlogPostingActivity.Scheme>
    {
        public BXBlogPostingActivityCollection() : base() { }
    }
}
