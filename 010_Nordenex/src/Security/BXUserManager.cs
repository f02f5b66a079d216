using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Security;

using Nordenex.DataLayer;

namespace Nordenex.Security
{
	/// <summary>
	/// User accounts for the membership provider: look-up, creation and the password, which is kept
	/// in b_Users beside the user's fields (Password, PasswordSalt, PasswordFormat, PasswordAnswer,
	/// FailedPasswordAttemptCount, FailedPasswordAttemptWindowStart, CheckWord), out of the entity.
	/// The password rules are the settings of <see cref="Provider"/>.
	/// </summary>
	public static class BXUserManager
	{
		private const int PasswordSize = 8;

		/// <summary>
		/// The membership provider of the site.
		/// </summary>
		public static BXSqlMembershipProvider Provider
		{
			get { return Membership.Provider as BXSqlMembershipProvider; }
		}

		private static string GetProviderName(string providerName)
		{
			if (!string.IsNullOrEmpty(providerName))
				return providerName;
			return Provider != null ? Provider.Name : null;
		}

		private static void MarkActivity(BXUser user)
		{
			BXRoleManager.ExecuteNonQuery("UPDATE b_Users SET LastActivityDate = GETDATE() WHERE ID = @id", null,
				BXRoleManager.Param("@id", SqlDbType.Int, user.UserId));
		}

		#region Look-up

		/// <summary>
		/// The user with the id; with userIsOnline his last activity is set to now.
		/// </summary>
		public static BXUser GetById(int userId, bool userIsOnline)
		{
			BXUser user = BXUser.GetById(userId);
			if (user != null && userIsOnline)
				MarkActivity(user);
			return user;
		}

		/// <summary>
		/// The user with the login name under the provider (the site's provider when null).
		/// </summary>
		public static BXUser GetByName(string userName, string providerName, bool userIsOnline)
		{
			if (string.IsNullOrEmpty(userName))
				return null;
			BXUserCollection users = BXUser.GetList(new BXFilter(
				new BXFilterItem(BXUser.Fields.UserName, BXSqlFilterOperators.Equal, userName),
				new BXFilterItem(BXUser.Fields.ProviderName, BXSqlFilterOperators.Equal, GetProviderName(providerName))));
			BXUser user = users.Count > 0 ? users[0] : null;
			if (user != null && userIsOnline)
				MarkActivity(user);
			return user;
		}

		/// <summary>
		/// The users with the e-mail address.
		/// </summary>
		public static BXUserCollection GetUserNameByEmail(string email)
		{
			return BXUser.GetList(new BXFilter(new BXFilterItem(BXUser.Fields.Email, BXSqlFilterOperators.Equal, email)));
		}

		/// <summary>
		/// Users active within the last Membership.UserIsOnlineTimeWindow minutes.
		/// </summary>
		public static int GetNumberOfUsersOnline()
		{
			using (BXSqlCommand command = new BXSqlCommand("SELECT COUNT(*) FROM b_Users WHERE LastActivityDate > @since"))
			{
				command.AddParameter("@since", SqlDbType.DateTime, DateTime.Now.AddMinutes(-Membership.UserIsOnlineTimeWindow));
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}

		#endregion

		#region Passwords

		private static string Encode(string value, string salt, MembershipPasswordFormat format)
		{
			if (value == null || format == MembershipPasswordFormat.Clear)
				return value;
			byte[] saltBytes = Convert.FromBase64String(salt);
			byte[] valueBytes = Encoding.Unicode.GetBytes(value);
			byte[] all = new byte[saltBytes.Length + valueBytes.Length];
			Buffer.BlockCopy(saltBytes, 0, all, 0, saltBytes.Length);
			Buffer.BlockCopy(valueBytes, 0, all, saltBytes.Length, valueBytes.Length);
			using (SHA256 sha = SHA256.Create())
				return Convert.ToBase64String(sha.ComputeHash(all));
		}

		private static string CreateSalt()
		{
			byte[] salt = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(salt);
			return Convert.ToBase64String(salt);
		}

		/// <summary>
		/// Whether the password meets the length, symbol and pattern rules of the provider.
		/// </summary>
		private static bool IsPasswordValid(string password)
		{
			if (string.IsNullOrEmpty(password))
				return false;
			BXSqlMembershipProvider provider = Provider;
			if (provider == null)
				return true;
			if (password.Length < provider.MinRequiredPasswordLength)
				return false;
			int symbols = 0;
			foreach (char c in password)
				if (!char.IsLetterOrDigit(c))
					symbols++;
			if (symbols < provider.MinRequiredNonAlphanumericCharacters)
				return false;
			return string.IsNullOrEmpty(provider.PasswordStrengthRegularExpression)
				|| Regex.IsMatch(password, provider.PasswordStrengthRegularExpression);
		}

		private static void SetPassword(int userId, string password)
		{
			MembershipPasswordFormat format = Provider != null ? Provider.PasswordFormat : MembershipPasswordFormat.Hashed;
			string salt = CreateSalt();
			BXRoleManager.ExecuteNonQuery(@"UPDATE b_Users SET Password = @password, PasswordSalt = @salt, PasswordFormat = @format,
	LastPasswordChangedDate = GETDATE(), FailedPasswordAttemptCount = 0 WHERE ID = @id", null,
				BXRoleManager.Param("@password", SqlDbType.NVarChar, Encode(password, salt, format)),
				BXRoleManager.Param("@salt", SqlDbType.NVarChar, salt),
				BXRoleManager.Param("@format", SqlDbType.Int, (int)format),
				BXRoleManager.Param("@id", SqlDbType.Int, userId));
		}

		/// <summary>
		/// Checks the password (or, with checkAnswer, the password answer) of the user. A failure is
		/// counted, and after MaxInvalidPasswordAttempts failures within PasswordAttemptWindow
		/// minutes the user is locked out; a success clears the count.
		/// </summary>
		private static bool CheckSecret(int userId, string value, bool checkAnswer)
		{
			string stored = null, salt = null;
			MembershipPasswordFormat format = MembershipPasswordFormat.Clear;
			int failures = 0;
			DateTime windowStart = DateTime.MinValue;
			using (BXSqlCommand command = new BXSqlCommand("SELECT Password, PasswordAnswer, PasswordSalt, PasswordFormat, FailedPasswordAttemptCount, FailedPasswordAttemptWindowStart FROM b_Users WHERE ID = @id"))
			{
				command.AddParameter("@id", SqlDbType.Int, userId);
				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					if (!reader.Read())
						return false;
					int column = checkAnswer ? 1 : 0;
					stored = reader.IsDBNull(column) ? null : reader.GetString(column);
					salt = reader.IsDBNull(2) ? null : reader.GetString(2);
					format = reader.IsDBNull(3) ? MembershipPasswordFormat.Clear : (MembershipPasswordFormat)reader.GetInt32(3);
					failures = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
					windowStart = reader.IsDBNull(5) ? DateTime.MinValue : reader.GetDateTime(5);
				}
			}

			if (checkAnswer && value != null)
				value = value.Trim().ToLowerInvariant();
			bool valid = value != null && stored != null && string.Equals(stored, Encode(value, salt, format), StringComparison.Ordinal);
			if (valid)
			{
				BXRoleManager.ExecuteNonQuery("UPDATE b_Users SET FailedPasswordAttemptCount = 0 WHERE ID = @id", null,
					BXRoleManager.Param("@id", SqlDbType.Int, userId));
				return true;
			}

			BXSqlMembershipProvider provider = Provider;
			int window = provider != null ? provider.PasswordAttemptWindow : 10;
			int maxAttempts = provider != null ? provider.MaxInvalidPasswordAttempts : 5;
			if (windowStart.AddMinutes(window) < DateTime.Now)
			{
				failures = 0;
				windowStart = DateTime.Now;
			}
			failures++;
			bool lockOut = failures >= maxAttempts;
			BXRoleManager.ExecuteNonQuery(@"UPDATE b_Users SET FailedPasswordAttemptCount = @failures, FailedPasswordAttemptWindowStart = @windowStart,
	IsLockedOut = CASE WHEN @lockOut = 1 THEN 1 ELSE IsLockedOut END,
	LastLockoutDate = CASE WHEN @lockOut = 1 THEN GETDATE() ELSE LastLockoutDate END WHERE ID = @id", null,
				BXRoleManager.Param("@failures", SqlDbType.Int, failures),
				BXRoleManager.Param("@windowStart", SqlDbType.DateTime, windowStart),
				BXRoleManager.Param("@lockOut", SqlDbType.Bit, lockOut),
				BXRoleManager.Param("@id", SqlDbType.Int, userId));
			return false;
		}

		/// <summary>
		/// Whether the approved, not locked-out user has the password; a success sets the login
		/// and activity dates.
		/// </summary>
		public static bool ValidateUser(string userName, string providerName, string password)
		{
			BXUser user = GetByName(userName, providerName, false);
			if (user == null || !user.IsApproved || user.IsLockedOut)
				return false;
			if (!CheckSecret(user.UserId, password, false))
				return false;
			BXRoleManager.ExecuteNonQuery("UPDATE b_Users SET LastLoginDate = GETDATE(), LastActivityDate = GETDATE() WHERE ID = @id", null,
				BXRoleManager.Param("@id", SqlDbType.Int, user.UserId));
			return true;
		}

		public static bool ChangePassword(int userId, string oldPassword, string newPassword)
		{
			if (!CheckSecret(userId, oldPassword, false) || !IsPasswordValid(newPassword))
				return false;
			SetPassword(userId, newPassword);
			return true;
		}

		/// <summary>
		/// Sets the password without the old one; the rules of the provider still apply.
		/// </summary>
		public static bool ChangeBuiltInPassword(BXUser user, string password)
		{
			if (user == null || !IsPasswordValid(password))
				return false;
			SetPassword(user.UserId, password);
			return true;
		}

		public static bool ChangePasswordQuestionAndAnswer(int userId, string password, string newPasswordQuestion, string newPasswordAnswer)
		{
			if (!CheckSecret(userId, password, false))
				return false;
			SetPasswordAnswer(userId, newPasswordQuestion, newPasswordAnswer);
			return true;
		}

		/// <summary>
		/// The answer is kept like the password, trimmed and in lower case.
		/// </summary>
		private static void SetPasswordAnswer(int userId, string question, string answer)
		{
			string salt = null;
			MembershipPasswordFormat format = MembershipPasswordFormat.Clear;
			using (BXSqlCommand command = new BXSqlCommand("SELECT PasswordSalt, PasswordFormat FROM b_Users WHERE ID = @id"))
			{
				command.AddParameter("@id", SqlDbType.Int, userId);
				using (BXSqlDataReader reader = command.ExecuteReader())
					if (reader.Read())
					{
						salt = reader.IsDBNull(0) ? null : reader.GetString(0);
						format = reader.IsDBNull(1) ? MembershipPasswordFormat.Clear : (MembershipPasswordFormat)reader.GetInt32(1);
					}
			}
			if (salt == null)
				format = MembershipPasswordFormat.Clear;
			BXRoleManager.ExecuteNonQuery("UPDATE b_Users SET PasswordQuestion = @question, PasswordAnswer = @answer WHERE ID = @id", null,
				BXRoleManager.Param("@question", SqlDbType.NVarChar, question),
				BXRoleManager.Param("@answer", SqlDbType.NVarChar, answer == null ? null : Encode(answer.Trim().ToLowerInvariant(), salt, format)),
				BXRoleManager.Param("@id", SqlDbType.Int, userId));
		}

		/// <summary>
		/// Gives the user a new password (a generated one when newPassword is null) and returns it.
		/// The password answer is checked when the provider asks for one, and the check word when
		/// one is given.
		/// </summary>
		public static string ResetPassword(int userId, string passwordAnswer, string checkWord, string newPassword)
		{
			BXSqlMembershipProvider provider = Provider;
			if (provider != null && !provider.EnablePasswordReset)
				throw new NotSupportedException("ResetPassword");
			if (provider != null && provider.RequiresQuestionAndAnswer && !CheckSecret(userId, passwordAnswer, true))
				throw new MembershipPasswordException("The password answer is wrong.");
			if (checkWord != null)
			{
				using (BXSqlCommand command = new BXSqlCommand("SELECT COUNT(*) FROM b_Users WHERE ID = @id AND CheckWord = @checkWord"))
				{
					command.AddParameter("@id", SqlDbType.Int, userId);
					command.AddParameter("@checkWord", SqlDbType.NVarChar, checkWord);
					if (Convert.ToInt32(command.ExecuteScalar()) == 0)
						throw new MembershipPasswordException("The check word is wrong.");
				}
			}
			if (newPassword == null)
			{
				int length = provider != null ? Math.Max(PasswordSize, provider.MinRequiredPasswordLength) : PasswordSize;
				newPassword = Membership.GeneratePassword(length, provider != null ? provider.MinRequiredNonAlphanumericCharacters : 1);
			}
			else if (!IsPasswordValid(newPassword))
				throw new ArgumentException("The password does not meet the password rules.", "newPassword");
			SetPassword(userId, newPassword);
			return newPassword;
		}

		public static bool UnlockUser(int userId)
		{
			return BXRoleManager.ExecuteNonQuery("UPDATE b_Users SET IsLockedOut = 0, FailedPasswordAttemptCount = 0 WHERE ID = @id", null,
				BXRoleManager.Param("@id", SqlDbType.Int, userId)) > 0;
		}

		#endregion

		#region Create, update, delete

		/// <summary>
		/// Creates the user after checking the name, the password rules, the question and answer
		/// when the provider asks for them, and that the name (and the e-mail, when it must be
		/// unique) is free. Returns null with the reason in status when a check fails.
		/// </summary>
		public static BXUser Create(string userName, string providerName, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, string firstName, string secondName, string lastName, string displayName, DateTime birthdayDate, string comment, out MembershipCreateStatus status)
		{
			BXSqlMembershipProvider provider = Provider;
			if (string.IsNullOrEmpty(userName) || userName.Trim().Length == 0)
			{
				status = MembershipCreateStatus.InvalidUserName;
				return null;
			}
			if (!IsPasswordValid(password))
			{
				status = MembershipCreateStatus.InvalidPassword;
				return null;
			}
			if (provider != null && provider.RequiresQuestionAndAnswer)
			{
				if (string.IsNullOrEmpty(passwordQuestion))
				{
					status = MembershipCreateStatus.InvalidQuestion;
					return null;
				}
				if (string.IsNullOrEmpty(passwordAnswer))
				{
					status = MembershipCreateStatus.InvalidAnswer;
					return null;
				}
			}
			if (GetByName(userName, providerName, false) != null)
			{
				status = MembershipCreateStatus.DuplicateUserName;
				return null;
			}
			if (provider != null && provider.RequiresUniqueEmail && !string.IsNullOrEmpty(email) && GetUserNameByEmail(email).Count > 0)
			{
				status = MembershipCreateStatus.DuplicateEmail;
				return null;
			}

			BXUser user = new BXUser();
			user.UserName = userName;
			user.ProviderName = GetProviderName(providerName);
			user.Email = email;
			user.PasswordQuestion = passwordQuestion;
			user.IsApproved = isApproved;
			user.FirstName = firstName;
			user.SecondName = secondName;
			user.LastName = lastName;
			user.DisplayName = displayName;
			user.BirthdayDate = birthdayDate;
			user.Comment = comment;
			user.Save();

			SetPassword(user.UserId, password);
			SetPasswordAnswer(user.UserId, passwordQuestion, passwordAnswer);
			status = MembershipCreateStatus.Success;
			return BXUser.GetById(user.UserId);
		}

		public static void Update(BXUser user)
		{
			if (user == null)
				throw new ArgumentNullException("user");
			user.Update();
			BXUserDependency.Reset(user.UserName, user.ProviderName);
		}

		/// <summary>
		/// Deletes the user with his role memberships.
		/// </summary>
		public static bool Delete(int userId)
		{
			BXUser user = BXUser.GetById(userId);
			if (user == null)
				return false;
			BXRoleManager.ExecuteNonQuery("DELETE FROM b_UsersInRoles WHERE UserID = @id", null,
				BXRoleManager.Param("@id", SqlDbType.Int, userId));
			user.Delete();
			BXUserDependency.Reset(user.UserName, user.ProviderName);
			return true;
		}

		#endregion
	}
}
