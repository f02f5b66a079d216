/*
 * Stores one forum activity record per rating and user, with six weighting coefficients for topics
 * and posts over today, week and month windows, a numeric Value, and creation and calculation
 * timestamps. The static Synchronize methods run ForumActivity_ stored procedures for one record
 * id or one user and throw away any result. The instance Synchronize reads a scalar back into
 * Value. Calculate is the public way to trigger it. Create looks up an existing record by rating
 * and user or hands back an unsaved one, and Scheme maps every property to a column of
 * b_ForumActivity, with joins to the rating and user tables.
 */
namespace Nordenex.Forum.Rating
{
	using Nordenex;
	using Nordenex.DataLayer;
	using System.Data;

	/// <summary>
	/// Properties read and write named entries in the base entity's value store, and those names
	/// must match the field names registered in Scheme.
	/// </summary>
	internal class BXForumActivity : BXEntity<BXForumActivity, BXForumActivityCollection, BXForumActivity.Scheme>
	{
		/// <summary>
		/// Holds the RatedItem value once it has been built on first access.
		/// </summary>
		private Nordenex.Services.Rating.BXRatedItem ratedItem = null;
		public override string ModuleId { get { return BXForumModuleConfiguration.Id; } }
		public override string EntityId { get { return "ForumActivity"; } }

		#region ctors
		public BXForumActivity()
		{
			// The chained assignment gives both timestamps the same UtcNow reading, so a new
			// record starts with equal creation and calculation times.
			this.CreatedUtc = this.LastCalculatedUtc = System.DateTime.UtcNow;
		}
		/// <summary>
		/// Chains to the parameterless constructor so the timestamps are set; ids go through the
		/// property setters, which turn zero or negative values into 0.
		/// </summary>
		public BXForumActivity(int ratingId, int userId)
			: this()
		{
			this.RatingId = ratingId;
			this.UserId = userId;
		}
		#endregion

		#region Static methods
		public static string GetXmlTagName()
		{
			return "forumActivity";
		}
		public static void Synchronize(int id, BXSqlConnection con, BXSqlTransaction tran)
		{
			bool closeConnection = false;
			try
			{
				if (con == null)
				{
					if (tran != null) con = tran.Connection;
					else
					{
						closeConnection = true;
						con = new BXSqlConnection();
						con.Open();
						tran = con.BeginTransaction();
					}
				}
				using (BXSqlCommand cmd = new BXSqlCommand())
				{
					cmd.Connection = con;
					if (tran != null) cmd.Transaction = tran;
					cmd.CommandText = "ForumActivity_Synchronize";
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.AddParameter("@ForumActivityId", SqlDbType.Int, id);
					cmd.AddParameter("@Now", SqlDbType.DateTime, System.DateTime.Now);
					cmd.ExecuteNonQuery();
				}

				// Commits only a transaction this method opened; a transaction passed in by the
				// caller is left for the caller to commit.
				if (closeConnection) tran.Commit();
			}
			catch
			{
				// Rolls back only its own transaction, then rethrows the original exception
				// unchanged.
				if (closeConnection && tran != null) tran.Rollback();
				throw;
			}
			finally { if (closeConnection && con != null && con.State == ConnectionState.Open) con.Close(); }
		}
		/// <summary>
		/// Same connection and transaction rules as Synchronize(int, ...), but it targets every
		/// record of one user through the post procedure.
		/// </summary>
		public static void SynchronizePostByUser(int userId, BXSqlConnection con, BXSqlTransaction tran)
		{
			bool closeConnection = false;
			try
			{
				if (con == null)
				{
					if (tran != null) con = tran.Connection;
					else
					{
						closeConnection = true;
						con = new BXSqlConnection();
						con.Open();
						tran = con.BeginTransaction();
					}
				}
				using (BXSqlCommand cmd = new BXSqlCommand())
				{
					cmd.Connection = con;
					if (tran != null) cmd.Transaction = tran;
					cmd.CommandText = "ForumActivity_SynchronizePostByUser";
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.AddParameter("@UserId", SqlDbType.Int, userId);
					cmd.AddParameter("@Now", SqlDbType.DateTime, System.DateTime.Now);
					cmd.ExecuteNonQuery();
				}

				if (closeConnection) tran.Commit();
			}
			catch
			{
				if (closeConnection && tran != null) tran.Rollback();
				throw;
			}
			finally { if (closeConnection && con != null && con.State == ConnectionState.Open) con.Close(); }
		}
		/// <summary>
		/// Same connection and transaction rules as Synchronize(int, ...), using the per-user topic
		/// procedure.
		/// </summary>
		public static void SynchronizeTopicByUser(int userId, BXSqlConnection con, BXSqlTransaction tran)
		{
			bool closeConnection = false;
			try
			{
				if (con == null)
				{
					if (tran != null) con = tran.Connection;
					else
					{
						closeConnection = true;
						con = new BXSqlConnection();
						con.Open();
						tran = con.BeginTransaction();
					}
				}
				using (BXSqlCommand cmd = new BXSqlCommand())
				{
					cmd.Connection = con;
					if (tran != null) cmd.Transaction = tran;
					cmd.CommandText = "ForumActivity_SynchronizeTopicByUser";
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.AddParameter("@UserId", SqlDbType.Int, userId);
					cmd.AddParameter("@Now", SqlDbType.DateTime, System.DateTime.Now);
					cmd.ExecuteNonQuery();
				}

				if (closeConnection) tran.Commit();
			}
			catch
			{
				if (closeConnection && tran != null) tran.Rollback();
				throw;
			}
			finally { if (closeConnection && con != null && con.State == ConnectionState.Open) con.Close(); }
		}
		/// <summary>
		/// Same connection and transaction rules as Synchronize(int, ...), using the combined
		/// per-user procedure.
		/// </summary>
		public static void SynchronizeByUser(int userId, BXSqlConnection con, BXSqlTransaction tran)
		{
			bool closeConnection = false;
			try
			{
				if (con == null)
				{
					if (tran != null) con = tran.Connection;
					else
					{
						closeConnection = true;
						con = new BXSqlConnection();
						con.Open();
						tran = con.BeginTransaction();
					}
				}
				using (BXSqlCommand cmd = new BXSqlCommand())
				{
					cmd.Connection = con;
					if (tran != null) cmd.Transaction = tran;
					cmd.CommandText = "ForumActivity_SynchronizeByUser";
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.AddParameter("@UserId", SqlDbType.Int, userId);
					cmd.AddParameter("@Now", SqlDbType.DateTime, System.DateTime.Now);
					cmd.ExecuteNonQuery();
				}

				if (closeConnection) tran.Commit();
			}
			catch
			{
				if (closeConnection && tran != null) tran.Rollback();
				throw;
			}
			finally { if (closeConnection && con != null && con.State == ConnectionState.Open) con.Close(); }
		}

		/// <summary>
		/// Runs the same procedure as the static Synchronize, but reads its scalar result into this
		/// object's Value. It changes only the in-memory values and does not save them. Unsaved
		/// records return at once because they have no database Id yet.
		/// </summary>
		protected void Synchronize(BXSqlConnection con, BXSqlTransaction tran)
		{
			if (this.IsNew) return;
			bool closeConnection = false;
			try
			{
				if (con == null)
				{
					if (tran != null) con = tran.Connection;
					else
					{
						closeConnection = true;
						con = new BXSqlConnection();
						con.Open();
						tran = con.BeginTransaction();
					}
				}
				using (BXSqlCommand cmd = new BXSqlCommand())
				{
					cmd.Connection = con;
					if (tran != null) cmd.Transaction = tran;
					cmd.CommandText = "ForumActivity_Synchronize";
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.AddParameter("@ForumActivityId", SqlDbType.Int, Id);
					cmd.AddParameter("@Now", SqlDbType.DateTime, System.DateTime.Now);
					// ExecuteScalar yields the first column of the first row, or null when the
					// procedure returns no rows.
					object val = cmd.ExecuteScalar();
					double value = 0;
					try
					{
						// Unboxing needs an exact boxed double: null, DBNull, decimal or float all
						// throw here, the exception is swallowed, and value stays 0.
						value = (double)val;
					}
					catch { }
					// SetValue(double) already stamps LastCalculatedUtc; the next line writes it
					// again through the string-keyed setter.
					this.SetValue(value);
					this.SetValue("LastCalculatedUtc", System.DateTime.UtcNow);
					this.SetValue("IsCalculated", true);
				}

				if (closeConnection) tran.Commit();
			}
			catch
			{
				if (closeConnection && tran != null) tran.Rollback();
				throw;
			}
			finally { if (closeConnection && con != null && con.State == ConnectionState.Open) con.Close(); }
		}

		/// <summary>
		/// A non-positive ratingId or a null item gives an empty new entity with both ids 0 instead
		/// of an exception. Otherwise the type name must equal USER exactly, compared ordinally and
		/// case-sensitively, or ArgumentException is thrown.
		/// </summary>
		public static BXForumActivity Create(int ratingId, Nordenex.Services.Rating.BXRatedItem ratedItem)
		{
			if (ratingId <= 0 || ratedItem == null)
				return new BXForumActivity();

			if (!string.Equals(ratedItem.TypeName, "USER", System.StringComparison.Ordinal))
			{
				throw new System.ArgumentException("RatedItem type must be 'User'", "ratedItem");
			}

			int userId;
			// The identity must parse as an Int32, otherwise InvalidOperationException is thrown.
			if(!ratedItem.TryGetIdentityAsInt32(out userId))
			{
				throw new System.InvalidOperationException(string.Format("Could not parse user ID from '{0}.'", ratedItem.Identity));
			}


			return Create(ratingId, userId);
		}
		/// <summary>
		/// Queries with filters on both ids and paging (0, 1), so at most one row comes back. For
		/// example, Create(3, 42) with no matching row returns a new entity with RatingId 3 and
		/// UserId 42, while Create(0, 42) returns an entity with both ids 0.
		/// </summary>
		public static BXForumActivity Create(int ratingId, int userId)
		{
			if (ratingId <= 0 || userId <= 0)
				return new BXForumActivity();

			BXForumActivityCollection items = BXForumActivity.GetList(
				new BXFilter(
					new BXFilterItem(BXForumActivity.Fields.RatingId, BXSqlFilterOperators.Equal, ratingId),
					new BXFilterItem(BXForumActivity.Fields.UserId, BXSqlFilterOperators.Equal, userId)
				), null, null, new BXQueryParams(new BXPagingOptions(0, 1))
			);

			// Like the parameterless constructor, this constructor sets CreatedUtc and
			// LastCalculatedUtc.
			if (items.Count <= 0) return new BXForumActivity(ratingId, userId);
			return items[0];
		}
		#endregion

		#region Properties
		/// <summary>
		/// Zero or negative input is stored as 0, so Id = -5 stores 0.
		/// </summary>
		public int Id
		{
			get { return this.GetValueOrDefault<int>("Id", 0); }
			set { this.SetValue("Id", value > 0 ? value : 0); }
		}
		public int RatingId
		{
			get { return this.GetValueOrDefault<int>("RatingId", 0); }
			set
			{
				int id = value > 0 ? value : 0;
				// Returning early when the id is unchanged keeps the joined Rating already held. A
				// real change removes the stored Rating entry, so the next read of Rating does not
				// return the entity for the old id.
				if (RatingId == id) return;

				this.SetValue("RatingId", id);
				this.values.Remove("Rating");
			}
		}
		/// <summary>
		/// Uses the Rating join field of Scheme, keyed on RatingId.
		/// </summary>
		public Nordenex.Services.Rating.BXRating Rating { get { return this.GetJoinedEntity<Nordenex.Services.Rating.BXRating, Nordenex.Services.Rating.BXRatingCollection, Nordenex.Services.Rating.BXRating.Scheme>("Rating", "Rating", "RatingId"); } }
		public bool Active
		{
			get { return this.GetValueOrDefault<bool>("Active", false); }
			set { this.SetValue("Active", value); }
		}
		public bool IsCalculated
		{
			get { return this.GetValueOrDefault<bool>("IsCalculated", false); }
			set { this.SetValue("IsCalculated", value); }
		}
		public int UserId
		{
			get { return this.GetValueOrDefault<int>("UserId", 0); }
			set
			{
				// Same clamping and early return as RatingId; a real change drops the stored User
				// entry.
				int id = value > 0 ? value : 0;
				if (UserId == id) return;

				this.SetValue("UserId", id);
				this.values.Remove("User");
			}
		}
		/// <summary>
		/// Uses the User join field of Scheme, keyed on UserId.
		/// </summary>
		public Nordenex.Security.BXUser User { get { return this.GetJoinedEntity<Nordenex.Security.BXUser, Nordenex.Security.BXUserCollection, Nordenex.Security.BXUser.Scheme>("User", "User", "UserId"); } }

		public System.DateTime CreatedUtc
		{
			// Unlike the other getters, this one reads without a fallback value; the constructors
			// are what set it.
			get { return this.GetValue<System.DateTime>("CreatedUtc"); }
			protected set { this.SetValue("CreatedUtc", value); }
		}
		public System.DateTime LastCalculatedUtc
		{
			get { return this.GetValue<System.DateTime>("LastCalculatedUtc"); }
			protected set { this.SetValue("LastCalculatedUtc", value); }
		}
		public double TodayTopicCoef
		{
			// When no value is stored, the topic getters fall back to 20, 10 and 5 for today, week
			// and month.
			get { return this.GetValueOrDefault<double>("TodayTopicCoef", 20); }
			set { this.SetValue("TodayTopicCoef", value); }
		}
		public double WeekTopicCoef
		{
			get { return this.GetValueOrDefault<double>("WeekTopicCoef", 10); }
			set { this.SetValue("WeekTopicCoef", value); }
		}
		public double MonthTopicCoef
		{
			get { return this.GetValueOrDefault<double>("MonthTopicCoef", 5); }
			set { this.SetValue("MonthTopicCoef", value); }
		}
		public double TodayPostCoef
		{
			// When no value is stored, the post getters fall back to 0.4, 0.4 and 0.1 for today,
			// week and month.
			get { return this.GetValueOrDefault<double>("TodayPostCoef", 0.4); }
			set { this.SetValue("TodayPostCoef", value); }
		}
		public double WeekPostCoef
		{
			get { return this.GetValueOrDefault<double>("WeekPostCoef", 0.4); }
			set { this.SetValue("WeekPostCoef", value); }
		}
		public double MonthPostCoef
		{
			get { return this.GetValueOrDefault<double>("MonthPostCoef", 0.1); }
			set { this.SetValue("MonthPostCoef", value); }
		}
		public string XmlId
		{
			get { return this.GetValueOrDefault<string>("XmlId", string.Empty); }
			set { this.SetValue("XmlId", value); }
		}
		/// <summary>
		/// Returns 0 when no Value is stored.
		/// </summary>
		public double GetValue() { return this.GetValueOrDefault<double>("Value", 0); }
		/// <summary>
		/// Writing Value through this method also stamps LastCalculatedUtc with the current UTC
		/// time.
		/// </summary>
		public void SetValue(double value)
		{
			this.SetValue("Value", value);
			this.LastCalculatedUtc = System.DateTime.UtcNow;
		}

		/// <summary>
		/// Does nothing for unsaved records. Otherwise it runs the database calculation only when
		/// IsCalculated is false or force is true, each time on its own connection and transaction.
		/// </summary>
		public void Calculate(bool force)
		{
			if (this.IsNew) return;
			if (!this.IsCalculated || force)
				this.Synchronize(null, null);
		}

		/// <summary>
		/// Built from the type name User and the string form of the stored UserId.
		/// </summary>
		public Nordenex.Services.Rating.BXRatedItem RatedItem
		{
			get
			{
				if (ratedItem == null)
					ratedItem = new Nordenex.Services.Rating.BXRatedItem("User", base.GetValue("UserId").ToString());

				return ratedItem;
			}
		}

		/// <summary>
		/// Copies all six coefficients, including the getters' fallback values when nothing is
		/// stored.
		/// </summary>
		public BXForumActivityConfig GetConfig()
		{
			return new BXForumActivityConfig
			{
				MonthTopicCoef = this.MonthTopicCoef,
				MonthPostCoef = this.MonthPostCoef,
				WeekTopicCoef = this.WeekTopicCoef,
				WeekPostCoef = this.WeekPostCoef,
				TodayTopicCoef = this.TodayTopicCoef,
				TodayPostCoef = this.TodayPostCoef
			};
		}
		/// <summary>
		/// Assigns all six coefficients from item; a null item throws NullReferenceException.
		/// </summary>
		public void SetConfig(BXForumActivityConfig item)
		{
			this.MonthTopicCoef = item.MonthTopicCoef;
			this.MonthPostCoef = item.MonthPostCoef;
			this.WeekTopicCoef = item.WeekTopicCoef;
			this.WeekPostCoef = item.WeekPostCoef;
			this.TodayTopicCoef = item.TodayTopicCoef;
			this.TodayPostCoef = item.TodayPostCoef;
		}
		#endregion

		/// <summary>
		/// Registers the table b_ForumActivity under alias FV. TopicValue and PostValue are mapped
		/// as columns but have no typed accessor on the entity.
		/// </summary>
		public new class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_ForumActivity", "FV");
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("RatingId", new BXTableField("RatingId", SqlDbType.Int, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("UserId", new BXTableField("UserId", SqlDbType.Int, 64, false, string.Empty));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastCalculatedUtc", new BXTableField("LastCalculatedUtc", SqlDbType.DateTime, false));
				AddField("IsCalculated", new BXTableField("IsCalculated", SqlDbType.Bit, false, false));
				AddField("Value", new BXTableField("Value", SqlDbType.Float, 53, false, 0d));
				AddField("TopicValue", new BXTableField("TopicValue", SqlDbType.Float, 53, false, 0d));
				AddField("PostValue", new BXTableField("PostValue", SqlDbType.Float, 53, false, 0d));
				AddField("TodayTopicCoef", new BXTableField("TodayTopicCoef", SqlDbType.Float, 53, false, 0d));
				AddField("WeekTopicCoef", new BXTableField("WeekTopicCoef", SqlDbType.Float, 53, false, 0d));
				AddField("MonthTopicCoef", new BXTableField("MonthTopicCoef", SqlDbType.Float, 53, false, 0d));
				AddField("TodayPostCoef", new BXTableField("TodayPostCoef", SqlDbType.Float, 53, false, 0d));
				AddField("WeekPostCoef", new BXTableField("WeekPostCoef", SqlDbType.Float, 53, false, 0d));
				AddField("MonthPostCoef", new BXTableField("MonthPostCoef", SqlDbType.Float, 53, false, 0d));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

				// Joins RatingId to the rating table's ID under alias FVR; the user join below
				// does the same with UserId under alias FVU.
				AddField("Rating", new BXSchemeField("Rating", typeof(Nordenex.Services.Rating.BXRating), new BXSchemeFieldBase.BXAssignField(BXScheme<Scheme>.SelectField("RatingId"), "ID", "FVR", false)));
				AddField("User", new BXSchemeField("User", typeof(Nordenex.Security.BXUser), new BXSchemeFieldBase.BXAssignField(BXScheme<Scheme>.SelectField("UserId"), "ID", "FVU", false)));
			}

			/// <summary>
			/// These accessors return the registered fields that filters use, as Create does with
			/// Fields.RatingId and Fields.UserId.
			/// </summary>
			public new BXSchemeFieldBase Id { get { return this.GetField("Id"); } }
			public new BXSchemeFieldBase RatingId { get { return this.GetField("RatingId"); } }
			public Nordenex.Services.Rating.BXRating.Scheme Rating { get { return (Nordenex.Services.Rating.BXRating.Scheme)((BXSchemeField)this.GetField("Rating")).Scheme; } }
			public new BXSchemeFieldBase Active { get { return this.GetField("Active"); } }
			public new BXSchemeFieldBase IsCalculated { get { return this.GetField("IsCalculated"); } }
			public new BXSchemeFieldBase UserId { get { return this.GetField("UserId"); } }
			public Nordenex.Security.BXUser.Scheme User { get { return (Nordenex.Security.BXUser.Scheme)((BXSchemeField)this.GetField("User")).Scheme; } }

			public new BXSchemeFieldBase CreatedUtc { get { return this.GetField("CreatedUtc"); } }
			public new BXSchemeFieldBase LastCalculatedUtc { get { return this.GetField("LastCalculatedUtc"); } }
			public new BXSchemeFieldBase Value { get { return this.GetField("Value"); } }
			public new BXSchemeFieldBase TodayTopicCoef { get { return this.GetField("TodayTopicCoef"); } }
			public new BXSchemeFieldBase WeekTopicCoef { get { return this.GetField("WeekTopicCoef"); } }
			public new BXSchemeFieldBase MonthTopicCoef { get { return this.GetField("MonthTopicCoef"); } }
			public new BXSchemeFieldBase TodayPostCoef { get { return this.GetField("TodayPostCoef"); } }
			public new BXSchemeFieldBase WeekPostCoef { get { return this.GetField("WeekPostCoef"); } }
			public new BXSchemeFieldBase MonthPostCoef { get { return this.GetField("MonthPostCoef"); } }
			public new BXSchemeFieldBase XmlId { get { return this.GetField("XmlId"); } }
		}
	}

	/// <summary>
	/// Result type of GetList; it adds no members of its own.
	/// </summary>
	internal class BXForumActivityCollection : BXEntityCollection<BXForumActivity, BXForumActivityCollection, BXForumActivity.Scheme>
	{
	}
}
