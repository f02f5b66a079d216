/*
 * Adapts the ASP.NET membership provider contract to BXUserManager. Initialize reads the
 * provider's configuration attributes into private fields, and the overridden properties hand
 * those fields to the membership framework, so Initialize must run before the properties mean
 * anything. Initialize validates the attributes as it goes: the strength regex must parse, the
 * non-alphanumeric minimum may not exceed the length minimum, the named connection string must
 * resolve, and any leftover attribute is rejected. Most user operations look the user up by name,
 * then delegate to BXUserManager by user id, returning null or false when no user matches.
 * Listing, searching and password retrieval throw NotSupportedException.
 */
using System;
using System.Configuration;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Text.RegularExpressions;

namespace Nordenex.Security
{
	/// <summary>
	/// The hosting permission is demanded at the minimal level, both from callers that link to this
	/// type and from classes that inherit it.
	/// </summary>
	[System.Web.AspNetHostingPermission(System.Security.Permissions.SecurityAction.LinkDemand, Level=AspNetHostingPermissionLevel.Minimal)]
	[System.Web.AspNetHostingPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, Level=AspNetHostingPermissionLevel.Minimal)]
	public class BXSqlMembershipProvider : MembershipProvider
	{
		private const int PASSWORD_SIZE = 8;
		private const int CHECKWORD_SIZE = 8;

		private int commandTimeout;
		private bool enablePasswordReset;
		private bool enablePasswordRetrieval;
		private int maxInvalidPasswordAttempts;
		private int minRequiredNonalphanumericCharacters;
		private int minRequiredPasswordLength;
		private int passwordAttemptWindow;
		private MembershipPasswordFormat passwordFormat;
		private string passwordStrengthRegularExpression;
		private bool requiresQuestionAndAnswer;
		private bool requiresCheckWord;
		private int checkWordAttemptWindow;
		private bool requiresUniqueEmail;
		/// <summary>
		/// Set in Initialize from the connection string entry named by the connectionStringName
		/// attribute.
		/// </summary>
		private string sqlConnectionString;
		private int cacheTimeout;

		private int CommandTimeout
		{
			get
			{
				return commandTimeout;
			}
		}

		public override bool EnablePasswordReset
		{
			get
			{
				return enablePasswordReset;
			}
		}

		public override bool EnablePasswordRetrieval
		{
			get
			{
				return enablePasswordRetrieval;
			}
		}

		public override int MaxInvalidPasswordAttempts
		{
			get
			{
				return maxInvalidPasswordAttempts;
			}
		}

		public override string PasswordStrengthRegularExpression
		{
			get
			{
				return passwordStrengthRegularExpression;
			}
		}

		public override int MinRequiredNonAlphanumericCharacters
		{
			get
			{
				return minRequiredNonalphanumericCharacters;
			}
		}

		public override int MinRequiredPasswordLength
		{
			get
			{
				return minRequiredPasswordLength;
			}
		}

		public override int PasswordAttemptWindow
		{
			get
			{
				return passwordAttemptWindow;
			}
		}

		public override MembershipPasswordFormat PasswordFormat
		{
			get
			{
				return passwordFormat;
			}
		}

		public override bool RequiresQuestionAndAnswer
		{
			get
			{
				return requiresQuestionAndAnswer;
			}
		}

		/// <summary>
		/// This is not part of MembershipProvider; it comes from the requiresCheckWord attribute,
		/// which defaults to true.
		/// </summary>
		public bool RequiresCheckWord
		{
			get
			{
				return requiresCheckWord;
			}
		}

		public int CheckWordAttemptWindow
		{
			get
			{
				return checkWordAttemptWindow;
			}
		}

		public override bool RequiresUniqueEmail
		{
			get
			{
				return requiresUniqueEmail;
			}
		}

		/// <summary>
		/// The name is fixed and the setter throws, so configuration cannot change it; Initialize
		/// removes the applicationName attribute without reading it.
		/// </summary>
		public override string ApplicationName
		{
			get
			{
				// No support for multiple applications.
				return "Nordenex";
			}
			set
			{
				throw new NotSupportedException("ApplicationName");
			}
		}

		public int CacheTimeout
		{
			get
			{
				return cacheTimeout;
			}
		}


		public BXSqlMembershipProvider()
		{
		}

		public override void Initialize(string name, NameValueCollection config)
		{
			if (config == null)
			{
				throw new ArgumentNullException("config");
			}
			if (String.IsNullOrEmpty(name))
			{
				name = "BXSqlMembershipProvider";
			}
			// The key is removed before it is added because NameValueCollection.Add appends to an
			// existing key's values instead of replacing them.
			if (String.IsNullOrEmpty(config["description"]))
			{
				config.Remove("description");
				config.Add("description", "BXSqlMembershipProvider description");
			}
			// The base call gets the full collection; the recognised keys are stripped only later,
			// so that the leftover check at the end sees just the unknown ones.
			base.Initialize(name, config);

			// Each numeric setting has a default used when the attribute is absent, for example 30
			// for commandTimeout; the last two arguments are passed through to BXParamUtility as
			// given.
			commandTimeout = BXParamUtility.GetIntValue(config, "commandTimeout", 30, true, 0);
			enablePasswordReset = BXParamUtility.GetBooleanValue(config, "enablePasswordReset", true);
			enablePasswordRetrieval = BXParamUtility.GetBooleanValue(config, "enablePasswordRetrieval", false);
			maxInvalidPasswordAttempts = BXParamUtility.GetIntValue(config, "maxInvalidPasswordAttempts", 5, false, 0);
			passwordAttemptWindow = BXParamUtility.GetIntValue(config, "passwordAttemptWindow", 10, false, 0);
			cacheTimeout = BXParamUtility.GetIntValue(config, "cacheTimeout", 20, false, 0);

			// A missing attribute becomes an empty string. A present one is trimmed, and if
			// anything remains it is compiled once just to prove it parses; the Regex is
			// discarded, and a parse error is rethrown as ProviderException wrapping the original.
			passwordStrengthRegularExpression = config["passwordStrengthRegularExpression"];
			if (passwordStrengthRegularExpression != null)
			{
				passwordStrengthRegularExpression = passwordStrengthRegularExpression.Trim();
				if (passwordStrengthRegularExpression.Length != 0)
				{
					try
					{
						new Regex(passwordStrengthRegularExpression);
					}
					catch (ArgumentException exception)
					{
						throw new ProviderException(exception.Message, exception);
					}
				}
			}
			else
			{
				passwordStrengthRegularExpression = string.Empty;
			}
			minRequiredNonalphanumericCharacters = BXParamUtility.GetIntValue(config, "minRequiredNonalphanumericCharacters", 1, true, 128);
			minRequiredPasswordLength = BXParamUtility.GetIntValue(config, "minRequiredPasswordLength", 7, false, 128);
			// With the defaults, 1 against 7 passes; setting minRequiredNonalphanumericCharacters
			// to 8 while the length minimum stays at 7 throws.
			if (minRequiredNonalphanumericCharacters > minRequiredPasswordLength)
			{
				throw new HttpException("MinRequiredNonalphanumericCharacters can not be more than MinRequiredPasswordLength");
			}
			// An absent attribute means Hashed. The match is exact and case-sensitive, so "hashed"
			// or "Encrypted" throws.
			string sPasswordFormat = config["passwordFormat"];
			if (sPasswordFormat == null)
			{
				// Hashed by default now
				sPasswordFormat = "Hashed";
			}
			switch (sPasswordFormat)
			{
				case "Clear":
					passwordFormat = MembershipPasswordFormat.Clear;
					break;
				case "Hashed":
					passwordFormat = MembershipPasswordFormat.Hashed;
					break;
				default:
					throw new ProviderException("Provider bad password format");
			}
			// Hashed passwords cannot be read back, so retrieval may be enabled only together with
			// Clear; the defaults (Hashed, retrieval false) pass.
			if (PasswordFormat == MembershipPasswordFormat.Hashed && EnablePasswordRetrieval)
			{
				throw new ProviderException("Provider can not retrieve hashed password");
			}
			// The attribute is required, and the entry it names must exist in the
			// connectionStrings section with a non-empty value.
			string connName = config["connectionStringName"];
			if ( connName == null || connName.Length < 1 )
			{
				throw new ProviderException("Connection name not specified");
			}
			ConnectionStringSettings conn = ConfigurationManager.ConnectionStrings[ connName ];
			if (conn == null || String.IsNullOrEmpty(conn.ConnectionString))
			{
				throw new ProviderException("Connection string cannot be blank.");
			}
			sqlConnectionString = conn.ConnectionString;
			requiresQuestionAndAnswer = BXParamUtility.GetBooleanValue(config, "requiresQuestionAndAnswer", false);
			requiresUniqueEmail = BXParamUtility.GetBooleanValue(config, "requiresUniqueEmail", true);
			requiresCheckWord = BXParamUtility.GetBooleanValue(config, "requiresCheckWord", true);
			checkWordAttemptWindow = BXParamUtility.GetIntValue(config, "checkWordAttemptWindow", 30, false, 0);
			// Every attribute read above, plus applicationName and name, is removed so that only
			// unknown keys remain for the check below.
			config.Remove("applicationName");
			config.Remove("connectionStringName");
			config.Remove("enablePasswordRetrieval");
			config.Remove("enablePasswordReset");
			config.Remove("requiresQuestionAndAnswer");
			config.Remove("requiresUniqueEmail");
			config.Remove("maxInvalidPasswordAttempts");
			config.Remove("passwordAttemptWindow");
			config.Remove("cacheTimeout");
			config.Remove("commandTimeout");
			config.Remove("passwordFormat");
			config.Remove("name");
			config.Remove("minRequiredPasswordLength");
			config.Remove("minRequiredNonalphanumericCharacters");
			config.Remove("passwordStrengthRegularExpression");
			config.Remove("requiresCheckWord");
			config.Remove("checkWordAttemptWindow");
			// Only the first leftover key is named in the exception, even when several remain.
			if (config.Count > 0)
			{
				string attribUnrecognized = config.GetKey(0);
				if (!String.IsNullOrEmpty(attribUnrecognized))
				{
					throw new ProviderException("Provider unrecognized attribute: " + attribUnrecognized);
				}
			}
		}

		#region IProviderMembership methods (mapping to BXUserManager)

		public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
		{
			BXUser user = BXUserManager.Create(username, null, password, email, passwordQuestion, passwordAnswer, isApproved, null, null, null, null, DateTime.MinValue, null, out status);
			// A refused user comes back as null, with the reason in status.
			return (user == null) ? null : user.MembershipUser;
		}

		/// <summary>
		/// An unknown name yields false without calling Delete; deleteAllRelatedData is not passed
		/// on.
		/// </summary>
		public override bool DeleteUser(string username, bool deleteAllRelatedData)
		{
			BXUser user = BXUserManager.GetByName(username, null, false);
			return (user == null) ? false : BXUserManager.Delete(user.UserId);
		}

		public override MembershipUser GetUser(string username, bool userIsOnline)
		{
			BXUser user = BXUserManager.GetByName(username, null, userIsOnline);
			return (user == null) ? null : user.MembershipUser;
		}

		/// <summary>
		/// The key is unboxed as int, so a key of any other type throws InvalidCastException and a
		/// null key throws NullReferenceException.
		/// </summary>
		public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
		{
			BXUser user = BXUserManager.GetById((int)providerUserKey, userIsOnline);
			return (user == null) ? null : user.MembershipUser;
		}

		public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
		{
			throw new NotSupportedException("GetAllUsers");
		}

		public override int GetNumberOfUsersOnline()
		{
			return BXUserManager.GetNumberOfUsersOnline();
		}

		public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
		{
			throw new NotSupportedException("FindUsersByEmail");
		}

		public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
		{
			throw new NotSupportedException("FindUsersByName");
		}

		/// <summary>
		/// Returns the name of the first match, or null when none matches; which user comes first
		/// among several depends on the order BXUserManager returns.
		/// </summary>
		public override string GetUserNameByEmail(string email)
		{
			BXUserCollection users = BXUserManager.GetUserNameByEmail(email);
			if (users.Count > 0)
				return users[0].UserName;
			return null;
		}

		public override string GetPassword(string username, string answer)
		{
			throw new NotSupportedException("GetPassword");
		}

		public override bool ChangePassword(string username, string oldPassword, string newPassword)
		{
			BXUser user = BXUserManager.GetByName(username, null, false);
			return (user == null) ? false : BXUserManager.ChangePassword(user.UserId, oldPassword, newPassword);
		}

		public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
		{
			BXUser user = BXUserManager.GetByName(username, null, false);
			return (user == null) ? false : BXUserManager.ChangePasswordQuestionAndAnswer(user.UserId, password, newPasswordQuestion, newPasswordAnswer);
		}

		/// <summary>
		/// Returns null for an unknown name; otherwise it returns whatever password string
		/// BXUserManager.ResetPassword produces.
		/// </summary>
		public override string ResetPassword(string username, string answer)
		{
			BXUser user = BXUserManager.GetByName(username, null, false);
			return (user == null) ? null : BXUserManager.ResetPassword(user.UserId, answer, null, null);
		}

		public override bool UnlockUser(string userName)
		{
			BXUser user = BXUserManager.GetByName(userName, null, false);
			return (user == null) ? false : BXUserManager.UnlockUser(user.UserId);
		}

		/// <summary>
		/// The MembershipUser is wrapped in a new BXUser before the update, so the changes reach
		/// storage only through BXUserManager.Update.
		/// </summary>
		public override void UpdateUser(MembershipUser user)
		{
			BXUser bxUser = new BXUser(user);
			BXUserManager.Update(bxUser);
		}

		/// <summary>
		/// The provider's own name is passed along with the credentials.
		/// </summary>
		public override bool ValidateUser(string username, string password)
		{
			return BXUserManager.ValidateUser(username, this.Name, password);
		}

		#endregion

		/// <summary>
		/// This overload takes no old password. Unlike the lookups above, it passes this.Name, and
		/// the lookup result goes straight to ChangeBuiltInPassword, so an unknown name reaches
		/// that method as null instead of stopping here.
		/// </summary>
		public bool ChangePassword(string username, string password)
		{
			return BXUserManager.ChangeBuiltInPassword(BXUserManager.GetByName(username, this.Name, false), password);
		}

	}
}
