using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Nordenex.DataLayer;

namespace Nordenex.Security
{
	/// <summary>
	/// The operations a user holds through all his roles, read from b_RolesOperationsCache.
	/// </summary>
	public static class BXAuthorizationManager
	{
		/// <summary>
		/// The operation grants of the user with the given names (every operation when the list is
		/// empty), each with the module item it is limited to; userId 0 stands for an anonymous
		/// visitor.
		/// </summary>
		public static BXRoleOperationWorkCollection GetUserOperationsList(int userId, string[] operationNames)
		{
			List<int> roleIds = new List<int>(BXRoleManager.GetRolesForUser(userId, true).ToIntArray());
			BXRoleOperationWorkCollection result = new BXRoleOperationWorkCollection();
			if (roleIds.Count == 0)
				return result;

			using (BXSqlCommand command = new BXSqlCommand())
			{
				StringBuilder sql = new StringBuilder(@"SELECT DISTINCT O.ID, O.OperationName, O.OperationType, O.ModuleID, O.Comment, RC.ModuleID, RC.ExternalID
FROM b_RolesOperationsCache RC INNER JOIN b_Operations O ON O.ID = RC.OperationID WHERE RC.RoleID IN (");
				for (int i = 0; i < roleIds.Count; i++)
				{
					sql.Append(i > 0 ? ", @r" : "@r").Append(i);
					command.AddParameter("@r" + i, SqlDbType.Int, roleIds[i]);
				}
				sql.Append(")");
				if (operationNames != null && operationNames.Length > 0)
				{
					sql.Append(" AND O.OperationName IN (");
					for (int i = 0; i < operationNames.Length; i++)
					{
						sql.Append(i > 0 ? ", @o" : "@o").Append(i);
						command.AddParameter("@o" + i, SqlDbType.NVarChar, operationNames[i]);
					}
					sql.Append(")");
				}
				command.CommandText = sql.ToString();
				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
						result.Add(new BXRoleOperationWork(
							reader.GetInt32(0),
							reader.GetString(1),
							reader.IsDBNull(2) ? null : reader.GetString(2),
							reader.IsDBNull(3) ? null : reader.GetString(3),
							reader.IsDBNull(4) ? null : reader.GetString(4),
							reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
							reader.IsDBNull(6) ? string.Empty : reader.GetString(6)));
				}
			}
			return result;
		}

		/// <summary>
		/// Like the overload by id; a null or unknown user name means an anonymous visitor.
		/// </summary>
		public static BXRoleOperationWorkCollection GetUserOperationsList(string userName, string providerName, string[] operationNames)
		{
			BXUser user = string.IsNullOrEmpty(userName) ? null : BXUserManager.GetByName(userName, providerName, false);
			return GetUserOperationsList(user != null ? user.UserId : 0, operationNames);
		}
	}
}
