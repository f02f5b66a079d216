/*
 * Holds one allow or deny rule read from configuration, whose users, roles and verbs attributes
 * are comma-separated strings that Split turns into trimmed lists. GetUserAccessType tests a
 * principal and an HTTP verb against the rule: it checks the verb first, then the listed users,
 * then the roles. It returns null when the rule does not apply, or else a string array that starts
 * with the access flag and Type. Action is not a configuration attribute; it is a plain field that
 * the Action setter keeps in step with the collection key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Security.Principal;

namespace Nordenex.Security
{
	/// <summary>
	/// One allow or deny rule of an authorization section in configuration, matched against
	/// users, roles and HTTP verbs given as comma-separated attributes.
	/// </summary>
	public class BXAuthorizationConfigElement : ConfigurationElement
	{
		private static ConfigurationPropertyCollection _properties;
		private static readonly ConfigurationProperty _propType = new ConfigurationProperty("type", typeof(string), string.Empty, ConfigurationPropertyOptions.None);
		private static readonly ConfigurationProperty _propRoles = new ConfigurationProperty("roles", typeof(string), string.Empty, ConfigurationPropertyOptions.None);
		private static readonly ConfigurationProperty _propUsers = new ConfigurationProperty("users", typeof(string), string.Empty, ConfigurationPropertyOptions.None);
		private static readonly ConfigurationProperty _propVerbs = new ConfigurationProperty("verbs", typeof(string), string.Empty, ConfigurationPropertyOptions.None);

		private BXAuthorizationConfigAction _action = BXAuthorizationConfigAction.Allow;
		/// <summary>
		/// The element key in the collection: the action name.
		/// </summary>
		internal string _actionString = BXAuthorizationConfigAction.Allow.ToString();

		/// <summary>
		/// Runs once per type, so every instance returns this same collection from Properties and
		/// reads only these four attributes.
		/// </summary>
		static BXAuthorizationConfigElement()
		{
			_properties = new ConfigurationPropertyCollection();
			_properties.Add(_propType);
			_properties.Add(_propRoles);
			_properties.Add(_propUsers);
			_properties.Add(_propVerbs);
		}

		public BXAuthorizationConfigElement()
		{
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get { return _properties; }
		}

		public BXAuthorizationConfigAction Action
		{
			get { return _action; }
			// Both fields are set together; assigning _action alone would leave the collection key
			// naming the old action.
			set
			{
				_action = value;
				_actionString = value.ToString();
			}
		}

		public string Type
		{
			get { return (string)base[_propType]; }
			set { base[_propType] = value; }
		}

		public string RolesString
		{
			get { return (string)base[_propRoles]; }
			set { base[_propRoles] = value; }
		}

		public string UsersString
		{
			get { return (string)base[_propUsers]; }
			set { base[_propUsers] = value; }
		}

		public string VerbsString
		{
			get { return (string)base[_propVerbs]; }
			set { base[_propVerbs] = value; }
		}

		public ReadOnlyCollection<string> Roles
		{
			get { return Split(RolesString); }
		}

		public ReadOnlyCollection<string> Users
		{
			get { return Split(UsersString); }
		}

		public ReadOnlyCollection<string> Verbs
		{
			get { return Split(VerbsString); }
		}

		/// <summary>
		/// Null or empty input gives an empty list, and blank items are dropped, so " a, ,b " gives
		/// ["a", "b"].
		/// </summary>
		private static ReadOnlyCollection<string> Split(string value)
		{
			List<string> list = new List<string>();
			if (!string.IsNullOrEmpty(value))
				foreach (string item in value.Split(','))
				{
					string s = item.Trim();
					if (s.Length > 0)
						list.Add(s);
				}
			return list.AsReadOnly();
		}

		internal string[] GetUserAccessType(IPrincipal user, string verb)
		{
			// The flag is "Y" for Allow and "N" for any other action.
			string accessTypeString = Action == BXAuthorizationConfigAction.Allow ? "Y" : "N";

			ReadOnlyCollection<string> verbs = Verbs;
			// An empty verbs list matches every verb, and a listed verb matches without regard to
			// case, so "get" matches "GET".
			bool verbFound = verbs.Count == 0;
			foreach (string v in verbs)
				if (string.Equals(v, verb, StringComparison.OrdinalIgnoreCase))
				{
					verbFound = true;
					break;
				}
			if (!verbFound)
				return null;

			ReadOnlyCollection<string> users = Users;
			// "*" matches anyone, and "?" matches only an unauthenticated principal. Both return
			// "*" as the matched user, while a named user returns the principal's own name. From
			// this point user and its Identity must not be null.
			if (users.Contains("*"))
				return new string[] { accessTypeString, Type, "U", "*" };
			if (users.Contains("?") && !user.Identity.IsAuthenticated)
				return new string[] { accessTypeString, Type, "U", "*" };
			foreach (string u in users)
				if (string.Equals(u, user.Identity.Name, StringComparison.OrdinalIgnoreCase))
					return new string[] { accessTypeString, Type, "U", user.Identity.Name };

			// Keeps each configured role the principal is in, so an Allow rule with roles "Admin,
			// Editors" and a user only in Editors gives ["Y", Type, "G", "Editors"].
			List<string> result = new List<string>();
			foreach (string r in Roles)
				if (user.IsInRole(r))
					result.Add(r);
			if (result.Count == 0)
				return null;
			result.InsertRange(0, new string[] { accessTypeString, Type, "G" });
			return result.ToArray();
		}
	}
}
