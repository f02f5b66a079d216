/*
 * Turns one schema field, operator and value into a parameterized SQL condition. Build runs on the
 * first read of any condition property and fills the condition text, its key, the join chain and
 * the SqlParameter array together, so every accessor sees the same generated parameter names. The
 * key comes from GetKey over the field's joins. Ordinary fields go through BuildCustomString,
 * which writes the SQL text and appends parameters with unique names; calculated fields supply
 * their own text and parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Одно условие фильтра: поле схемы, оператор и значение.
	/// </summary>
	/// <remarks>
	/// The condition is keyed by the tables of the joins marked as separate queries, joined with a
	/// dot ("" for conditions on the root table and plain joins), so that the entity can turn the
	/// other keys into sub-queries.
	/// </remarks>
	[Serializable]
	public class BXFilterItem : IBXFilterItem
	{
		/// <summary>
		/// Matches the three characters that SQL Server LIKE treats specially; each match is
		/// wrapped in brackets, so "50%_off" becomes "50[%][_]off".
		/// </summary>
		private static readonly Regex escapeLikeRegex = new Regex(@"[%_\[]", RegexOptions.Compiled);
		/// <summary>
		/// Any character other than a letter, digit or underscore in a field's parameter name
		/// becomes an underscore, so the generated name stays a plain identifier.
		/// </summary>
		private static readonly Regex parameterNameRegex = new Regex(@"[^A-Za-z0-9_]", RegexOptions.Compiled);
		/// <summary>
		/// Shared by all instances and threads; Interlocked increments keep generated parameter
		/// names distinct when several items are merged into one query.
		/// </summary>
		private static int parameterCounter = 0;

		public BXSchemeFieldBase filterField;
		public BXSqlFilterOperators filterOperator;
		public object filterValue;

		/// <summary>
		/// These five fields are filled together by Build; a null filterString means nothing has
		/// been built yet.
		/// </summary>
		private string filterKey;
		private string rawFilterString;
		private Dictionary<string, string> filterString;
		private Dictionary<string, List<BXFrom>> filterTables;
		private SqlParameter[] filterParameter;

		public BXFilterItem(BXSchemeFieldBase filterField, BXSqlFilterOperators filterOperator, object filterValue)
		{
			if (filterField == null)
				throw new ArgumentNullException("filterField");

			this.filterField = filterField;
			this.filterOperator = filterOperator;
			this.filterValue = filterValue;
		}

		#region IBXFilterItem

		public Dictionary<string, string> FilterString
		{
			get
			{
				Build();
				return filterString;
			}
		}

		public Dictionary<string, List<BXFrom>> FilterTables
		{
			get
			{
				Build();
				return filterTables;
			}
		}

		public SqlParameter[] FilterParameter
		{
			get
			{
				Build();
				return filterParameter;
			}
		}

		public string FilterKey
		{
			get
			{
				Build();
				return filterKey;
			}
		}

		public KeyValuePair<BXSqlFilterOperators, object>? SearchItem(BXSchemeFieldBase field)
		{
			if (field == null || filterField == null || !filterField.Equals(field))
				return null;
			return new KeyValuePair<BXSqlFilterOperators, object>(filterOperator, filterValue);
		}

		public string GetRawFilterString()
		{
			Build();
			return rawFilterString;
		}

		#endregion

		/// <summary>
		/// The condition is built once, on first access, so its parameter names stay the same for
		/// every later read.
		/// </summary>
		private void Build()
		{
			if (filterString != null)
				return;

			Dictionary<string, string> strings = new Dictionary<string, string>();
			Dictionary<string, List<BXFrom>> tables = new Dictionary<string, List<BXFrom>>();
			List<SqlParameter> parameters = new List<SqlParameter>();
			string key = GetKey(filterField);
			string condition;

			BXCalculatedFieldBase calculated = filterField as BXCalculatedFieldBase;
			if (calculated != null)
			{
				// A calculated field writes its own condition; an empty one adds nothing to WHERE.
				KeyValuePair<string, SqlParameter[]> result;
				condition = null;
				if (calculated.DoFilter(filterOperator, filterValue, out result))
				{
					condition = result.Key;
					if (result.Value != null)
						parameters.AddRange(result.Value);
				}
			}
			else
				condition = BuildCustomString(filterField.QueryName, filterField.Type, filterOperator, filterValue, filterField.ParameterName, parameters);

			// Only fields reached through joins record their join chain, under the same key as
			// their condition, so the base filter can look up the joins for each sub-query key.
			if (filterField.AssignTo.Count > 0)
				tables[key] = BXFrom.GetFrom(filterField);
			// A field may produce no condition text; it then adds its joins but nothing to WHERE.
			if (!string.IsNullOrEmpty(condition))
				strings[key] = condition;

			filterKey = key;
			rawFilterString = condition ?? string.Empty;
			filterTables = tables;
			filterParameter = parameters.ToArray();
			// Assigned last because it is the flag Build checks on entry.
			filterString = strings;
		}

		internal static string GetKey(BXSchemeFieldBase field)
		{
			StringBuilder sb = new StringBuilder();
			// Keys follow AssignTo order: two separate-query joins to tables A and B give "A.B".
			// Joins not marked SeparateQuery add nothing, so a field on plain joins gets the empty
			// root key.
			foreach (BXSchemeFieldBase.BXAssignField assign in field.AssignTo)
			{
				if (!assign.SeparateQuery)
					continue;
				if (sb.Length > 0)
					sb.Append('.');
				sb.Append(assign.AssignTo.Table);
			}
			return sb.ToString();
		}

		private static string NextParameterName(string name)
		{
			// With name "@User.Id" and the counter at 6 this gives "@f_User_Id_7"; a null or empty
			// name gives "@f_p_7".
			string baseName = string.IsNullOrEmpty(name) ? "p" : parameterNameRegex.Replace(name.TrimStart('@'), "_");
			return string.Format("@f_{0}_{1}", baseName, Interlocked.Increment(ref parameterCounter));
		}

		private static SqlParameter CreateParameter(string name, SqlDbType? type, object value)
		{
			SqlParameter p = new SqlParameter();
			p.ParameterName = name;
			if (type != null)
				p.SqlDbType = type.Value;
			// Only null elements of an In list reach here with null, since a null value is handled
			// earlier; they are sent as DBNull.
			p.Value = value ?? DBNull.Value;
			return p;
		}

		/// <summary>
		/// Строит условие для выражения, оператора и значения; параметры добавляются в список.
		/// </summary>
		public static string BuildCustomString(string expression, SqlDbType? type, BXSqlFilterOperators operation, object value, string parameterName, List<SqlParameter> parameters)
		{
			if (string.IsNullOrEmpty(expression))
				throw new ArgumentException("Is not defined!", "expression");
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			// DBNull is treated like null so both reach the IS NULL branch below.
			if (value == DBNull.Value)
				value = null;

			// A null value is compared with IS NULL; only the negative operators give IS NOT NULL.
			if (value == null)
			{
				if (operation == BXSqlFilterOperators.NotEqual || operation == BXSqlFilterOperators.NotLike)
					return expression + " IS NOT NULL";
				return expression + " IS NULL";
			}

			string name;
			switch (operation)
			{
				case BXSqlFilterOperators.In:
					{
						List<object> values = new List<object>();
						// A string is enumerable but counts as one value, so it is not split into
						// characters.
						if (value is IEnumerable && !(value is string))
						{
							foreach (object v in (IEnumerable)value)
								values.Add(v);
						}
						else
							values.Add(value);

						// An empty set matches nothing.
						if (values.Count == 0)
							return "1 = 2";

						StringBuilder sb = new StringBuilder();
						sb.Append(expression).Append(" IN (");
						for (int i = 0; i < values.Count; i++)
						{
							// Each element gets its own parameter: values {1, 2, 3} give "expr IN
							// (@f_x_1, @f_x_2, @f_x_3)" and three parameters.
							name = NextParameterName(parameterName);
							if (i > 0)
								sb.Append(", ");
							sb.Append(name);
							parameters.Add(CreateParameter(name, type, values[i]));
						}
						sb.Append(")");
						return sb.ToString();
					}
				case BXSqlFilterOperators.Like:
				case BXSqlFilterOperators.NotLike:
				case BXSqlFilterOperators.StartsLike:
				case BXSqlFilterOperators.EndsLike:
					{
						// Percent, underscore and opening bracket are wrapped in brackets so LIKE reads
						// them literally.
						string escaped = escapeLikeRegex.Replace(Convert.ToString(value), "[$0]");
						string pattern;
						switch (operation)
						{
							case BXSqlFilterOperators.StartsLike:
								pattern = escaped + "%";
								break;
							case BXSqlFilterOperators.EndsLike:
								pattern = "%" + escaped;
								break;
							default:
								pattern = "%" + escaped + "%";
								break;
						}
						name = NextParameterName(parameterName);
						SqlDbType? likeType = type;
						// The pattern is always a string, so VarChar, Char and Text are kept and
						// any other type, including none, becomes NVarChar.
						if (likeType != SqlDbType.VarChar && likeType != SqlDbType.Char && likeType != SqlDbType.Text)
							likeType = SqlDbType.NVarChar;
						parameters.Add(CreateParameter(name, likeType, pattern));
						return expression + (operation == BXSqlFilterOperators.NotLike ? " NOT LIKE " : " LIKE ") + name;
					}
				default:
					{
						string op;
						switch (operation)
						{
							case BXSqlFilterOperators.Greater:
								op = " > ";
								break;
							case BXSqlFilterOperators.GreaterOrEqual:
								op = " >= ";
								break;
							case BXSqlFilterOperators.Less:
								op = " < ";
								break;
							case BXSqlFilterOperators.LessOrEqual:
								op = " <= ";
								break;
							case BXSqlFilterOperators.NotEqual:
								op = " <> ";
								break;
							// Equal and any operator not listed above compare with equality.
							default:
								op = " = ";
								break;
						}
						name = NextParameterName(parameterName);
						parameters.Add(CreateParameter(name, type, value));
						return expression + op + name;
					}
			}
		}
	}
}
