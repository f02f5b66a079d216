/*
 * Maps one rating vote, a row of b_RatingVote, onto an entity whose properties read and write
 * named fields through the base entity class. Creating, updating or deleting a vote calls
 * BXRatingVoting.Synchronize for the vote's voting id, on the same connection and transaction. Tag
 * caching is handed to BXTagCachingHelper. Two static helpers run stored procedures directly: one
 * counts a user's votes in a voting, and the other removes the votes of a voting inside a caller's
 * transaction. The nested Scheme declares the table, its columns and the joins to the voting and
 * the user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.UI;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.Rating;
using Nordenex.UI;

namespace Nordenex.CommunicationUtility.Rating
{
	public class BXRatingVote : BXEntity<BXRatingVote, BXRatingVoteCollection, BXRatingVote.Scheme> // Fields, properties, ctor
	{
		#region Module
public override string ModuleId
{
	get { return BXCommunicationUtilityModuleConfiguration.Id; }
}
		#endregion

		#region EntityId
		public override string EntityId
		{
			get { return "RatingVote"; }
		}
		#endregion

		#region Override BXEntity

		/// <summary>
		/// Passing con and tran makes the synchronization part of the same transaction as the vote
		/// write, so both commit or roll back together.
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXRatingVoting.Synchronize(this.RatingVotingId, con, tran);
		}
		protected override void UpdateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXRatingVoting.Synchronize(this.RatingVotingId, con, tran);
		}
		/// <summary>
		/// RatingVotingId is still set on the deleted object, so the voting of the removed vote is
		/// the one that gets synchronized.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXRatingVoting.Synchronize(this.RatingVotingId, con, tran);
		}

		protected override void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
			BXTagCachingHelper.PrepareForTagCaching(scope, filter);
		}

		/// <summary>
		/// Adds the tags that BXTagCachingHelper gives for a Create operation on this vote. A null
		/// scope is ignored.
		/// </summary>
		public override void PrepareForTagCaching(BXTagCachingScope scope)
		{
			if (scope != null)
				scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(BaseOperation.Create, this));
		}
		protected override IEnumerable<string> CreateTagsForOperation(BXEntity.BaseOperation operation)
		{
			return BXTagCachingHelper.CreateTagsForOperation(operation, this);

		}
		#endregion

		/// <summary>
		/// A new vote gets the current UTC time as its creation time. Callers can replace it
		/// through CreatedUtc.
		/// </summary>
		public BXRatingVote()
		{
			this.CreatedUtc = DateTime.UtcNow;
		}

		#region [Property Accessors] Id
		public int Id
		{
			get { return GetValueOrDefault<int>("Id", 0); }
			// Ids of zero or below are stored as 0; for example, -5 becomes 0.
			set { this.SetValue("Id", value > 0 ? value : 0); }
		}

		#endregion
		#region [Property Accessors] RatingVotingId
		public int RatingVotingId
		{
			get { return GetValueOrDefault<int>("RatingVotingId", 0); }
			set
			{
				// Assigning the same id returns at once. A different id removes the "RatingVoting"
				// entry from values, so a joined voting loaded for the old id is not paired with
				// the new one.
				if (this.RatingVotingId == value)
					return;
				this.SetValue("RatingVotingId", value > 0 ? value : 0);
				this.values.Remove("RatingVoting");
			}
		}

		#endregion
		#region [Entity Reference Accessors] RatingVoting
		/// <summary>
		/// Joined through RatingVotingId to the ID column of BXRating, as declared in Scheme under
		/// alias RVV.
		/// </summary>
		public BXRating RatingVoting
		{
			get { return GetJoinedEntity<BXRating, BXRatingCollection, BXRating.Scheme>("RatingVoting", "RatingVoting", "RatingVotingId"); }
		}
		#endregion

		#region Value
		public double Value
		{
			get { return this.GetValueOrDefault("Value", 0d); }
			set { this.SetValue("Value", value); }
		}
		#endregion

		#region Active
		public bool Active
		{
			// A vote with no stored Active value counts as active.
			get { return this.GetValueOrDefault("Active", true); }
			set { this.SetValue("Active", value); }
		}
		#endregion

		#region CreatedUtc
		public DateTime CreatedUtc
		{
			// The stored time is read as DateTimeKind.Utc.
			get { return this.GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			set { this.SetValue("CreatedUtc", value); }
		}
		#endregion

		#region [Property Accessors] UserId
		public int UserId
		{
			get { return GetValueOrDefault<int>("UserId", 0); }
			set
			{
				// Works like RatingVotingId: an unchanged id leaves the cached "User" entry, and a
				// changed id removes it. Values of zero or below are stored as 0.
				if (this.UserId == value)
					return;
				this.SetValue("UserId", value > 0 ? value : 0);
				this.values.Remove("User");
			}
		}

		#endregion
		#region [Entity Reference Accessors] User
		public BXUser User
		{
			get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("User", "User", "UserId"); }
		}
		#endregion

		#region UserIP
		public string UserIP
		{
			get { return this.GetValueOrDefault("UserIP", string.Empty); }
			set { this.SetValue("UserIP", value); }
		}
		#endregion

		#region XmlId
		public string XmlId
		{
			get { return this.GetValueOrDefault("XmlId", string.Empty); }
			set { this.SetValue("XmlId", value); }
		}	
		#endregion

		/// <summary>
		/// Opens its own connection and runs RatingVote_Count with both ids. Convert.ToInt32 turns
		/// a null scalar into 0.
		/// </summary>
		public static int GetUserVotesCount(int userId, int ratingVotingId)
		{
			BXSqlConnection con = null;
			try
			{
				con = new BXSqlConnection();
				con.Open();
				using (var cmd = new BXSqlCommand())
				{
					cmd.Connection = con;
					cmd.CommandText = "RatingVote_Count";
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.AddParameter("@UserId", SqlDbType.Int, userId);
					cmd.AddParameter("@RatingVotingId", SqlDbType.Int, ratingVotingId);
					return Convert.ToInt32(cmd.ExecuteScalar());
				}
			}
			finally
			{
				// The connection is closed only if it reached the Open state, so a failed Open
				// does not lead to a second error here.
				if (con != null && con.State == ConnectionState.Open)
					con.Close();
			}
		}

		/// <summary>
		/// Ids of zero or below return without running RatingVote_Delete. The command joins the
		/// caller's transaction through InTransaction, so the deletion commits or rolls back with
		/// the caller's work.
		/// </summary>
		public static void Delete(int ratingVotingId, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (ratingVotingId <= 0)
				return;
			using (var cmd = new BXSqlCommand("RatingVote_Delete", CommandType.StoredProcedure).InTransaction(tran))
			{
				cmd.AddParameter("@RatingVotingId", SqlDbType.Int, ratingVotingId);
				cmd.ExecuteNonQuery();
			}
		}

		#region [Scheme] Definition of scheme
		/// <summary>
		/// The static constructor registers the table b_RatingVote with alias RV, maps the Id
		/// property to the ID column, and declares the RatingVoting and User references as joins
		/// from RatingVotingId and UserId to the ID column under aliases RVV and RVU.
		/// </summary>
		public class Scheme : BXScheme<BXRatingVote.Scheme>
		{
			static Scheme()
			{
				// Table name and alias
				SetTable("b_RatingVote", "RV");

				// Fields
				// Id
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));

				// RatingVotingId
				AddField("RatingVotingId", new BXTableField("RatingVotingId", SqlDbType.Int, false));

				// Value
				AddField("Value", new BXTableField("Value", SqlDbType.Float, 53, false, 0d));

				// Active
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));

				// CreatedUtc
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));

				// UserId
				AddField("UserId", new BXTableField("UserId", SqlDbType.Int, false));

				// UserIP
				AddField("UserIP", new BXTableField("UserIP", SqlDbType.VarChar, 64, true));

				// XmlId
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

				// Entity References
				// RatingVoting
				AddField("RatingVoting", new BXSchemeField("RatingVoting", typeof(BXRating), new BXSchemeFieldBase.BXAssignField(SelectField("RatingVotingId"), "ID", "RVV", false)));

				// User
				AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("UserId"), "ID", "RVU", false)));
			}

			#region [Schema Accessors] Id
			public BXSchemeFieldBase Id
			{
				get { return this.GetField("Id"); }
			}
			#endregion
			#region [Schema Accessors] RatingVotingId
			public BXSchemeFieldBase RatingVotingId
			{
				get { return this.GetField("RatingVotingId"); }
			}
			#endregion
			#region [Schema Reference Accessors] RatingVoting
			/// <summary>
			/// Returns the joined voting's scheme, read through the "RatingVoting" scheme field, so
			/// that queries can reach the voting's columns.
			/// </summary>
			public BXRating.Scheme RatingVoting
			{
				get { return (BXRating.Scheme)((BXSchemeField)this.GetField("RatingVoting")).Scheme; }
			}
			#endregion
			#region [Schema Accessors] Value
			public BXSchemeFieldBase Value
			{
				get { return this.GetField("Value"); }
			}
			#endregion
			#region [Schema Accessors] Active
			public BXSchemeFieldBase Active
			{
				get { return this.GetField("Active"); }
			}
			#endregion
			#region [Schema Accessors] CreatedUtc
			public BXSchemeFieldBase CreatedUtc
			{
				get { return this.GetField("CreatedUtc"); }
			}
			#endregion
			#region [Schema Accessors] UserId
			public BXSchemeFieldBase UserId
			{
				get { return this.GetField("UserId"); }
			}
			#endregion
			#region [Schema Reference Accessors] User
			/// <summary>
			/// Returns the joined user's scheme in the same way, through the "User" field.
			/// </summary>
			public BXUser.Scheme User
			{
				get { return (BXUser.Scheme)((BXSchemeField)this.GetField("User")).Scheme; }
			}
			#endregion
			#region [Schema Accessors] UserIP
			public BXSchemeFieldBase UserIP
			{
				get { return this.GetField("UserIP"); }
			}
			#endregion
			#region [Schema Accessors] XmlId
			public BXSchemeFieldBase XmlId
			{
				get { return this.GetField("XmlId"); }
			}
			#endregion
		}
		#endregion
	}
}
