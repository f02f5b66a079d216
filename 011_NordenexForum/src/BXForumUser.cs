/*
 * Holds a user's forum profile (post count, signature and own-post notification flag) in
 * b_ForumUser, keyed by the same ID as the user it joins to, plus a calculated count of that
 * user's forum subscriptions. PublicFacade connects the record to user profile editing: Init loads
 * the record or creates an empty one, and Save gives a new record the user's ID and then saves it,
 * inside a transaction when one is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nordenex.DataLayer;
using Nordenex.Services.Text;
using Nordenex.Services.User;
using Nordenex.Security;
using Nordenex.Modules;

namespace Nordenex.Forum
{
	public class BXForumUser : BXEntity<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>
	{
		public BXForumUser()
		{
		}

		public BXForumUser(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}

		#region Overrides

		public override string ModuleId
		{
			get
			{
				return BXForumModuleConfiguration.Id;
			}
		}

		public override string EntityId
		{
			get
			{
				return "ForumUser";
			}
		}
		#endregion

		public int Id
		{
			get
			{
				return GetValue<int>("Id");
			}
			set
			{
				// Changing the key is allowed only before the first save. Dropping the cached
				// "User" value makes the next User read join on the new ID.
				if (IsNew == false)
					throw new InvalidOperationException("Id can be set for new entities only.");

				SetValue("Id", value);
				Values.Remove("User"); //reset joined value
			}
		}

		public int Posts
		{
			get
			{
				return GetValue<int>("Posts");
			}
			set
			{
				SetValue("Posts", value);
			}
		}

		public string Signature
		{
			get
			{
				// Read through the text encoder, while the setter stores the value as given.
				return TextEncoder.Encode(GetValue<string>("Signature"));
			}
			set
			{
				SetValue("Signature", value);
			}
		}

		/// <summary>
		/// Specifies whether a user will receive notification, when he's posting to his own topic.
		/// </summary>
		public bool OwnPostNotification
		{
			get
			{
				return GetValue<bool>("OwnPostNotification");
			}
			set
			{
				SetValue("OwnPostNotification", value);
			}
		}

		/// <summary>
		/// Returns a joined BXUser object.
		/// </summary>
		public Security.BXUser User
		{
			get
			{
				return GetJoinedEntity<Security.BXUser, Security.BXUserCollection, Security.BXUser.Scheme>("User", "User", "Id");
			}
		}

		/// <summary>
		/// Calculated field
		/// </summary>
		public int SubscriptionsCount
		{
			get
			{
				return GetValue<int>("SubscriptionsCount");
			}
		}

		#region Scheme definition

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_ForumUser", "FU");

				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, false));
				AddField("Posts", new BXTableField("Posts", SqlDbType.Int, false, 0));
				AddField("Signature", new BXTableField("Signature", SqlDbType.NVarChar, 400, true));
				AddField("OwnPostNotification", new BXTableField("OwnPostNotification", SqlDbType.Bit, false, false));

				AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "ID", "FU", false)));

				// Both delegates use a subquery counting b_ForumSubscription rows whose
				// SubscriberId equals FU.ID, correlated through the alias set by SetTable. The
				// first delegate builds a filter condition for the given operator and value; the
				// second builds the select column named SubscriptionsCount.
				AddField("SubscriptionsCount", new BXCalculatedField(
					"SubscriptionsCount",
					SqlDbType.Int,
					delegate(BXSqlFilterOperators operation, object value)
					{
						List<System.Data.SqlClient.SqlParameter> parameters = new List<System.Data.SqlClient.SqlParameter>();
						string sql = BXFilterItem.BuildCustomString(
							string.Format("( SELECT COUNT(*) from b_ForumSubscription WHERE SubscriberId = FU.ID )", value.ToString()),
							SqlDbType.Int, operation, value, "SubscriptionsCount", parameters);
						return new KeyValuePair<string, System.Data.SqlClient.SqlParameter[]>(sql, parameters.ToArray());
					},
					null,
					delegate()
					{
						List<System.Data.SqlClient.SqlParameter> parameters = new List<System.Data.SqlClient.SqlParameter>();
						string sql = string.Format("( SELECT COUNT(*) from b_ForumSubscription WHERE SubscriberId = FU.ID ) AS SubscriptionsCount");
						return new KeyValuePair<string, System.Data.SqlClient.SqlParameter[]>(sql, parameters.ToArray());
					}
				));
			}

			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			public BXSchemeFieldBase Posts { get { return GetField("Posts"); } }
			public BXSchemeFieldBase Signature { get { return GetField("Signature"); } }
			public BXSchemeFieldBase Subscriptions { get { return GetField("Subscriptions"); } }
			public BXSchemeFieldBase OwnPostNotification { get { return GetField("OwnPostNotification"); } }
			public Security.BXUser.Scheme User { get { return ((BXSchemeField)GetField("User")).Scheme as Security.BXUser.Scheme; } }
			public BXSchemeFieldBase SubscriptionsCount { get { return GetField("SubscriptionsCount"); } }
		}

		#endregion

		#region Public facade

		public class PublicFacade : BXUserProfilePublicFacade
		{
			private BXForumUser _user;

			public BXForumUser ForumUser
			{
				get
				{
					return _user;
				}
			}

			public override void Init()
			{
				// A saved user gets its existing forum record, loaded with the empty text encoder.
				// A new user or a missing record yields a fresh entity, so ForumUser is not null
				// after Init.
				_user = (User != null && !User.IsNew
					? BXEntity<BXForumUser, BXForumUserCollection, Scheme>.GetById(User.UserId, BXTextEncoder.EmptyTextEncoder)
					: null);
				_user = _user ?? new BXForumUser(BXTextEncoder.EmptyTextEncoder);
			}

			public override void Save(BXSqlTransaction transaction)
			{
				// A record cannot be saved without a saved user to key it to.
				if(User == null || User.UserId <= 0)
				{
					throw new InvalidOperationException("User is not defined!");
				}
				if(_user.IsNew)
				{
					//page stores element with '0' userId by default
					_user.Id = User.UserId;
				}
				// Uses the transaction's connection when a transaction is given, so the save joins
				// it.
				_user.Save((transaction != null) ? transaction.Connection : null, transaction);
			}
		}

		#endregion

	}
}
