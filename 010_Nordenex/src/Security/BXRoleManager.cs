using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Security
{
	/// <summary>
	/// Roles (b_Roles), the users in them (b_UsersInRoles), the roles they contain (b_RolesInRoles)
	/// and the tasks and operations given to them (b_RolesTasks, b_RolesOperations). Every change of
	/// a grant rebuilds b_RolesOperationsCache, which holds each operation a role has, directly or
	/// through its tasks, with the module item it is limited to ('' and '' for the whole operation).
	/// </summary>
	/// <remarks>
	/// Role 2 stands for every visitor and role 3 for every registered user; nobody is added to
	/// them, every user has them.
	/// </remarks>
	public static class BXRoleManager
	{
		internal const int GuestRoleId = 2;
		internal const int UserRoleId = 3;

		private const string RoleColumns = "R.ID, R.RoleName, R.Title, R.Comment, R.Policy";

		private static readonly Dictionary<string, BXFieldDescription> fields = new Dictionary<string, BXFieldDescription>(StringComparer.InvariantCultureIgnoreCase)
		{
			{ "id", new BXFieldDescription("R.ID", SqlDbType.Int) },
			{ "roleid", new BXFieldDescription("R.ID", SqlDbType.Int) },
			{ "rolename", new BXFieldDescription("R.RoleName", SqlDbType.NVarChar) },
			{ "title", new BXFieldDescription("R.Title", SqlDbType.NVarChar) },
			{ "comment", new BXFieldDescription("R.Comment", SqlDbType.NVarChar) },
			{ "active", new BXFieldDescription("R.Active", SqlDbType.Bit) }
		};

		#region Query helpers

		/// <summary>
		/// WHERE text (without the keyword) of an old-style filter over the described fields; items
		/// naming no field are skipped. The parameters are added to the command.
		/// </summary>
		internal static string MakeWhere(BXFormFilter filter, Dictionary<string, BXFieldDescription> fields, BXSqlCommand command)
		{
			if (filter == null)
				return null;
			BXSqlFilterCollection items = new BXSqlFilterCollection();
			foreach (BXFormFilterItem item in filter)
			{
				BXFieldDescription field;
				if (item.filterName != null && fields.TryGetValue(item.filterName, out field))
					items.Add(new BXSqlFilter(field.fieldName, item.filterOperator, item.filterValue, field.fieldType));
			}
			if (items.Count == 0)
				return null;
			BXSqlFilterAnd and = new BXSqlFilterAnd(items);
			command.Parameters.AddRange(and.FilterParameter);
			return and.FilterString;
		}

		/// <summary>
		/// Ids of the rows with the given names, in no particular order; unknown names are skipped.
		/// </summary>
		internal static List<int> GetIdsByNames(string table, string nameColumn, string[] names, BXSqlTransaction transaction)
		{
			List<int> result = new List<int>();
			foreach (string name in names)
			{
				using (BXSqlCommand command = new BXSqlCommand(string.Format("SELECT ID FROM {0} WHERE {1} = @name", table, nameColumn)))
				{
					if (transaction != null)
						command.InTransaction(transaction);
					command.AddParameter("@name", SqlDbType.NVarChar, name);
					object id = command.ExecuteScalar();
					if (id != null && id != DBNull.Value)
						result.Add(Convert.ToInt32(id));
				}
			}
			return result;
		}

		internal static int ExecuteNonQuery(string commandText, BXSqlTransaction transaction, params SqlParameter[] parameters)
		{
			using (BXSqlCommand command = new BXSqlCommand(commandText))
			{
				if (transaction != null)
					command.InTransaction(transaction);
				command.Parameters.AddRange(parameters);
				return command.ExecuteNonQuery();
			}
		}

		internal static SqlParameter Param(string name, SqlDbType type, object value)
		{
			return BXSqlCommand.CreateInputParam(name, type, value ?? DBNull.Value);
		}

		/// <summary>
		/// Rebuilds b_RolesOperationsCache from the direct grants and the grants through tasks,
		/// following the tasks that tasks contain.
		/// </summary>
		internal static void RefreshOperationsCache(BXSqlTransaction transaction)
		{
			ExecuteNonQuery(@"
DELETE FROM b_RolesOperationsCache;
WITH TaskTree (RootID, TaskID) AS (
	SELECT ID, ID FROM b_Tasks
	UNION ALL
	SELECT TT.RootID, TIT.TaskID FROM TaskTree TT INNER JOIN b_TasksInTasks TIT ON TIT.ParentID = TT.TaskID
)
INSERT INTO b_RolesOperationsCache (RoleID, OperationID, ModuleID, ExternalID)
SELECT RoleID, OperationID, ModuleID, ExternalID FROM b_RolesOperations
UNION
SELECT RT.RoleID, TSO.OperationID, RT.ModuleID, RT.ExternalID
FROM b_RolesTasks RT
	INNER JOIN TaskTree TT ON TT.RootID = RT.TaskID
	INNER JOIN b_TasksOperations TSO ON TSO.TaskID = TT.TaskID;", transaction);
			BXUserDependency.Reset();
		}

		private static BXRoleCollection ReadRoles(BXSqlCommand command)
		{
			BXRoleCollection result = new BXRoleCollection();
			using (BXSqlDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
					result.Add(new BXRole(
						reader.GetInt32(0),
						reader.GetString(1),
						reader.IsDBNull(2) ? null : reader.GetString(2),
						reader.IsDBNull(3) ? null : reader.GetString(3),
						reader.IsDBNull(4) ? null : reader.GetString(4)));
			}
			return result;
		}

		private static BXRole ReadRole(string condition, SqlDbType type, object value)
		{
			using (BXSqlCommand command = new BXSqlCommand("SELECT " + RoleColumns + " FROM b_Roles R WHERE " + condition + " = @value"))
			{
				command.AddParameter("@value", type, value);
				BXRoleCollection roles = ReadRoles(command);
				return roles.Count > 0 ? roles[0] : null;
			}
		}

		#endregion

		#region Roles

		public static BXRole GetById(int roleId)
		{
			return ReadRole("R.ID", SqlDbType.Int, roleId);
		}

		public static BXRole GetByName(string roleName)
		{
			if (string.IsNullOrEmpty(roleName))
				return null;
			return ReadRole("R.RoleName", SqlDbType.NVarChar, roleName);
		}

		public static BXRole GetRole(string roleName)
		{
			return GetByName(roleName);
		}

		public static BXRoleCollection GetList(BXFormFilter filter, BXOrderBy_old orderBy)
		{
			using (BXSqlCommand command = new BXSqlCommand())
			{
				StringBuilder sql = new StringBuilder("SELECT " + RoleColumns + " FROM b_Roles R");
				string where = MakeWhere(filter, fields, command);
				if (!string.IsNullOrEmpty(where))
					sql.Append(" WHERE ").Append(where);
				string order = BXDatabaseHelper.GetOrderBy(orderBy, fields);
				sql.Append(" ORDER BY ").Append(string.IsNullOrEmpty(order) ? "R.ID" : order);
				command.CommandText = sql.ToString();
				return ReadRoles(command);
			}
		}

		/// <summary>
		/// Names of every role, ordered by id.
		/// </summary>
		public static string[] GetAllRoles()
		{
			return GetList(null, null).ToStringArray();
		}

		public static BXRole Create(string roleName)
		{
			return Create(roleName, null, true, null);
		}

		public static BXRole Create(string roleName, string title, bool active, string comment)
		{
			if (string.IsNullOrEmpty(roleName))
				throw new ArgumentNullException("roleName");
			using (BXSqlCommand command = new BXSqlCommand("INSERT INTO b_Roles (RoleName, Title, Comment, Active) VALUES (@roleName, @title, @comment, @active); SELECT CAST(SCOPE_IDENTITY() AS int);"))
			{
				command.AddParameter("@roleName", SqlDbType.NVarChar, roleName);
				command.AddParameter("@title", SqlDbType.NVarChar, (object)title ?? DBNull.Value);
				command.AddParameter("@comment", SqlDbType.NVarChar, (object)comment ?? DBNull.Value);
				command.AddParameter("@active", SqlDbType.Bit, active);
				return GetById(Convert.ToInt32(command.ExecuteScalar()));
			}
		}

		public static void Update(BXRole role)
		{
			if (role == null)
				throw new ArgumentNullException("role");
			ExecuteNonQuery("UPDATE b_Roles SET RoleName = @roleName, Title = @title, Comment = @comment, Policy = @policy WHERE ID = @id", null,
				Param("@roleName", SqlDbType.NVarChar, role.RoleName),
				Param("@title", SqlDbType.NVarChar, role.Title),
				Param("@comment", SqlDbType.NVarChar, role.Comment),
				Param("@policy", SqlDbType.NVarChar, role.Policy),
				Param("@id", SqlDbType.Int, role.RoleId));
			BXUserDependency.Reset();
		}

		public static bool Delete(int roleId)
		{
			return Delete(roleId, false);
		}

		/// <summary>
		/// Deletes the role with its memberships and grants. With throwOnPopulatedRole a role that
		/// still has users is not deleted and an exception is thrown.
		/// </summary>
		public static bool Delete(int roleId, bool throwOnPopulatedRole)
		{
			if (throwOnPopulatedRole)
			{
				using (BXSqlCommand command = new BXSqlCommand("SELECT COUNT(*) FROM b_UsersInRoles WHERE RoleID = @id"))
				{
					command.AddParameter("@id", SqlDbType.Int, roleId);
					if (Convert.ToInt32(command.ExecuteScalar()) > 0)
						throw new BXSecurityException("The role has users.");
				}
			}
			SqlParameter id = Param("@id", SqlDbType.Int, roleId);
			int count = ExecuteNonQuery(@"
DELETE FROM b_UsersInRoles WHERE RoleID = @id;
DELETE FROM b_RolesInRoles WHERE RoleID = @id OR SubRoleID = @id;
DELETE FROM b_RolesTasks WHERE RoleID = @id;
DELETE FROM b_RolesOperations WHERE RoleID = @id;
DELETE FROM b_Roles WHERE ID = @id;", null, id);
			RefreshOperationsCache(null);
			return count > 0;
		}

		/// <summary>
		/// This role and every role it contains, at any depth.
		/// </summary>
		public static BXRoleCollection GetSubRoles(int roleId)
		{
			using (BXSqlCommand command = new BXSqlCommand(@"
WITH RoleTree (ID) AS (
	SELECT @id
	UNION ALL
	SELECT RIR.SubRoleID FROM RoleTree T INNER JOIN b_RolesInRoles RIR ON RIR.RoleID = T.ID
)
SELECT DISTINCT " + RoleColumns + " FROM b_Roles R INNER JOIN RoleTree T ON T.ID = R.ID"))
			{
				command.AddParameter("@id", SqlDbType.Int, roleId);
				return ReadRoles(command);
			}
		}

		#endregion

		#region Users in roles

		/// <summary>
		/// The roles of a user: the ones given to him now (by ActiveFrom and ActiveTo), and with
		/// allRoles also the roles those contain and the common roles 2 and 3. An unknown or anonymous
		/// user has role 2 only when allRoles is set.
		/// </summary>
		public static BXRoleCollection GetRolesForUser(int userId, bool allRoles)
		{
			string sql = @"SELECT RoleID FROM b_UsersInRoles WHERE UserID = @userId
	AND (ActiveFrom IS NULL OR ActiveFrom <= GETDATE()) AND (ActiveTo IS NULL OR ActiveTo >= GETDATE())";
			if (allRoles)
				sql = @"
WITH RoleTree (ID) AS (
	" + sql + @"
	UNION ALL SELECT @guestId
	UNION ALL SELECT @userRoleId WHERE @userId > 0
	UNION ALL
	SELECT RIR.SubRoleID FROM RoleTree T INNER JOIN b_RolesInRoles RIR ON RIR.RoleID = T.ID
)
SELECT DISTINCT " + RoleColumns + " FROM b_Roles R INNER JOIN RoleTree T ON T.ID = R.ID ORDER BY R.ID";
			else
				sql = "SELECT " + RoleColumns + " FROM b_Roles R WHERE R.ID IN (" + sql + ") ORDER BY R.ID";

			using (BXSqlCommand command = new BXSqlCommand(sql))
			{
				command.AddParameter("@userId", SqlDbType.Int, userId);
				if (allRoles)
				{
					command.AddParameter("@guestId", SqlDbType.Int, GuestRoleId);
					command.AddParameter("@userRoleId", SqlDbType.Int, UserRoleId);
				}
				return ReadRoles(command);
			}
		}

		/// <summary>
		/// Like the overload by id; a null or unknown user name means an anonymous visitor.
		/// </summary>
		public static BXRoleCollection GetRolesForUser(string userName, string providerName, bool allRoles)
		{
			BXUser user = string.IsNullOrEmpty(userName) ? null : BXUserManager.GetByName(userName, providerName, false);
			return GetRolesForUser(user != null ? user.UserId : 0, allRoles);
		}

		/// <summary>
		/// Every role of the user, with the contained and the common roles.
		/// </summary>
		public static BXRoleCollection GetAllRolesForUser(int userId)
		{
			return GetRolesForUser(userId, true);
		}

		public static void AddUserToRole(string userName, string providerName, string roleName)
		{
			AddUserToRole(userName, providerName, roleName, null, null);
		}

		/// <summary>
		/// Gives the role to the user for the period given (null for no limit); a role already given
		/// gets the new period.
		/// </summary>
		public static void AddUserToRole(string userName, string providerName, string roleName, DateTime? activeFrom, DateTime? activeTo)
		{
			BXUser user = BXUserManager.GetByName(userName, providerName, false);
			if (user == null)
				throw new BXSecurityException(string.Format("User '{0}' is not found.", userName));
			BXRole role = GetByName(roleName);
			if (role == null)
				throw new BXSecurityException(string.Format("Role '{0}' is not found.", roleName));

			ExecuteNonQuery(@"
IF EXISTS (SELECT * FROM b_UsersInRoles WHERE UserID = @userId AND RoleID = @roleId)
	UPDATE b_UsersInRoles SET ActiveFrom = @activeFrom, ActiveTo = @activeTo WHERE UserID = @userId AND RoleID = @roleId
ELSE
	INSERT INTO b_UsersInRoles (UserID, RoleID, ActiveFrom, ActiveTo) VALUES (@userId, @roleId, @activeFrom, @activeTo)", null,
				Param("@userId", SqlDbType.Int, user.UserId),
				Param("@roleId", SqlDbType.Int, role.RoleId),
				Param("@activeFrom", SqlDbType.DateTime, activeFrom),
				Param("@activeTo", SqlDbType.DateTime, activeTo));
			BXUserDependency.Reset(user.UserName, user.ProviderName);
		}

		public static void RemoveUserFromRole(string userName, string providerName, string roleName)
		{
			BXUser user = BXUserManager.GetByName(userName, providerName, false);
			BXRole role = GetByName(roleName);
			if (user == null || role == null)
				return;
			ExecuteNonQuery("DELETE FROM b_UsersInRoles WHERE UserID = @userId AND RoleID = @roleId", null,
				Param("@userId", SqlDbType.Int, user.UserId),
				Param("@roleId", SqlDbType.Int, role.RoleId));
			BXUserDependency.Reset(user.UserName, user.ProviderName);
		}

		#endregion

		#region Tasks and operations of roles

		/// <summary>
		/// The tasks given to the role for the whole of their operations, ordered by name.
		/// </summary>
		public static BXRoleTaskCollection GetTasksForRole(string roleName)
		{
			BXFormFilter filter = new BXFormFilter(new BXFormFilterItem("Role.RoleName", roleName, BXSqlFilterOperators.Equal));
			return BXRoleTaskManager.GetList(filter, new BXOrderBy_old("TaskName", "Asc"));
		}

		/// <summary>
		/// Gives every task to every role, for the whole of its operations; grants that exist stay.
		/// </summary>
		public static void AddRolesToTasks(string[] roleNames, string[] taskNames)
		{
			BXParamUtility.CheckArrayParameter(ref roleNames, true, true, true, 255, "roleNames");
			BXParamUtility.CheckArrayParameter(ref taskNames, true, true, true, 128, "taskNames");
			foreach (int roleId in GetIdsByNames("b_Roles", "RoleName", roleNames, null))
				foreach (int taskId in GetIdsByNames("b_Tasks", "TaskName", taskNames, null))
					ExecuteNonQuery(@"
IF NOT EXISTS (SELECT * FROM b_RolesTasks WHERE RoleID = @roleId AND TaskID = @taskId AND ModuleID = '' AND ExternalID = '')
	INSERT INTO b_RolesTasks (RoleID, TaskID, ModuleID, ExternalID) VALUES (@roleId, @taskId, '', '')", null,
						Param("@roleId", SqlDbType.Int, roleId),
						Param("@taskId", SqlDbType.Int, taskId));
			RefreshOperationsCache(null);
		}

		/// <summary>
		/// Gives every operation to every role, for the whole operation; grants that exist stay.
		/// </summary>
		public static void AddRolesToOperations(string[] roleNames, string[] operationNames)
		{
			BXParamUtility.CheckArrayParameter(ref roleNames, true, true, true, 255, "roleNames");
			BXParamUtility.CheckArrayParameter(ref operationNames, true, true, true, 128, "operationNames");
			foreach (int roleId in GetIdsByNames("b_Roles", "RoleName", roleNames, null))
				foreach (int operationId in GetIdsByNames("b_Operations", "OperationName", operationNames, null))
					ExecuteNonQuery(@"
IF NOT EXISTS (SELECT * FROM b_RolesOperations WHERE RoleID = @roleId AND OperationID = @operationId AND ModuleID = '' AND ExternalID = '')
	INSERT INTO b_RolesOperations (RoleID, OperationID, ModuleID, ExternalID) VALUES (@roleId, @operationId, '', '')", null,
						Param("@roleId", SqlDbType.Int, roleId),
						Param("@operationId", SqlDbType.Int, operationId));
			RefreshOperationsCache(null);
		}

		/// <summary>
		/// Removes the grants of tasks limited to the module item from every role.
		/// </summary>
		public static void RemoveRoleFromTasks(string moduleId, string externalId)
		{
			ExecuteNonQuery("DELETE FROM b_RolesTasks WHERE ModuleID = @moduleId AND ExternalID = @externalId", null,
				Param("@moduleId", SqlDbType.NVarChar, moduleId ?? string.Empty),
				Param("@externalId", SqlDbType.NVarChar, externalId ?? string.Empty));
			RefreshOperationsCache(null);
		}

		public static void RemoveRoleFromOperations(string moduleId, string externalId)
		{
			RemoveRoleFromOperations(null, null, moduleId, externalId, null);
		}

		/// <summary>
		/// Removes the grants of operations limited to the module item; a null role or operation
		/// name means every one.
		/// </summary>
		public static void RemoveRoleFromOperations(string roleName, string operationName, string moduleId, string externalId, BXSqlTransaction transaction)
		{
			ExecuteNonQuery(@"
DELETE RO FROM b_RolesOperations RO
	INNER JOIN b_Roles R ON R.ID = RO.RoleID
	INNER JOIN b_Operations O ON O.ID = RO.OperationID
WHERE RO.ModuleID = @moduleId AND RO.ExternalID = @externalId
	AND (@roleName IS NULL OR R.RoleName = @roleName)
	AND (@operationName IS NULL OR O.OperationName = @operationName)", transaction,
				Param("@moduleId", SqlDbType.NVarChar, moduleId ?? string.Empty),
				Param("@externalId", SqlDbType.NVarChar, externalId ?? string.Empty),
				Param("@roleName", SqlDbType.NVarChar, roleName),
				Param("@operationName", SqlDbType.NVarChar, operationName));
			RefreshOperationsCache(transaction);
		}

		#endregion
	}
}
