/*
 * Holds a user account as a BXEntity whose properties read and write values by name through
 * GetValue and SetValue. The names, columns and SQL types of b_Users are declared once in the
 * nested Scheme, so the property names must match the names Scheme passes to AddField. The
 * MembershipUser property builds a membership view from the current values, and a constructor
 * fills a new entity from one. Role queries go to BXRoleManager by UserId, and AddToRole sends the
 * login and provider name instead.
 */
using System;
using System.Data;
using System.Web.Security;

using Nordenex.DataLayer;
using Nordenex.Main;
using Nordenex.Services;

namespace Nordenex.Security
{
	/// <summary>
	/// A user account of the site: login name and membership provider, contact and profile data,
	/// and the account state the membership API reads.
	/// </summary>
	public class BXUser : BXEntity<BXUser, BXUserCollection, BXUser.Scheme>
	{
		#region Fields

		/// <summary>
		/// There is no public setter; the MembershipUser constructor sets the value through
		/// SetValue.
		/// </summary>
		public int UserId
		{
			get { return GetValue<int>("UserId"); }
		}

		public string UserName
		{
			get { return GetValue<string>("UserName"); }
			set { SetValue("UserName", value); }
		}

		public string ProviderName
		{
			get { return GetValue<string>("ProviderName"); }
			set { SetValue("ProviderName", value); }
		}

		public string Email
		{
			get { return GetValue<string>("Email"); }
			set { SetValue("Email", value); }
		}

		public string FirstName
		{
			get { return GetValue<string>("FirstName"); }
			set { SetValue("FirstName", value); }
		}

		public string SecondName
		{
			get { return GetValue<string>("SecondName"); }
			set { SetValue("SecondName", value); }
		}

		public string LastName
		{
			get { return GetValue<string>("LastName"); }
			set { SetValue("LastName", value); }
		}

		public string DisplayName
		{
			get { return GetValue<string>("DisplayName"); }
			set { SetValue("DisplayName", value); }
		}

		/// <summary>
		/// The setter stores null for DateTime.MinValue, so a default DateTime clears the column
		/// instead of writing year 1, which SQL DATETIME can't hold. LastLoginDate and
		/// LastActivityDate follow the same rule.
		/// </summary>
		public DateTime BirthdayDate
		{
			get { return GetValue<DateTime>("BirthdayDate"); }
			set { SetValue("BirthdayDate", value != DateTime.MinValue ? (object)value : null); }
		}

		public BXUserGender Gender
		{
			// Gender is stored as an int, and the cast back to BXUserGender does not check that
			// the number is a defined member.
			get { return (BXUserGender)GetValue<int>("Gender"); }
			set { SetValue("Gender", (int)value); }
		}

		public string SiteId
		{
			get { return GetValue<string>("SiteId"); }
			set { SetValue("SiteId", value); }
		}

		public string Comment
		{
			get { return GetValue<string>("Comment"); }
			set { SetValue("Comment", value); }
		}

		public string PasswordQuestion
		{
			get { return GetValue<string>("PasswordQuestion"); }
			set { SetValue("PasswordQuestion", value); }
		}

		public bool IsApproved
		{
			get { return GetValue<bool>("IsApproved"); }
			set { SetValue("IsApproved", value); }
		}

		public bool IsLockedOut
		{
			get { return GetValue<bool>("IsLockedOut"); }
			set { SetValue("IsLockedOut", value); }
		}

		/// <summary>
		/// There is no setter; Scheme gives this field a function that returns DateTime.Now.
		/// </summary>
		public DateTime CreationDate
		{
			get { return GetValue<DateTime>("CreationDate"); }
		}

		public DateTime LastLoginDate
		{
			get { return GetValue<DateTime>("LastLoginDate"); }
			set { SetValue("LastLoginDate", value != DateTime.MinValue ? (object)value : null); }
		}

		public DateTime LastActivityDate
		{
			get { return GetValue<DateTime>("LastActivityDate"); }
			set { SetValue("LastActivityDate", value != DateTime.MinValue ? (object)value : null); }
		}

		/// <summary>
		/// This date and LastLockoutDate are read-only here. BXUserManager writes them with SQL
		/// updates in SetPassword and CheckSecret.
		/// </summary>
		public DateTime LastPasswordChangedDate
		{
			get { return GetValue<DateTime>("LastPasswordChangedDate"); }
		}

		public DateTime LastLockoutDate
		{
			get { return GetValue<DateTime>("LastLockoutDate"); }
		}

		/// <summary>
		/// The account as the membership API sees it.
		/// </summary>
		public MembershipUser MembershipUser
		{
			get
			{
				// A new MembershipUser is built on every read from the current values, so changes
				// made to it don't reach this entity. UserId goes in as the provider key, which
				// the other constructor casts back to int.
				return new MembershipUser(
					ProviderName, UserName, UserId, Email, PasswordQuestion, Comment, IsApproved, IsLockedOut,
					CreationDate, LastLoginDate, LastActivityDate, LastPasswordChangedDate, LastLockoutDate);
			}
		}

		#endregion

		#region Constructors

		public BXUser()
		{
		}

		/// <summary>
		/// Builds the user from a membership user; the provider key is the user id.
		/// </summary>
		public BXUser(MembershipUser user)
		{
			if (user == null)
				throw new ArgumentNullException("user");

			// ProviderUserKey is cast straight to int, so a key of another type throws
			// InvalidCastException. The id goes through SetValue because UserId has no setter.
			SetValue("UserId", (int)user.ProviderUserKey);
			// Only these fields are copied; the password question, lock state and the creation,
			// password and lockout dates keep their defaults.
			UserName = user.UserName;
			ProviderName = user.ProviderName;
			Email = user.Email;
			Comment = user.Comment;
			IsApproved = user.IsApproved;
			LastLoginDate = user.LastLoginDate;
			LastActivityDate = user.LastActivityDate;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Display name when set; otherwise first and last name; otherwise the login name.
		/// </summary>
		public string GetDisplayName()
		{
			// String.Concat treats null as empty, so null first and last names give " ", which
			// trims to empty and falls back to UserName; when only one name is set, the trim
			// removes the extra space.
			if (!String.IsNullOrEmpty(DisplayName))
				return DisplayName;
			string fullName = String.Concat(FirstName, " ", LastName).Trim();
			return fullName.Length > 0 ? fullName : UserName;
		}

		/// <summary>
		/// Roles given to this user directly.
		/// </summary>
		public BXRoleCollection GetRoles()
		{
			// false asks only for roles given directly, while IsInRole passes true to include
			// contained roles.
			return BXRoleManager.GetRolesForUser(UserId, false);
		}

		/// <summary>
		/// True when the user holds one of the roles, given to him or contained in those he holds;
		/// names compare without regard to case.
		/// </summary>
		public bool IsInRole(string[] roleNames)
		{
			// A null or empty array returns false without a database call.
			if (roleNames == null || roleNames.Length == 0)
				return false;
			// Each role in the expanded list is compared with each name by ordinal comparison
			// ignoring case, and the loop stops at the first match.
			foreach (BXRole role in BXRoleManager.GetRolesForUser(UserId, true))
				foreach (string roleName in roleNames)
					if (string.Equals(role.RoleName, roleName, StringComparison.OrdinalIgnoreCase))
						return true;
			return false;
		}

		public void AddToRole(string roleName)
		{
			AddToRole(roleName, null, null);
		}

		/// <summary>
		/// Gives the user the role, for the period when one is given.
		/// </summary>
		public void AddToRole(string roleName, DateTime? activeFrom, DateTime? activeTo)
		{
			// The role is given by UserName and ProviderName, not by UserId.
			BXRoleManager.AddUserToRole(UserName, ProviderName, roleName, activeFrom, activeTo);
		}

		/// <summary>
		/// Key under which the custom fields of users are kept.
		/// </summary>
		public static string GetCustomFieldsKey()
		{
			// CustomFieldsKey returns this same constant, so static callers and entity instances
			// use one key.
			return "USER";
		}

		protected override string CustomFieldsKey
		{
			get { return GetCustomFieldsKey(); }
		}

		/// <summary>
		/// Type description of users for promotions.
		/// </summary>
		public static BXTypeInfo GetTypeInfo()
		{
			return new BXTypeInfo(typeof(BXUser).FullName, BXMain.GetModuleMessage("User.TypeDescription", false));
		}

		#endregion

		#region Base fields overrides

		public override string ModuleId
		{
			get { return BXMain.GetModuleId(); }
		}

		public override string EntityId
		{
			get { return "User"; }
		}

		#endregion

		#region Database scheme

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// The table is b_Users with alias "u". Each AddField below maps a property name
				// used by GetValue and SetValue to its column, and the names must match exactly.
				SetTable("b_Users", "u");

				AddField("UserId", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("UserName", new BXTableField("UserName", SqlDbType.NVarChar, 255, false));
				AddField("ProviderName", new BXTableField("ProviderName", SqlDbType.NVarChar, 255, false));
				AddField("Email", new BXTableField("Email", SqlDbType.NVarChar, 255, true));
				AddField("FirstName", new BXTableField("FirstName", SqlDbType.NVarChar, 255, true));
				AddField("SecondName", new BXTableField("SecondName", SqlDbType.NVarChar, 255, true));
				AddField("LastName", new BXTableField("LastName", SqlDbType.NVarChar, 255, true));
				AddField("DisplayName", new BXTableField("DisplayName", SqlDbType.NVarChar, 255, true));
				AddField("BirthdayDate", new BXTableField("BirthdayDate", SqlDbType.DateTime, true));
				AddField("Gender", new BXTableField("Gender", SqlDbType.Int, false, 0));
				// SiteId maps to column SiteID as VarChar of size 50, unlike the NVarChar text
				// fields.
				AddField("SiteId", new BXTableField("SiteID", SqlDbType.VarChar, 50, true));
				AddField("Comment", new BXTableField("Comment", SqlDbType.NVarChar, 0, true));
				AddField("PasswordQuestion", new BXTableField("PasswordQuestion", SqlDbType.NVarChar, 255, true));
				AddField("IsApproved", new BXTableField("IsApproved", SqlDbType.Bit, false, true));
				AddField("IsLockedOut", new BXTableField("IsLockedOut", SqlDbType.Bit, false, false));
				// This default uses DateTime.Now, the local time of the web server, while
				// BXUserManager stamps its other dates with the database's GETDATE().
				AddField("CreationDate", new BXTableField("CreationDate", SqlDbType.DateTime, false, x => (DateTime.Now)));
				AddField("LastLoginDate", new BXTableField("LastLoginDate", SqlDbType.DateTime, true));
				AddField("LastActivityDate", new BXTableField("LastActivityDate", SqlDbType.DateTime, true));
				AddField("LastPasswordChangedDate", new BXTableField("LastPasswordChangedDate", SqlDbType.DateTime, true));
				AddField("LastLockoutDate", new BXTableField("LastLockoutDate", SqlDbType.DateTime, true));
			}

			/// <summary>
			/// Only seven fields get typed accessors, and these are the ones filters such as
			/// BXUser.Fields.UserName use; the other fields are reached by name through GetField.
			/// </summary>
			public BXSchemeFieldBase UserId { get { return GetField("UserId"); } }
			public BXSchemeFieldBase UserName { get { return GetField("UserName"); } }
			public BXSchemeFieldBase ProviderName { get { return GetField("ProviderName"); } }
			public BXSchemeFieldBase Email { get { return GetField("Email"); } }
			public BXSchemeFieldBase FirstName { get { return GetField("FirstName"); } }
			public BXSchemeFieldBase LastName { get { return GetField("LastName"); } }
			public BXSchemeFieldBase DisplayName { get { return GetField("DisplayName"); } }
		}

		#endregion
	}
}
