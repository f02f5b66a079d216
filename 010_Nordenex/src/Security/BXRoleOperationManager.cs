/*
 * Reads and writes the rows of b_Operations through hand-built SQL commands. GetList is the one
 * query path: it makes a WHERE clause itself for the Task.ID filter item, passes every other item
 * to BXRoleManager.MakeWhere against the fields map, and hands the command to ReadOperations,
 * which builds the BXRoleOperation objects. GetById and GetByName call GetList with one equality
 * filter, and Create reads its new row back through GetById. Writes go through
 * BXRoleManager.ExecuteNonQuery, after which Update calls BXUserDependency.Reset and Delete calls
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
	/// Operations (b_Operations): the named rights that modules check, see
	/// <see cref="BXPrincipal.IsCanOperate(string)"/>.
	/// </summary>
	public static class BXRoleOperationManager
	{
		/// <summary>
		/// The column order here is the ordinal order ReadOperations reads (0 ID, 1 OperationName,
		/// 2 OperationType, 3 ModuleID, 4 Comment), so a change to one needs the same change to the
		/// other.
		/// </summary>
		private const string OperationColumns = "O.ID, O.OperationName, O.OperationType, O.ModuleID, O.Comment";

		/// <summary>
		/// Maps filter and sort names, compared without regard to case, to columns and SQL types
		/// for MakeWhere and GetOrderBy; "id" and "operationid" both map to O.ID, which is how
		/// Get("ID", ...) finds its column.
		/// </summary>
		private static readonly Dictionary<string, BXFieldDescription> fields = new Dictionary<string, BXFieldDescription>(StringComparer.InvariantCultureIgnoreCase)
		{
			{ "id", new BXFieldDescription("O.ID", SqlDbType.Int) },
			{ "operationid", new BXFieldDescription("O.ID", SqlDbType.Int) },
			{ "operationname", new BXFieldDescription("O.OperationName", SqlDbType.NVarChar) },
			{ "operationtype", new BXFieldDescription("O.OperationType", SqlDbType.NVarChar) },
			{ "moduleid", new BXFieldDescription("O.ModuleID", SqlDbType.NVarChar) },
			{ "comment", new BXFieldDescription("O.Comment", SqlDbType.NVarChar) }
		};

		/// <summary>
		/// An empty result gives an empty collection, not null; the reader is disposed by the using
		/// block before the list is returned.
		/// </summary>
		private static BXRoleOperationCollection ReadOperations(BXSqlCommand command)
		{
			BXRoleOperationCollection result = new BXRoleOperationCollection();
			using (BXSqlDataReader reader = command.ExecuteReader())
			{
				// ID and OperationName are read with no DBNull check, while the last three columns
				// become null when the database value is NULL.
				while (reader.Read())
					result.Add(new BXRoleOperation(
						reader.GetInt32(0),
						reader.GetString(1),
						reader.IsDBNull(2) ? null : reader.GetString(2),
						reader.IsDBNull(3) ? null : reader.GetString(3),
						reader.IsDBNull(4) ? null : reader.GetString(4)));
			}
			return result;
		}

		/// <summary>
		/// The filter name "Task.ID" gives the operations put into a task.
		/// </summary>
		public static BXRoleOperationCollection GetList(BXFormFilter filter, BXOrderBy_old orderBy)
		{
			using (BXSqlCommand command = new BXSqlCommand())
			{
				StringBuilder sql = new StringBuilder("SELECT " + OperationColumns + " FROM b_Operations O");
				List<string> conditions = new List<string>();
				BXFormFilter rest = new BXFormFilter();
				if (filter != null)
					foreach (BXFormFilterItem item in filter)
					{
						// A Task.ID item becomes a sub-query on b_TasksOperations compared with =,
						// whatever operator the item carries; the parameter name uses the current
						// number of conditions, so two such items get @task0 and @task1 and don't
						// collide.
						if (string.Equals(item.filterName, "Task.ID", StringComparison.InvariantCultureIgnoreCase))
						{
							string parameter = "@task" + conditions.Count;
							conditions.Add("O.ID IN (SELECT OperationID FROM b_TasksOperations WHERE TaskID = " + parameter + ")");
							// A null filter value is sent as DBNull.Value because a parameter
							// value can't be a CLR null.
							command.AddParameter(parameter, SqlDbType.Int, item.filterValue ?? DBNull.Value);
						}
						else
							rest.Add(item);
					}
				// The remaining items go to MakeWhere with the same command, so their parameters
				// land on it too; its text is joined by AND after the task conditions.
				string where = BXRoleManager.MakeWhere(rest, fields, command);
				if (!string.IsNullOrEmpty(where))
					conditions.Add(where);
				if (conditions.Count > 0)
					sql.Append(" WHERE ").Append(string.Join(" AND ", conditions.ToArray()));
				string order = BXDatabaseHelper.GetOrderBy(orderBy, fields);
				// With no usable sort the rows come in ID order, so the first match is the one
				// with the lowest ID.
				sql.Append(" ORDER BY ").Append(string.IsNullOrEmpty(order) ? "O.ID" : order);
				command.CommandText = sql.ToString();
				return ReadOperations(command);
			}
		}

		private static BXRoleOperation Get(string name, object value)
		{
			// orderBy is null here, so GetList orders by O.ID and the first element is the match
			// with the lowest ID.
			BXRoleOperationCollection operations = GetList(new BXFormFilter(new BXFormFilterItem(name, value, BXSqlFilterOperators.Equal)), null);
			return operations.Count > 0 ? operations[0] : null;
		}

		public static BXRoleOperation GetById(int operationId)
		{
			return Get("ID", operationId);
		}

		public static BXRoleOperation GetByName(string operationName)
		{
			// A null or empty name returns null without a database call.
			if (string.IsNullOrEmpty(operationName))
				return null;
			return Get("OperationName", operationName);
		}

		public static BXRoleOperation Create(string operationName, string moduleId)
		{
			if (string.IsNullOrEmpty(operationName))
				throw new ArgumentNullException("operationName");
			// The batch inserts and then selects SCOPE_IDENTITY() cast to int, so ExecuteScalar
			// returns the ID made by this insert; OperationType and Comment are not set here.
			using (BXSqlCommand command = new BXSqlCommand("INSERT INTO b_Operations (OperationName, ModuleID) VALUES (@operationName, @moduleId); SELECT CAST(SCOPE_IDENTITY() AS int);"))
			{
				command.AddParameter("@operationName", SqlDbType.NVarChar, operationName);
				command.AddParameter("@moduleId", SqlDbType.NVarChar, (object)moduleId ?? DBNull.Value);
				// The new row is read back by ID so the returned object holds the stored values.
				return GetById(Convert.ToInt32(command.ExecuteScalar()));
			}
		}

		public static void Update(BXRoleOperation operation)
		{
			if (operation == null)
				throw new ArgumentNullException("operation");
			BXRoleManager.ExecuteNonQuery("UPDATE b_Operations SET OperationName = @operationName, OperationType = @operationType, ModuleID = @moduleId, Comment = @comment WHERE ID = @id", null,
				BXRoleManager.Param("@operationName", SqlDbType.NVarChar, operation.OperationName),
				BXRoleManager.Param("@operationType", SqlDbType.NVarChar, operation.OperationType),
				BXRoleManager.Param("@moduleId", SqlDbType.NVarChar, operation.ModuleId),
				BXRoleManager.Param("@comment", SqlDbType.NVarChar, operation.Comment),
				BXRoleManager.Param("@id", SqlDbType.Int, operation.OperationId));
			BXUserDependency.Reset();
		}

		/// <summary>
		/// Deletes the operation with its links to tasks and roles.
		/// </summary>
		public static bool Delete(int operationId)
		{
			// The link rows in b_TasksOperations and b_RolesOperations are deleted before the
			// operation row, all in one batch that shares the @id parameter.
			int count = BXRoleManager.ExecuteNonQuery(@"
DELETE FROM b_TasksOperations WHERE OperationID = @id;
DELETE FROM b_RolesOperations WHERE OperationID = @id;
DELETE FROM b_Operations WHERE ID = @id;", null,
				BXRoleManager.Param("@id", SqlDbType.Int, operationId));
			// The cache is refreshed after the links are gone, because the rights that tasks and
			// roles grant have changed.
			BXRoleManager.RefreshOperationsCache(null);
			return count > 0;
		}
	}
}
