/*
 * Reads and writes b_Tasks rows and the link tables that put operations (b_TasksOperations) and
 * other tasks (b_TasksInTasks) into a task. GetList builds its own WHERE clause from the fields
 * map, where two entries are open sub-queries that the formatting closes, and ReadTasks turns each
 * row and its two counts into a BXRoleTask. GetById, GetByName and Create all read through
 * GetList. The link methods look tasks and operations up by name through
 * BXRoleManager.GetIdsByNames, write one statement per link, and then call
 * BXRoleManager.RefreshOperationsCache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Nordenex.DataLayer;

namespace Nordenex.Security
{
	/// <summary>
	/// Tasks (b_Tasks): named groups of operations (b_TasksOperations) and of other tasks
	/// (b_TasksInTasks, ParentID holding TaskID). See <see cref="BXRoleManager"/> for how they are
	/// given to roles.
	/// </summary>
	public static class BXRoleTaskManager
	{
		/// <summary>
		/// The two correlated sub-queries count the tasks this task contains (rows where it is
		/// ParentID) and its operations. They sit at ordinals 4 and 5 after ID, TaskName, Title and
		/// Comment, and ReadTasks reads them as ints.
		/// </summary>
		private const string TaskColumns = @"T.ID, T.TaskName, T.Title, T.Comment,
	(SELECT COUNT(*) FROM b_TasksInTasks TIT WHERE TIT.ParentID = T.ID) AS TasksCount,
	(SELECT COUNT(*) FROM b_TasksOperations TSO WHERE TSO.TaskID = T.ID) AS OperationsCount";

		private static readonly Dictionary<string, BXFieldDescription> fields = new Dictionary<string, BXFieldDescription>(StringComparer.InvariantCultureIgnoreCase)
		{
			{ "id", new BXFieldDescription("T.ID", SqlDbType.Int) },
			{ "taskid", new BXFieldDescription("T.ID", SqlDbType.Int) },
			{ "taskname", new BXFieldDescription("T.TaskName", SqlDbType.NVarChar) },
			{ "title", new BXFieldDescription("T.Title", SqlDbType.NVarChar) },
			{ "comment", new BXFieldDescription("T.Comment", SqlDbType.NVarChar) },
			{ "parent.id", new BXFieldDescription("T.ID IN (SELECT TaskID FROM b_TasksInTasks WHERE ParentID", SqlDbType.Int) },
			{ "role.rolename", new BXFieldDescription("T.ID IN (SELECT RT.TaskID FROM b_RolesTasks RT INNER JOIN b_Roles R ON R.ID = RT.RoleID WHERE RT.ModuleID = '' AND RT.ExternalID = '' AND R.RoleName", SqlDbType.NVarChar) }
		};

		private static BXRoleTaskCollection ReadTasks(BXSqlCommand command)
		{
			BXRoleTaskCollection result = new BXRoleTaskCollection();
			using (BXSqlDataReader reader = command.ExecuteReader())
			{
				// Title and Comment may be NULL and become null; ID, TaskName and the two counts
				// are read directly.
				while (reader.Read())
					result.Add(new BXRoleTask(
						reader.GetInt32(0),
						reader.GetString(1),
						reader.IsDBNull(2) ? null : reader.GetString(2),
						reader.IsDBNull(3) ? null : reader.GetString(3),
						reader.GetInt32(4),
						reader.GetInt32(5)));
			}
			return result;
		}

		/// <summary>
		/// The filter names "Parent.ID" (the tasks a task contains) and "Role.RoleName" (the tasks
		/// given to a role) open a sub-query that the closing parenthesis ends.
		/// </summary>
		public static BXRoleTaskCollection GetList(BXFormFilter filter, BXOrderBy_old orderBy)
		{
			using (BXSqlCommand command = new BXSqlCommand())
			{
				StringBuilder sql = new StringBuilder("SELECT " + TaskColumns + " FROM b_Tasks T");
				List<string> conditions = new List<string>();
				if (filter != null)
					foreach (BXFormFilterItem item in filter)
					{
						BXFieldDescription field;
						// Items with a null name or a name missing from fields are skipped
						// silently, so a misspelled filter returns more rows instead of failing.
						// Each kept item is compared with =, whatever operator it carries.
						if (item.filterName == null || !fields.TryGetValue(item.filterName, out field))
							continue;
						string parameter = "@p" + conditions.Count;
						// Any field whose text starts with "T.ID IN (" counts as a sub-query.
						// Parameters are numbered by the conditions already added, so with
						// Parent.ID = 7 as the first item the condition is "T.ID IN (SELECT TaskID
						// FROM b_TasksInTasks WHERE ParentID = @p0)", while Title gives "T.Title =
						// @p0".
						bool subQuery = field.fieldName.StartsWith("T.ID IN (");
						conditions.Add(string.Format(subQuery ? "{0} = {1})" : "{0} = {1}", field.fieldName, parameter));
						// The parameter takes its SQL type from the field description, and a null
						// value is sent as DBNull.Value.
						command.AddParameter(parameter, field.fieldType, item.filterValue ?? DBNull.Value);
					}
				if (conditions.Count > 0)
					sql.Append(" WHERE ").Append(string.Join(" AND ", conditions.ToArray()));
				string order = BXDatabaseHelper.GetOrderBy(orderBy, fields);
				// With no usable sort the rows come in ID order, so Get returns the match with the
				// lowest ID.
				sql.Append(" ORDER BY ").Append(string.IsNullOrEmpty(order) ? "T.ID" : order);
				command.CommandText = sql.ToString();
				return ReadTasks(command);
			}
		}

		private static BXRoleTask Get(string column, object value)
		{
			BXRoleTaskCollection tasks = GetList(new BXFormFilter(new BXFormFilterItem(column, value, BXSqlFilterOperators.Equal)), null);
			return tasks.Count > 0 ? tasks[0] : null;
		}

		public static BXRoleTask GetById(int taskId)
		{
			return Get("ID", taskId);
		}

		public static BXRoleTask GetByName(string taskName)
		{
			if (string.IsNullOrEmpty(taskName))
				return null;
			return Get("TaskName", taskName);
		}

		public static BXRoleTask Create(string taskName, string title, string comment)
		{
			if (string.IsNullOrEmpty(taskName))
				throw new ArgumentNullException("taskName");
			// SCOPE_IDENTITY() returns the ID made by this insert, and a null title or comment is
			// stored as a database null.
			using (BXSqlCommand command = new BXSqlCommand("INSERT INTO b_Tasks (TaskName, Title, Comment) VALUES (@taskName, @title, @comment); SELECT CAST(SCOPE_IDENTITY() AS int);"))
			{
				command.AddParameter("@taskName", SqlDbType.NVarChar, taskName);
				command.AddParameter("@title", SqlDbType.NVarChar, (object)title ?? DBNull.Value);
				command.AddParameter("@comment", SqlDbType.NVarChar, (object)comment ?? DBNull.Value);
				// The row is read back by ID so the result carries its stored values and the two
				// computed counts.
				return GetById(Convert.ToInt32(command.ExecuteScalar()));
			}
		}

		public static void Update(BXRoleTask task)
		{
			if (task == null)
				throw new ArgumentNullException("task");
			// Only the name, title and comment are written; the task's links are left as they are.
			BXRoleManager.ExecuteNonQuery("UPDATE b_Tasks SET TaskName = @taskName, Title = @title, Comment = @comment WHERE ID = @id", null,
				BXRoleManager.Param("@taskName", SqlDbType.NVarChar, task.TaskName),
				BXRoleManager.Param("@title", SqlDbType.NVarChar, task.TaskTitle),
				BXRoleManager.Param("@comment", SqlDbType.NVarChar, task.Comment),
				BXRoleManager.Param("@id", SqlDbType.Int, task.TaskId));
		}

		/// <summary>
		/// Puts every operation into every task; links that exist stay.
		/// </summary>
		public static void AddTasksToOperations(string[] taskNames, string[] operationNames)
		{
			// Both name arrays pass through BXParamUtility.CheckArrayParameter, which takes them
			// by ref, before any lookup.
			BXParamUtility.CheckArrayParameter(ref taskNames, true, true, true, 128, "taskNames");
			BXParamUtility.CheckArrayParameter(ref operationNames, true, true, true, 128, "operationNames");
			// Each task ID is paired with each operation ID, one statement per pair, so 2 tasks
			// and 3 operations give 6 statements. The operation IDs are looked up again for every
			// task.
			foreach (int taskId in BXRoleManager.GetIdsByNames("b_Tasks", "TaskName", taskNames, null))
				foreach (int operationId in BXRoleManager.GetIdsByNames("b_Operations", "OperationName", operationNames, null))
					BXRoleManager.ExecuteNonQuery(@"
IF NOT EXISTS (SELECT * FROM b_TasksOperations WHERE TaskID = @taskId AND OperationID = @operationId)
	INSERT INTO b_TasksOperations (TaskID, OperationID) VALUES (@taskId, @operationId)", null,
						BXRoleManager.Param("@taskId", SqlDbType.Int, taskId),
						BXRoleManager.Param("@operationId", SqlDbType.Int, operationId));
			// The cache is refreshed once, after all the pairs are written.
			BXRoleManager.RefreshOperationsCache(null);
		}

		/// <summary>
		/// Puts the tasks into the task; a task is never put into itself.
		/// </summary>
		public static void AddTasksToTask(string taskName, string[] taskNames)
		{
			// The parent is looked up first, so an unknown name throws BXSecurityException before
			// any link is written.
			BXRoleTask parent = GetByName(taskName);
			if (parent == null)
				throw new BXSecurityException(string.Format("Task '{0}' is not found.", taskName));
			foreach (int taskId in BXRoleManager.GetIdsByNames("b_Tasks", "TaskName", taskNames, null))
			{
				// Skipping the parent's own ID keeps a task from being put directly into itself.
				if (taskId == parent.TaskId)
					continue;
				// IF NOT EXISTS makes an existing link a no-op, so repeating the call adds no
				// duplicate rows.
				BXRoleManager.ExecuteNonQuery(@"
IF NOT EXISTS (SELECT * FROM b_TasksInTasks WHERE ParentID = @parentId AND TaskID = @taskId)
	INSERT INTO b_TasksInTasks (ParentID, TaskID) VALUES (@parentId, @taskId)", null,
					BXRoleManager.Param("@parentId", SqlDbType.Int, parent.TaskId),
					BXRoleManager.Param("@taskId", SqlDbType.Int, taskId));
			}
			BXRoleManager.RefreshOperationsCache(null);
		}

		/// <summary>
		/// Takes every contained task out of the task.
		/// </summary>
		public static void RemoveTaskFromTasks(string taskName)
		{
			// Only rows where the named task is the parent are deleted, and rows where it is the
			// contained task stay; an unknown name deletes nothing.
			BXRoleManager.ExecuteNonQuery("DELETE TIT FROM b_TasksInTasks TIT INNER JOIN b_Tasks T ON T.ID = TIT.ParentID WHERE T.TaskName = @taskName", null,
				BXRoleManager.Param("@taskName", SqlDbType.NVarChar, taskName));
			BXRoleManager.RefreshOperationsCache(null);
		}

		/// <summary>
		/// Takes every operation out of the task.
		/// </summary>
		public static void RemoveTaskFromOperations(string taskName)
		{
			// The task row and its links to other tasks stay; only its rows in b_TasksOperations
			// are deleted.
			BXRoleManager.ExecuteNonQuery("DELETE TSO FROM b_TasksOperations TSO INNER JOIN b_Tasks T ON T.ID = TSO.TaskID WHERE T.TaskName = @taskName", null,
				BXRoleManager.Param("@taskName", SqlDbType.NVarChar, taskName));
			BXRoleManager.RefreshOperationsCache(null);
		}
	}
}
