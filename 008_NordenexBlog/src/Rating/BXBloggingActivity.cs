using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using Nordenex.Services.Rating;
using Nordenex.Security;
using Nordenex.DataLayer;

namespace Nordenex.Blog.Rating
{
	/// <summary>
    /// <para>Represents the instance of the "Blogging Activity" rating component.</para>
    /// <para xml:lang="ru">Представляет экземпляр рейтинг-компонента "Публикационная Активность."</para>
    /// </summary>
    /// <remarks>
    /// <para xml:lang="ru">Экземпляр свойств "Рейтинга по публикационной активности" определяется рейтингом и пользователем.
    ///  </para>
    /// </remarks>
    /// <seealso cref="BXBloggingActivityCollection">BXBloggingActivityCollection</seealso>
	internal class BXBloggingActivity : BXEntity<BXBloggingActivity, BXBloggingActivityCollection, BXBloggingActivity.Scheme>
	{
        public override string ModuleId
        {
            get { return BXBlogModuleConfiguration.Id; }
        }

        public override string EntityId
        {
            get { return "BloggingActivity"; }
        }

        #region Constructor

        /// <summary>
        /// This constructor stamps CreatedUtc and LastCalculatedUtc; the (ratingId, userId)
        /// overload chains to it, so both are set for every new entity.
        /// </summary>
        public BXBloggingActivity()
		{
            this.CreatedUtc = this.LastCalculatedUtc = DateTime.UtcNow;
		}

        /// <summary>
        /// Used by Create when no stored row matches the pair. It chains to the
        /// parameterless constructor, so CreatedUtc and LastCalculatedUtc are stamped here too.
        /// </summary>
        public BXBloggingActivity(int ratingId, int userId) : this()
        {
            this.RatingId = ratingId;
            this.UserId = userId;
        }
        #endregion

        public static string GetXmlTagName()
        {
            return "bloggingActivity";
        }

        #region Synchronize Methods

        /// <summary>
        /// Runs the post-side recalculation for one user in the database. The helper either joins
        /// the caller's connection and transaction or, when both are null, works on its own; Commit
        /// is called inside either way.
        /// </summary>
        public static void SynchronizePostByUser(int userId, BXSqlConnection con, BXSqlTransaction tran)
        {
            using (BXSqlTransactionHelper tr = new BXSqlTransactionHelper(con, tran))
            {
                using (BXSqlCommand cmd = tr.CreateCommand("BloggingActivity_SynchronizePostByUser"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.AddParameter("@UserId", SqlDbType.Int, userId);
                    // The procedure receives local server time while the entity stores UTC stamps,
                    // so any day, week or month windows the procedure builds are measured in local
                    // time.
                    cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);

                    cmd.ExecuteNonQuery();
                    tr.Commit();
                }
            }
        }
        /// <summary>
        /// Same pattern as SynchronizePostByUser, but it drives the comment-side procedure.
        /// </summary>
        public static void SynchronizeCommentByUser(int userId, BXSqlConnection con, BXSqlTransaction tran)
        {
            using (BXSqlTransactionHelper tr = new BXSqlTransactionHelper(con, tran))
            {
                using (BXSqlCommand cmd = tr.CreateCommand("BloggingActivity_SynchronizeCommentByUser"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.AddParameter("@UserId", SqlDbType.Int, userId);
                    cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);

                    cmd.ExecuteNonQuery();
                    tr.Commit();
                }
            }
        }
        /// <summary>
        /// Recalculates both the post and the comment share for one user in a single procedure
        /// call.
        /// </summary>
        public static void SynchronizeByUser(int userId, BXSqlConnection con, BXSqlTransaction tran)
        {
            using (BXSqlTransactionHelper tr = new BXSqlTransactionHelper(con, tran))
            {
                using (BXSqlCommand cmd = tr.CreateCommand("BloggingActivity_SynchronizeByUser"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.AddParameter("@UserId", SqlDbType.Int, userId);
                    cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);

                    cmd.ExecuteNonQuery();
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Recalculates this one record by its Id and copies the result into Value. A new record
        /// has no Id yet, so nothing runs for it and its Value stays unchanged.
        /// </summary>
        protected void Synchronize(BXSqlConnection con, BXSqlTransaction tran)
        {
            if (this.IsNew)
            {
                return;
            }

            using (BXSqlTransactionHelper tr = new BXSqlTransactionHelper(con, tran))
            {
                using (BXSqlCommand cmd = tr.CreateCommand("BloggingActivity_Synchronize"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.AddParameter("@BloggingActivityId", SqlDbType.Int, this.Id);
                    cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);

                    // The procedure is expected to return the total as a float column, which
                    // arrives as a double.
                    object o = cmd.ExecuteScalar();
                    double fValue = 0;
                    // A null, DBNull or non-double result fails the unboxing cast and is
                    // swallowed. The record then ends up with Value 0 and is still marked
                    // calculated, rather than raising an error.
                    try
                    {
                        fValue = (double)o;
                    }
                    catch
                    {
                    }
                    // SetValue(double) already stamps LastCalculatedUtc. The explicit stamp on the
                    // next line just overwrites it with a slightly later time.
                    this.SetValue(fValue);
                    this.SetValue("LastCalculatedUtc", DateTime.UtcNow);
                    // Setting IsCalculated lets Calculate(false) skip this record until the flag
                    // is cleared. Only in-memory fields change here; this method never saves the
                    // entity.
                    this.SetValue("IsCalculated", true);
                    tr.Commit();
                }
            }
        }
        #endregion

        #region Create Methods

        /// <summary>
        /// Resolves a rated item to its activity record. A non-positive ratingId or a null item
        /// yields an empty unsaved entity instead of an error.
        /// </summary>
        public static BXBloggingActivity Create(int ratingId, BXRatedItem ratedItem)
        {
            if (ratingId <= 0 || ratedItem == null)
            {
                return new BXBloggingActivity();
            }
            // The type name is compared ordinally and case-insensitively against "USER". The
            // RatedItem property on this class builds items typed "User", and those items
            // pass this check.
            if (!String.Equals(ratedItem.TypeName, "USER", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("RatedItem type must be 'User'", "ratedItem");
            }
            int iUserID;
            if (!ratedItem.TryGetIdentityAsInt32(out iUserID))
            {
                throw new InvalidOperationException(String.Format("Could not parse user ID from '{0}.'", ratedItem.Identity));
            }
            return Create(ratingId, iUserID);
        }

        /// <summary>
        /// Looks up the single record for the (rating, user) pair. If it is missing, this returns
        /// an unsaved entity carrying both ids, so callers must save it to persist it. Invalid ids
        /// return a blank entity.
        /// </summary>
        public static BXBloggingActivity Create(int ratingId, int userId)
        {
            if (ratingId <= 0 || userId <= 0)
            {
                return new BXBloggingActivity();
            }

            BXFilter filter = new BXFilter(
                new BXFilterItem(Fields.RatingId, BXSqlFilterOperators.Equal, ratingId),
                new BXFilterItem(Fields.UserId, BXSqlFilterOperators.Equal, userId)
                );

            BXBloggingActivityCollection colValues = BXBloggingActivity.GetList(
                filter,
                null,
                null,
                new BXQueryParams(new BXPagingOptions(0, 1))
                );
            if (colValues.Count <= 0)
            {
                return new BXBloggingActivity(ratingId, userId);
            }
            return colValues[0];
        }
        #endregion

		/// <summary>
		/// <para>Represents the scheme of the "BloggingActivity" entity.</para>
		/// <para xml:lang="ru">Представляет схему сущности "Публикационная Активность."</para>
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
            static Scheme()
            {
                SetTable("b_BloggingActivity", "BCT");
                // Database identity primary key; it is assigned on insert, which is why new
                // entities have Id 0.
                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
                AddField("RatingId", new BXTableField("RatingId", SqlDbType.Int, false));                
                AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
                // UserId is declared Int, yet it is given size 64 and an empty-string default.
                // That default is not an integer, so inserts should always supply UserId.
                AddField("UserId", new BXTableField("UserId", SqlDbType.Int, 64, false, string.Empty));
                AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
                AddField("LastCalculatedUtc", new BXTableField("LastCalculatedUtc", SqlDbType.DateTime, false));
                AddField("IsCalculated", new BXTableField("IsCalculated", SqlDbType.Bit, false, false));

                // The coefficient columns default to 0.0 in the table. The C# getters fall back to
                // 20, 10, 5, 0.4, 0.2 and 0.1 only when a value is absent from the loaded entity.
                AddField("Value", new BXTableField("Value", SqlDbType.Float, 53, false, 0.0));
                AddField("PostValue", new BXTableField("PostValue", SqlDbType.Float, 53, false, 0.0));
                AddField("CommentValue", new BXTableField("CommentValue", SqlDbType.Float, 53, false, 0.0));
                AddField("TodayPostCoef", new BXTableField("TodayPostCoef", SqlDbType.Float, 53, false, 0.0));
                AddField("WeekPostCoef", new BXTableField("WeekPostCoef", SqlDbType.Float, 53, false, 0.0));
                AddField("MonthPostCoef", new BXTableField("MonthPostCoef", SqlDbType.Float, 53, false, 0.0));
                AddField("TodayCommentCoef", new BXTableField("TodayCommentCoef", SqlDbType.Float, 53, false, 0.0));
                AddField("WeekCommentCoef", new BXTableField("WeekCommentCoef", SqlDbType.Float, 53, false, 0.0));
                AddField("MonthCommentCoef", new BXTableField("MonthCommentCoef", SqlDbType.Float, 53, false, 0.0));
                AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
                // Joined entities are aliased BCTR for the rating and BCTU for the user against
                // the table alias BCT. These aliases must stay distinct within a query.
                AddField("Rating", new BXSchemeField("Rating", typeof(BXRating), new BXSchemeField.BXAssignField(SelectField("RatingId"), "ID", "BCTR", false)));
                AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeField.BXAssignField(SelectField("UserId"), "ID", "BCTU", false)));
            }

            public BXSchemeFieldBase Id { get { return GetField("Id"); } }
            public BXSchemeFieldBase RatingId { get { return GetField("RatingId"); } }
            public new BXRating.Scheme Rating { get { return (BXRating.Scheme)((BXSchemeField)GetField("Rating")).Scheme; } }
            public BXSchemeFieldBase Active { get { return GetField("Active"); } }
            public BXSchemeFieldBase IsCalculated { get { return GetField("IsCalculated"); } }
            public BXSchemeFieldBase UserId { get { return GetField("UserId"); } }
            public new BXUser.Scheme User { get { return (BXUser.Scheme)((BXSchemeField)GetField("User")).Scheme; } }
            public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
            public BXSchemeFieldBase LastCalculatedUtc { get { return GetField("LastCalculatedUtc"); } }
            public BXSchemeFieldBase Value { get { return GetField("Value"); } }
            public BXSchemeFieldBase TodayPostCoef { get { return GetField("TodayPostCoef"); } }
            public BXSchemeFieldBase WeekPostCoef { get { return GetField("WeekPostCoef"); } }
            public BXSchemeFieldBase MonthPostCoef { get { return GetField("MonthPostCoef"); } }
            public BXSchemeFieldBase TodayCommentCoef { get { return GetField("TodayCommentCoef"); } }
            public BXSchemeFieldBase WeekCommentCoef { get { return GetField("WeekCommentCoef"); } }
            public BXSchemeFieldBase MonthCommentCoef { get { return GetField("MonthCommentCoef"); } }
            public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
		}

        #region Public Methods
        /// <summary>
        /// <para>Returns the "Id" field value of the "Blogging Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля "Код" экземпляра "Публикационной Активности."</para>
        /// </summary>
        /// <value>The Int32</value>
        public int Id
        {
            get { return GetValueOrDefault<int>("Id", 0); }
            // Negative ids are clamped to 0, so 0 always means "no identity".
            set { SetValue("Id", value > 0 ? value : 0); }
        }

        /// <summary>
        /// <para>Returns the "RatingId" field value of the "Blogging Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля "Код" экземпляра "Рейтинга."</para>
        /// </summary>
        /// <value>The Int32</value>
        public int RatingId
        {
            get { return GetValueOrDefault<int>("RatingId", 0); }
            set
            {
                int iNewValue = (value > 0) ? value : 0;
                // Nothing is written when the clamped value is unchanged. This avoids marking the
                // field modified and dropping the cached join.
                if (this.RatingId == iNewValue)
                {
                    return;
                }
                SetValue("RatingId", iNewValue);
                // The cached joined Rating is discarded so that the next access reloads it for the
                // new RatingId.
                this.values.Remove("Rating");
            }
        }

        /// <summary>
        /// <para>Returns the rating of the "Blogging Activity" instance as the "BXRating" instance.</para>
        /// <para xml:lang="ru">Возвращает "Рейтинг" экземпляра "Публикационной Активности" в качестве экземпляра "BXRating."</para>
        /// </summary>
        public BXRating Rating
        {
            get { return GetJoinedEntity<BXRating, BXRatingCollection, BXRating.Scheme>("Rating", "Rating", "RatingId"); }
        }

        /// <summary>
        /// <para>Returns or sets the "Active" field value of the "Blogging Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает или устанавливает значение поля "Активный" экземпляра "Публикационной Активности."</para>
        /// </summary>
        /// <value>The Boolean</value>
        public bool Active
        {
            get { return GetValueOrDefault<bool>("Active", false); }
            set { SetValue("Active", value); }
        }

        /// <summary>
        /// <para>Returns or sets the "IsCalculated" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает или устанавливает "Рассчет произведен" экземпляра "Публикационной Активности."</para>
        /// </summary>
        /// <value>The Boolean</value>
        public bool IsCalculated
        {
            get { return GetValueOrDefault<bool>("IsCalculated", false); }
            set { SetValue("IsCalculated", value); }
        }

        /// <summary>
        /// <para>Returns the "User ID" field value of the "Blogging Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля "Код" экземпляра "Пользователя."</para>
        /// </summary>
        /// <value>The Int32</value>
        public int UserId
        {
            get { return GetValueOrDefault<int>("UserId", 0); }
            set
            {
                int iNewValue = value > 0 ? value : 0;
                if (this.UserId == iNewValue)
                {
                    return;
                }
                SetValue("UserId", iNewValue);
                // The cached joined User is dropped so it matches the new UserId.
                this.values.Remove("User");
            }
        }

        /// <summary>
        /// <para>Returns the user of the "Rating-Blog Author Posting Activity" instance as the "BXUser" instance.</para>
        /// <para xml:lang="ru">Возвращает "Пользователя" экземпляра "Публикационной Активности" в качестве экземпляра "BXUser."</para>
        /// </summary>
        public BXUser User
        {
            get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("User", "User", "UserId"); }
        }

        /// <summary>
        /// <para>Returns the "CreatedUtc" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает время  создания "Публикационной Активности" в формате Всемирного координированного времени (UTC).</para>
        /// <para>The DateTime value</para>
        /// </summary>
        public DateTime CreatedUtc
        {
            get { return GetValue<DateTime>("CreatedUtc"); }
            protected set { SetValue("CreatedUtc", value); }
        }

        /// <summary>
        /// <para>Returns the "LastCalculatedUtc" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает время последнего рассчета "Публикационной Активности".</para>
        /// <para>The DateTime value</para>
        /// </summary>
        public DateTime LastCalculatedUtc
        {
            get { return GetValue<DateTime>("LastCalculatedUtc"); }
            protected set { SetValue("LastCalculatedUtc", value); }
        }

        /// <summary>
        /// <para>Returns the "TodayPostCoef" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля «Коэффициент для сообщений за сегодня» экземпляра «Публикационной Активности».</para>
        /// <para>The Double value</para>
        /// </summary>
        public double TodayPostCoef
        {
            // The defaults weight a post made today at 20, within the week at 10 and within the
            // month at 5. Comments weigh 0.4, 0.2 and 0.1, which is 1/50 of the post weight in
            // each window.
            get { return GetValueOrDefault<double>("TodayPostCoef", 20); }
            set { SetValue("TodayPostCoef", value); }
        }

        /// <summary>
        /// <para>Returns the "WeekPostCoef" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля «Коэффициент для сообщений за неделю» экземпляра «Публикационной Активности».</para>
        /// <para>The Double value</para>
        /// </summary>
        public double WeekPostCoef
        {
            get { return GetValueOrDefault<double>("WeekPostCoef", 10); }
            set { SetValue("WeekPostCoef", value); }
        }

        /// <summary>
        /// <para>Returns the "MonthPostCoef" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля «Коэффициент для сообщений за месяц» экземпляра «Публикационной Активности».</para>
        /// <para>The Double value</para>
        /// </summary>
        public double MonthPostCoef
        {
            get { return GetValueOrDefault<double>("MonthPostCoef", 5); }
            set { SetValue("MonthPostCoef", value); }
        }

        /// <summary>
        /// <para>Returns the "TodayCommentCoef" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля «Коэффициент для комментариев за сегодня» экземпляра «Публикационной Активности».</para>
        /// <para>The Double value</para>
        /// </summary>
        public double TodayCommentCoef
        {
            get { return GetValueOrDefault<double>("TodayCommentCoef", 0.4); }
            set { SetValue("TodayCommentCoef", value); }
        }

        /// <summary>
        /// <para>Returns the "WeekCommentCoef" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля «Коэффициент для комментариев за неделю» экземпляра «Публикационной Активности».</para>
        /// <para>The Double value</para>
        /// </summary>
        public double WeekCommentCoef
        {
            get { return GetValueOrDefault<double>("WeekCommentCoef", 0.2); }
            set { SetValue("WeekCommentCoef", value); }
        }

        /// <summary>
        /// <para>Returns the "MonthCommentCoef" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля «Коэффициент для комментариев за месяц» экземпляра «Публикационной Активности».</para>
        /// <para>The Double value</para>
        /// </summary>
        public double MonthCommentCoef
        {
            get { return GetValueOrDefault<double>("MonthCommentCoef", 0.1); }
            set { SetValue("MonthCommentCoef", value); }
        }

        /// <summary>
        /// <para>Returns the "XmlId" field value of the "Rating-Blog Author Posting Activity" instance.</para>
        /// <para xml:lang="ru">Возвращает значение поля «Внешний код» экземпляра «Публикационной Активности».</para>
        /// <para>The String value</para>
        /// </summary>
        public string XmlId
        {
            get { return GetValueOrDefault<string>("XmlId", string.Empty); }
            set { SetValue("XmlId", value); }
        }

        /// <summary>
        /// <para>Returns the value of the «Blogging Activity» instance.</para>
        /// <para xml:lang="ru">Возвращает значение экземпляра "Публикационной Активности."</para>
        /// <para>The Double value</para>
        /// </summary>
        public double GetValue()
        {
            return GetValueOrDefault<double>("Value", 0);
        }

        /// <summary>
        /// Sets value and modified date
        /// </summary>
        public void SetValue(double value)
        {
            SetValue("Value", value);
            // Every write of Value restamps LastCalculatedUtc with the current UTC time, including
            // values assigned by hand.
            LastCalculatedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// <para>Calculates the field values where needed.</para>
        /// <para xml:lang="ru">Проводит расчет полей, которые это требуют.</para>
        /// </summary>
        public void Calculate(bool force)
        {
            // Recalculation needs a stored Id, so unsaved entities are never calculated. Passing
            // force=true recomputes even when IsCalculated is already set.
            if (!IsNew)
            {
                if (!IsCalculated || force)
                {
                    // Passing null for both connection and transaction makes the helper handle its
                    // own connection and transaction.
                    Synchronize(null, null);
                }
            }
        }

        BXRatedItem ratedItem = null;
        public BXRatedItem RatedItem
        {
            get
            {
                // The item is built once and cached. It is not reset when UserId changes, so it
                // keeps the identity read on first access.
                if (ratedItem == null)
                {
                    // The type name here is "User". UserId is read through the raw value, which
                    // throws if it has never been set.
                    ratedItem = new BXRatedItem("User", GetValue("UserId").ToString());
                }
                return ratedItem;
            }
        }

        /// <summary>
        /// This copies the six coefficients, with their fallback defaults applied, into a detached
        /// config object. Changing that object does not affect the entity.
        /// </summary>
        public BXBloggingActivityConfig GetConfig()
        {
            return new BXBloggingActivityConfig 
            { 
                TodayPostCoef = this.TodayPostCoef,
                TodayCommentCoef = this.TodayCommentCoef,
                WeekPostCoef = this.WeekPostCoef,
                WeekCommentCoef = this.WeekCommentCoef,
                MonthPostCoef = this.MonthPostCoef,
                MonthCommentCoef = this.MonthCommentCoef
            };
        }

        /// <summary>
        /// Only the coefficients are assigned. Value and IsCalculated stay as they were, so a
        /// caller that changes weights must request a forced Calculate to apply them.
        /// </summary>
        public void SetConfig(BXBloggingActivityConfig item)
        {
            this.TodayPostCoef = item.TodayPostCoef;
            this.TodayCommentCoef = item.TodayCommentCoef;
            this.WeekPostCoef = item.WeekPostCoef;
            this.WeekCommentCoef = item.WeekCommentCoef;
            this.MonthPostCoef  = item.MonthPostCoef;
            this.MonthCommentCoef = item.MonthCommentCoef;
        }
        #endregion
	}
}
