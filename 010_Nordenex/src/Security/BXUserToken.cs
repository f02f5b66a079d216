using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.Security
{
	/// <summary>
	/// A random token issued to a user, with a type, an expiry and optional info.
	/// </summary>
	public class BXUserToken : BXEntity<BXUserToken, BXUserTokenCollection, BXUserToken.Scheme>
	{
		#region Fields
		
		/// <summary>
		/// Gets a value representing unique user token primary key.
		/// </summary>
		public int Id
		{
			get { return GetValue<int>("Id"); }
		}
		
		/// <summary>
		/// Gets or sets a value representing user primary key.
		/// </summary>
		public int UserId
		{
			get { return GetValue<int>("UserId"); }
			set
			{
				SetValue("UserId", value);
				// Drops the cached joined user so that User loads again for the new id.
				Values.Remove("User");
			}
		}


		/// <summary>
		/// Gets or sets a value representing token type.
		/// </summary>
		public BXUserTokenType Type
		{
			get { return GetValue<BXUserTokenType>("Type"); }
			set { SetValue("Type", value); }
		}
		
		/// <summary>
		/// Gets or sets a value representing token.
		/// </summary>
		public string Token
		{
			get { return GetValue<string>("Token"); }
			set { SetValue("Token", value); }
		}

		/// <summary>
		/// Gets or sets a value representing token creation date (in coordinated universal time (UTC)).
		/// </summary>
		public DateTime DateCreatedUtc
		{
			get { return GetDateTime("DateCreatedUtc", DateTimeKind.Utc); }
			// DateTime.MinValue is stored as null.
			private set { SetValue("DateCreatedUtc", value != DateTime.MinValue ? (object)value : null); }
		}

		/// <summary>
		/// Gets or sets a value representing token creation date (in local time).
		/// </summary>
		public DateTime DateCreated
		{
			get
			{
				DateTime created = GetDateTime("DateCreatedUtc", DateTimeKind.Utc);
				return created != DateTime.MinValue ? created.ToLocalTime() : DateTime.MinValue;
			}
			// Local time is converted to UTC before storing, and MinValue clears the stored value.
			set { SetValue("DateCreatedUtc", value != DateTime.MinValue ? (object)value.ToUniversalTime() : null); }
		}

		/// <summary>
		/// Gets a value representing token expiration date (in coordinated universal time (UTC)).
		/// </summary>
		public DateTime DateExpiresUtc
		{
			get { return GetDateTime("DateExpiresUtc", DateTimeKind.Utc); }
			private set { SetValue("DateExpiresUtc", value != DateTime.MinValue ? (object)value : null); }
		}

		/// <summary>
		/// Gets a value representing token expiration date (in local time).
		/// </summary>
		public DateTime DateExpires
		{
			get
			{
				DateTime expires = GetDateTime("DateExpiresUtc", DateTimeKind.Utc);
				return expires != DateTime.MinValue ? expires.ToLocalTime() : DateTime.MinValue;
			}
			set { SetValue("DateExpiresUtc", value != DateTime.MinValue ? (object)value.ToUniversalTime() : null); }
		}
		
		/// <summary>
		/// Gets or sets a value representing token additional information.
		/// </summary>
		public string Info
		{
			get { return GetValue<string>("Info"); }
			set { SetValue("Info", value); }
		}
		
		/// <summary>
		/// Gets a value representing user owner.
		/// </summary>
		public BXUser User
		{
			get
			{
				// A UserId of zero or less gives null without querying.
				return
					UserId <= 0
						? null
						: GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("User", "User", "UserId");
			}
		}
		#endregion

		#region Constructors
		
		/// <summary>
		/// Initializes a new instance of the <see cref="BXUserToken"/> class.
		/// </summary>
		public BXUserToken()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXUserToken"/> class with a specified text encoder.
		/// </summary>
		/// <param name="textEncoder">Text encoder</param>
		public BXUserToken(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}
		#endregion

		#region Methods
		
		/// <summary>
		/// Creates a new unique token and saves it in the DB.
		/// </summary>
		/// <param name="userId">The user identifier</param>
		/// <param name="tokenType">The type of token</param>
		/// <param name="valid">The token valid time (from created date)</param>
		/// <param name="info">The additional information</param>
		/// <param name="tran">The native sql transaction</param>
		public static string RegisterToken(int userId, BXUserTokenType tokenType, TimeSpan valid, string info, BXSqlTransaction tran)
		{
			string token = GenerateToken();
			// Both times are UTC, and expiry is creation plus valid: a valid of one hour from
			// 10:00 gives 11:00. A null tran saves without a given connection.
			DateTime created = DateTime.UtcNow;
			BXUserToken userToken = new BXUserToken
			{
				UserId = userId,
				Type = tokenType,
				Token = token, 
				DateCreatedUtc = created,
				DateExpiresUtc = created + valid,
				Info = info
			};
			userToken.Save(tran != null ? tran.Connection : null, tran);
			return token;
		}

		/// <summary>
		/// Generates a new unique token.
		/// </summary>
		/// <returns>Returns a generated unique token</returns>
		public static string GenerateToken()
		{
			return GenerateToken(16);
		}

		/// <summary>
		/// Generates a new unique token.
		/// </summary>
		/// <returns>Returns a generated unique token</returns>
		public static string GenerateToken(int bytes)
		{
			// GetNonZeroBytes keeps every byte in 1..255, and each byte prints as one or two hex
			// digits without padding. So 16 bytes give 16 to 32 characters, and more than 64 bytes
			// can exceed the 128-character Token column.
			byte[] buffer = new byte[bytes];
			StringBuilder token = new StringBuilder(bytes * 2);
			RandomNumberGenerator.Create().GetNonZeroBytes(buffer);
			foreach (byte ch in buffer)
			{
				token.Append(ch.ToString("x"));
			}
			return token.ToString();
		}
		#endregion

		
		#region Base fields overrides
		
		/// <summary>
		/// Gets an identificator of the module, the entity belongs to.
		/// </summary>
		public override string ModuleId
		{
			get { return Nordenex.Main.BXMain.GetModuleId(); }
		}

		/// <summary>
		/// Gets an internal collection entity identificator.
		/// </summary>
		public override string EntityId
		{
			get { return "UserToken"; }
		}
		#endregion
		
		#region Database scheme
		/// <summary>
		/// Provides access to the database fields.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_UserToken", "ut");

				AddField("Id", new BXTableField("Id", SqlDbType.Int, 0, false, true, true));
				AddField("UserId", new BXTableField("UserId", SqlDbType.Int, false));
				AddField("Token", new BXTableField("Token", SqlDbType.VarChar, 128, false));
				AddField("Type", new BXTableField("Type", SqlDbType.Int, false));
				// The lambda supplies the current UTC time for DateCreatedUtc.
				AddField("DateCreatedUtc", new BXTableField("DateCreatedUtc", SqlDbType.DateTime, false, x => (DateTime.UtcNow)));
				AddField("DateExpiresUtc", new BXTableField("DateExpiresUtc", SqlDbType.DateTime, false));
				AddField("Info", new BXTableField("Info", SqlDbType.NVarChar, 0, true));
				// This is a left join, so tokens whose user row is missing are still selected.
				AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeField.BXAssignField(
					   SelectField("UserId"), BXUser.Fields.UserId.Name, "u", false, BXSchemeJoinType.Left)));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }

			public BXSchemeFieldBase UserId { get { return GetField("UserId"); } }

			public BXSchemeFieldBase Token { get { return GetField("Token"); } }

			public BXSchemeFieldBase Type { get { return GetField("Type"); } }

			public BXSchemeFieldBase DateCreatedUtc { get { return GetField("DateCreatedUtc"); } }

			public BXSchemeFieldBase DateExpiresUtc { get { return GetField("DateExpiresUtc"); } }

			public BXSchemeFieldBase Info { get { return GetField("Info"); } }

			public BXUser.Scheme User { get { return ((BXUser.Scheme)((BXSchemeField)GetField("User")).Scheme); } }
		}
		#endregion
	}
}
