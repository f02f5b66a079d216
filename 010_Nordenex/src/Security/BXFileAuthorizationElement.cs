#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Security.Principal;

#endregion

namespace Nordenex.Security
{
	/// <summary>
	/// One allow or deny rule, matched against users, roles and HTTP verbs that are given as
	/// comma-separated strings.
	/// </summary>
	public class BXFileAuthorizationElement
	{
		private BXFileAuthorizationElementAction _action;
		readonly object internalLock = new object();
		private bool _dataReady;
		private bool _allUsersSpecified;
		private bool _anonUserSpecified;
		private bool _everyone;
		private string _rolesString;
		private string _usersString;
		private string _verbsString;
		private List<string> _roles;
		private List<string> _users;
		private List<string> _verbs;
		private string _type;

		internal BXFileAuthorizationElement()
		{
			_action = BXFileAuthorizationElementAction.Allow;
		}

		public BXFileAuthorizationElement(BXFileAuthorizationElementAction action) : this()
		{
			Action = action;
		}

		public BXFileAuthorizationElement(BXFileAuthorizationElementAction action, string type, string roles, string users, string verbs) : this()
		{
			Action = action;
			Type = type;
			RolesString = roles;
			UsersString = users;
			VerbsString = verbs;
		}

		public BXFileAuthorizationElementAction Action
		{
			get { return _action; }
			set { _action = value; }
		}

		public ReadOnlyCollection<string> Roles
		{
			get
			{
				if (_roles == null)
				{
					lock (internalLock)
					{
						// Double-checked so the list is built only once; setting RolesString
						// resets the list so it is parsed again.
						if (_roles == null)
						{
							List<string> roles = new List<string>();
							if (!string.IsNullOrEmpty(_rolesString))
							{
								string[] rolesArray = _rolesString.Split(',');
								foreach (string role in rolesArray)
								{
									// rolesArray can contain an empty item when rolesString is like
									// "Administrator," (notice the comma, which would be a separator
									// and not a terminator). Do not validate this role name, as it is
									// a valid case.
									if (!string.IsNullOrEmpty(role))
									{
										roles.Add(role);
									}
								}
							}
							_roles = roles;
						}
					}
				}

				// Each call returns a new read-only wrapper over the cached list.
				return new ReadOnlyCollection<string>(_roles);
			}
		}

		public string RolesString
		{
			get
			{
				return _rolesString;
			}
			set
			{
				_rolesString = value;
				_roles = null;
				_dataReady = false;
			}
		}

		public ReadOnlyCollection<string> Users
		{
			get
			{
				if (_users == null)
				{
					lock (internalLock)
					{
						if (_users == null)
						{
							List<string> users = new List<string>();
							if (!string.IsNullOrEmpty(_usersString))
							{
								string[] usersArray = _usersString.Split(',');
								foreach (string user in usersArray)
								{
									// usersArray can contain an empty item when usersString is
									// like "User1," (notice the comma, which would be a separator
									// and not a terminator). Do not validate this user name, as it is
									// a valid case.
									if (!string.IsNullOrEmpty(user))
									{
										users.Add(user);
									}
								}
							}
							_users = users;
						}
					}
				}

				return new ReadOnlyCollection<string>(_users);
			}
		}

		public string UsersString
		{
			get
			{
				return _usersString;
			}
			set
			{
				_usersString = value;
				_users = null;
				_dataReady = false;
			}
		}

		public ReadOnlyCollection<string> Verbs
		{
			get
			{
				if (_verbs == null)
				{
					// _verbs isn't locked since _verbsString shouldn't be modified
					// after deserialization but before usage. This is unlike _rolesString
					// and _usersString, which are designed to be modified individually
					// as well as in bulk.

					_verbs = new List<string>();
					if (!string.IsNullOrEmpty(_verbsString))
					{
						string[] verbsArray = _verbsString.Split(',');
						foreach (string verb in verbsArray)
						{
							// verbsArray can contain an empty item when verbsString is
							// like "GET," (notice the comma, which would be a separator
							// and not a terminator). Do not validate this verb name, as it is
							// a valid case.
							if (!string.IsNullOrEmpty(verb))
							{
								_verbs.Add(verb);
							}
						}
					}
				}

				return new ReadOnlyCollection<string>(_verbs);
			}
		}

		public string VerbsString
		{
			get
			{
				return _verbsString;
			}
			set
			{
				_verbsString = value;
				_verbs = null;
				_dataReady = false;
			}
		}

		public string Type
		{
			get { return _type; }
			set { _type = value; }
		}

		internal bool Everyone
		{
			get { return _everyone; }
		}

		private void EvaluateData()
		{
			if (_dataReady)
				return;

			_allUsersSpecified = false;
			_anonUserSpecified = false;

			//
			// Iterate the users looking for the '*' or '?' wildcards
			//
			if (Users.Count > 0)
			{
				foreach (string userName in Users)
				{
					// A single "*" or "?" is a wildcard; any longer name containing either
					// character is rejected.
					if (userName.Length > 1)
					{
						// * and ? can only appear as a single char wildcard
						int invalidRuleCharIndex = userName.IndexOfAny(new char[] { '*', '?' });
						if (invalidRuleCharIndex >= 0)
						{
							throw new ConfigurationErrorsException("Auth_rule_names_cant_contain_chars: ?*");
						}
					}
					if (userName.Equals("*")) _allUsersSpecified = true;
					if (userName.Equals("?")) _anonUserSpecified = true;
				}
			}

			//
			// we now look for invalid chars in the role names
			//
			if (Roles.Count > 0)
			{
				foreach (string roleName in Roles)
				{
					if (roleName.Length > 0)
					{
						// * and ? can not appear in role names
						int invalidRuleCharIndex = roleName.IndexOfAny(new char[] { '*', '?' });
						if (invalidRuleCharIndex >= 0)
						{
							throw new ConfigurationErrorsException("Auth_rule_names_cant_contain_chars: ?*");
						}
					}
				}
			}

			// Everyone is true only when "*" is listed and no verbs are given, because any verb
			// list narrows the rule.
			_everyone = _allUsersSpecified && (Verbs.Count == 0);


			// A rule with neither users nor roles is a configuration error; it is raised on the
			// first evaluation.
			if ((Roles.Count == 0) && (Users.Count == 0))
			{
				throw new ConfigurationErrorsException("Auth_rule_must_specify_users_andor_roles");
			}

			_dataReady = true;
		}

		private bool FindVerb(string verb)
		{
			// An empty verb list matches every verb.
			if (Verbs.Count < 1)
				return true;
			foreach (string verbString in Verbs)
			{
				if (string.Equals(verbString, verb, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		private bool FindUser(ReadOnlyCollection<string> users, string principal)
		{
			foreach (string principalString in users)
			{
				if (string.Equals(principal, principalString, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the access flag (Y or N), the Type, and a kind: "U" followed by the user name or
		/// "*", or "G" followed by every matching role. Returns null when the rule does not apply.
		/// </summary>
		internal string[] GetUserAccessType(IPrincipal user, string verb)
		{
			EvaluateData();

			string accessTypeString = Action == BXFileAuthorizationElementAction.Allow ? "Y" : "N";

			if (Everyone) return new string[] { accessTypeString, Type, "U", "*" };

			if (FindVerb(verb))
			{
				if (_allUsersSpecified) return new string[] { accessTypeString, Type, "U", "*" }; //allow all users rule is in effect
				// "?" matches only unauthenticated users.
				if (_anonUserSpecified && !user.Identity.IsAuthenticated) return new string[] { accessTypeString, Type, "U", "*" };
				if (Users.Count > 0 && FindUser(Users, user.Identity.Name)) return new string[] { accessTypeString, Type, "U", user.Identity.Name };
				if (Roles.Count > 0)
				{
					List<string> myRoles = new List<string>();
					foreach (string r in Roles)
					{
						if (user.IsInRole(r))
						{
							myRoles.Add(r);
						}
					}
					if (myRoles.Count > 0)
					{
						string[] ret = new string[myRoles.Count + 3];
						int counter = 0;
						ret[counter++] = accessTypeString;
						ret[counter++] = Type;
						ret[counter++] = "G"; // role rule is in effect
						foreach (string role in myRoles)
							ret[counter++] = role;
						return ret;
					}
				}
			}
			return null;
		}
	}
}
