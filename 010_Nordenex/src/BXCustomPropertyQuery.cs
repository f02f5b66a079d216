namespace Nordenex
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Text;

	using Nordenex.DataLayer;

	/// <summary>
	/// Parts of an SQL query over the custom property values of an entity (table b_cts_&lt;entity&gt;
	/// under the alias Properties). Filter and order items that name no property column
	/// ("Properties.&lt;name&gt;" or the bare field name) are left to the caller.
	/// </summary>
	public class BXCustomPropertyQuery
	{
		private const string Alias = "Properties";

		private string tableName;
		private string select = string.Empty;
		private string where;
		private string order = string.Empty;
		private SqlParameter[] sqlParameters;
		private Dictionary<string, BXCustomField> fields = new Dictionary<string, BXCustomField>(StringComparer.InvariantCultureIgnoreCase);

		public BXCustomPropertyQuery(string entityId, string[] properties, BXFormFilter filter, BXOrderBy_old order)
		{
			tableName = "b_cts_" + BXCustomEntityManager.GetCorrectEntityName(entityId);
			foreach (BXCustomField field in BXCustomEntityManager.GetFields(entityId))
				fields[field.Name] = field;

			BuildSelect(properties);
			BuildWhere(filter);
			BuildOrder(order);
		}

		/// <summary>
		/// Column list of the properties asked for; empty when none.
		/// </summary>
		public string Select
		{
			get { return select; }
		}

		public string From
		{
			get { return tableName + " " + Alias; }
		}

		/// <summary>
		/// Conditions joined with AND; "1 = 1" when the filter names no property.
		/// </summary>
		public string Where
		{
			get { return where; }
		}

		/// <summary>
		/// ORDER BY items without the keywords; empty when the order names no property.
		/// </summary>
		public string Order
		{
			get { return order; }
		}

		public SqlParameter[] SqlParameters
		{
			get { return sqlParameters; }
		}

		/// <summary>
		/// LEFT JOIN of the property table to the owner's id column.
		/// </summary>
		public string Join(string idColumn)
		{
			return string.Format("LEFT JOIN {0} ON {1}.ValueId = {2}", From, Alias, idColumn);
		}

		/// <summary>
		/// The column of a property name, or null when the name is no property.
		/// </summary>
		private string GetColumn(string name, out SqlDbType type)
		{
			type = SqlDbType.NVarChar;
			if (string.IsNullOrEmpty(name))
				return null;
			string fieldName = name.StartsWith(Alias + ".", StringComparison.InvariantCultureIgnoreCase) ? name.Substring(Alias.Length + 1) : name;
			if (string.Equals(fieldName, "ValueId", StringComparison.InvariantCultureIgnoreCase))
			{
				type = SqlDbType.Int;
				return Alias + ".ValueId";
			}
			BXCustomField field;
			if (!fields.TryGetValue(fieldName, out field))
				return null;
			BXCustomType customType = BXCustomTypeManager.GetCustomType(field.CustomTypeId);
			if (customType != null && !field.Multiple)
				type = customType.DbType;
			return Alias + ".[" + field.Name + "]";
		}

		private void BuildSelect(string[] properties)
		{
			if (properties == null)
				return;
			List<string> columns = new List<string>();
			SqlDbType type;
			foreach (string property in properties)
			{
				if (property == "*" || string.Equals(property, Alias + ".*", StringComparison.InvariantCultureIgnoreCase))
				{
					columns.Add(Alias + ".*");
					continue;
				}
				string column = GetColumn(property, out type);
				if (column != null && !columns.Contains(column))
					columns.Add(column);
			}
			select = string.Join(", ", columns.ToArray());
		}

		private void BuildWhere(BXFormFilter filter)
		{
			BXSqlFilterCollection conditions = new BXSqlFilterCollection();
			if (filter != null)
			{
				SqlDbType type;
				foreach (BXFormFilterItem item in filter)
				{
					string column = GetColumn(item.filterName, out type);
					if (column != null)
						conditions.Add(new BXSqlFilter(column, item.filterOperator, item.filterValue, type));
				}
			}
			BXSqlFilterAnd and = new BXSqlFilterAnd(conditions);
			where = conditions.Count > 0 ? and.FilterString : "1 = 1";
			sqlParameters = and.FilterParameter;
		}

		private void BuildOrder(BXOrderBy_old orderBy)
		{
			if (orderBy == null)
				return;
			StringBuilder result = new StringBuilder();
			SqlDbType type;
			foreach (KeyValuePair<string, string> item in orderBy)
			{
				string column = GetColumn(item.Key, out type);
				if (column == null)
					continue;
				if (result.Length > 0)
					result.Append(", ");
				result.Append(column);
				result.Append(string.Equals(item.Value, "desc", StringComparison.InvariantCultureIgnoreCase) ? " DESC" : " ASC");
			}
			order = result.ToString();
		}
	}
}
