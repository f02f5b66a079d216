/*
 * Holds one allow or deny entry of an authorization file: a type string that is never null, plus
 * the user and role names the entry applies to. Names are stored exactly as given, with duplicates
 * and whitespace kept. ApplyToAllUsers and ApplyToNonAuthorized only test Users for the literal
 * "*" and "?" entries.
 */
#region Using directives

using System;

using Nordenex;
using Nordenex.IO;
using Nordenex.Configuration;
using System.Collections.ObjectModel;

#endregion

namespace Nordenex.Security
{
	public class BXAuthorizationRule
	{
		private bool _Allow;
		private string _Type = string.Empty;
		private Collection<string> _Users = new Collection<string>();
		private Collection<string> _Roles = new Collection<string>();

		public BXAuthorizationRule(bool allow)
		{
			_Allow = allow;
		}

		public bool Allow 
		{ 
			get 
			{
				return _Allow;
			}
			set
			{
				_Allow = value;
			}
		}
    
		public string Type 
		{
			get 
			{
				return _Type;
			}
			set
			{
				// Null becomes empty, so SaveSection can always write the type attribute.
				if (value==null)
					value = string.Empty;
				_Type = value;
			}
		}

		public Collection<string> Users
		{
			get { return _Users; }
		}

		public Collection<string> Roles
		{
			get { return _Roles;}
		}

		public void AddUsers(string[] users)
		{
			if (users == null)
				return;

			foreach (string user in users)
				_Users.Add(user);
		}

		public void AddRoles(string[] roles)
		{
			if (roles == null)
				return;

			foreach (string role in roles)
				_Roles.Add(role);
		}

		public bool ApplyToAllUsers
		{
			get { return _Users.Contains("*"); }
		}

		public bool ApplyToNonAuthorized
		{
			get { return _Users.Contains("?"); }
		}
	}
}
