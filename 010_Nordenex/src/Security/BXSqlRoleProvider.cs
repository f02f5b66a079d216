/*
 * Plugs BXRoleManager into the ASP.NET role provider model. Role lookups, creation, deletion and
 * membership changes are forwarded to manager calls. The application name is fixed, and assigning
 * it throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;

namespace Nordenex.Security
{
	public class BXSqlRoleProvider : RoleProvider
	{
		public BXSqlRoleProvider()
			: base()
		{

		}

		public override void AddUsersToRoles(string[] usernames, string[] roleNames)
		{
			// Calls the manager once per user and role pair, so 2 users and 3 roles give 6 calls.
			// The arguments passed as null are not supplied at this level.
			foreach (string username in usernames)
			{
				foreach (string roleName in roleNames)
				{
					BXRoleManager.AddUserToRole(username, null, roleName, null, null);
				}
			}
		}


		public override string ApplicationName
		{
			get { return "Nordenex"; }
			set { throw new NotSupportedException(); }
		}

		public override void CreateRole(string roleName)
		{
			BXRoleManager.Create(roleName);
		}

		public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
		{
			BXRole role = BXRoleManager.GetByName(roleName);
			// An unknown role name returns false without calling Delete. Otherwise the result of
			// Delete is returned.
			return role != null && BXRoleManager.Delete(role.RoleId, throwOnPopulatedRole);

		}

		public override string[] FindUsersInRole(string roleName, string usernameToMatch)
		{
			throw new Exception("The method FindUsersInRole is not implemented.");
		}

		public override string[] GetAllRoles()
		{
			return BXRoleManager.GetAllRoles();
		}

		public override string[] GetRolesForUser(string username)
		{
			// Passes false as the third argument, where IsUserInRole passes true.
			return BXRoleManager.GetRolesForUser(username, (string)null, false).ToStringArray();
		}

		public override string[] GetUsersInRole(string roleName)
		{
			throw new Exception("The method GetUsersInRole is not implemented.");
		}

		public override bool IsUserInRole(string username, string roleName)
		{
			List<string> roles = new List<string>(BXRoleManager.GetRolesForUser(username, (string)null, true).ToStringArray());
			
			// List.Contains uses ordinary string equality, so the role name must match exactly,
			// including case.
			return roles.Contains(roleName);
		}

		/// <summary>
		/// Removes the users from roles.
		/// </summary>
		/// <param name="usernames">The usernames.</param>
		/// <param name="roleNames">The role names.</param>
		public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
		{
			foreach (string username in usernames)
			{
				foreach (string roleName in roleNames)
				{
					BXRoleManager.RemoveUserFromRole(username, null, roleName);
				}
			}
		}

		/// <summary>
		/// Determines whether the specified role exists.
		/// </summary>
		/// <param name="roleName">Name of the role.</param>
		/// <returns>
		/// 	<c>true</c> if the specified role exists; otherwise, <c>false</c>.
		/// </returns>
		public override bool RoleExists(string roleName)
		{
			// Exists only when the exact name, case included, appears among all role names.
			List<string> roles = new List<string>(BXRoleManager.GetAllRoles());
			bool exists = roles.Contains(roleName);
			return exists;
		}
	}
}
