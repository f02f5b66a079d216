using System;
using System.Globalization;
using Nordenex.Security;

namespace Nordenex.Configuration
{
	/// <summary>
	/// Per-user options, kept in b_Options through BXOptionManager: the entity is "profile." plus
	/// the user id and the name is the category and the option name. User id 0 holds the common
	/// values shared by all users.
	/// </summary>
	public static class BXProfileManager<T>
	{
		private static int CurrentUserId
		{
			get
			{
				BXIdentity identity = BXIdentity.Current;
				return identity != null && identity.Id > 0 ? identity.Id : 0;
			}
		}

		private static string GetEntityId(int userId)
		{
			return "profile." + userId.ToString(CultureInfo.InvariantCulture);
		}

		private static string GetName(string category, string name)
		{
			return category + "/" + name;
		}

		/// <summary>
		/// The current user's value; without one, the common value; without that, defaultValue.
		/// </summary>
		public static T GetOption(string category, string name, T defaultValue)
		{
			T common = GetOption(category, name, defaultValue, 0);
			int userId = CurrentUserId;
			return userId > 0 ? GetOption(category, name, common, userId) : common;
		}

		/// <summary>
		/// The value stored for exactly this user (0 for the common value), or defaultValue.
		/// </summary>
		public static T GetOption(string category, string name, T defaultValue, int userId)
		{
			return BXOptionManager.GetOption<T>(GetEntityId(userId), GetName(category, name), defaultValue);
		}

		/// <summary>
		/// Saves the value for the current user, or as the common value when common is true.
		/// An anonymous visitor has no profile of its own, so nothing is saved for one.
		/// </summary>
		public static void SetOption(string category, string name, bool common, T value)
		{
			int userId = CurrentUserId;
			if (!common && userId <= 0)
				return;
			SetOption(category, name, common, value, userId);
		}

		public static void SetOption(string category, string name, bool common, T value, int userId)
		{
			BXOptionManager.SetOption<T>(GetEntityId(common ? 0 : userId), GetName(category, name), value);
		}

		/// <summary>
		/// Deletes the current user's value, or the common value when common is true.
		/// </summary>
		public static void DeleteOption(string category, string name, bool common)
		{
			int userId = common ? 0 : CurrentUserId;
			if (!common && userId <= 0)
				return;
			BXOptionManager.DeleteOption(GetEntityId(userId), GetName(category, name), null);
		}
	}
}
