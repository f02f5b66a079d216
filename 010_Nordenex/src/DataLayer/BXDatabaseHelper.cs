/*
 * Static helpers that turn values into SqlParameter objects or into literal T-SQL text, read
 * possibly-NULL columns with fallback values, and build ORDER BY clauses. ConvertOrderBy parses a
 * "name direction" string into a BXOrderBy_old, and GetOrderBy maps such an object through a field
 * dictionary to column names. GetSqlString picks a literal form from the runtime type of the
 * value, using the private GetSQLCleanString and GetSQLDate helpers for text and dates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace Nordenex.DataLayer
{
	#region predsignature
	public class BXDatabaseHelper
	{
		#region predsignature
		/// <summary>
		/// A null value becomes DBNull.Value and the parameter is marked nullable; any other value,
		/// including DBNull itself, is stored as given.
		/// </summary>
		public static SqlParameter CreateInputParam(string paramName, SqlDbType dbType, object objValue)
		{
			SqlParameter param = new SqlParameter(paramName, dbType);
			if (objValue == null)
			{
				param.IsNullable = true;
				param.Value = DBNull.Value;
			}
			else
			{
				param.Value = objValue;
			}
			return param;
		}

		#endregion

		#region predsignature
		public static string GetNullableString(IDataReader reader, int col)
		{
			// IsDBNull is checked first because GetString throws on a database NULL; returning
			// null lets callers tell NULL apart from an empty string.
			if (!reader.IsDBNull(col))
				return reader.GetString(col);
			else
				return null;
		}

		#endregion
		#region predsignature
		public static DateTime GetNullableDateTime(SqlDataReader reader, int col)
		{
			// DateTime cannot be null, so a database NULL comes back as DateTime.MinValue, and
			// callers must treat MinValue as the NULL marker.
			if (!reader.IsDBNull(col))
				return reader.GetDateTime(col);
			else
				return DateTime.MinValue;
		}

		#endregion

		#region predsignature
		public static int GetNullableInt(SqlDataReader reader, int col)
		{
			// A NULL column yields 0, the same value a stored zero gives.
			if (!reader.IsDBNull(col))
				return reader.GetInt32(col);
			else
				return 0;
		}

		#endregion

		#region predsignature
		/// <summary>
		/// Keys are lowercased before the lookup, so the fields dictionary needs lowercase keys to
		/// match, and keys it lacks are skipped without error. An empty string comes back when
		/// sortOrder is null or no key matches.
		/// </summary>
		public static string GetOrderBy(BXOrderBy_old sortOrder, Dictionary<string, BXFieldDescription> fields)
		{
			string retVal = "";

			if ((sortOrder != null))
			{
				bool isFirst = true;
				foreach (KeyValuePair<string, string> kvp in sortOrder)
				{
					string name = kvp.Key.ToLowerInvariant();
					string order = kvp.Value.ToLowerInvariant();
					// Only "desc" in any case keeps descending order; every other direction text,
					// including misspellings, becomes asc.
					order = "desc".Equals(order, StringComparison.InvariantCultureIgnoreCase) ? "desc" : "asc";

					if (fields.ContainsKey(name))
					{
						// The separator goes before every term after the first, so two matched
						// fields a and b give " a asc,  b desc", with a leading space and a
						// doubled space.
						if (!isFirst)
							retVal += ", ";
						retVal += " " + fields[name].fieldName + " " + order;
						isFirst = false;
					}
				}
			}
			return retVal;
		}

		#endregion

		#region predsignature
		private static string GetSQLDate(DateTime date)
		{
			// Parts are not zero-padded, so a time of 9:07:03 is written as 9:7:3, and
			// milliseconds are dropped.
			string str = date.Year.ToString() + "-" +
						date.Month.ToString() + "-" +
						date.Day.ToString() + " " +
						date.Hour.ToString() + ":" +
						date.Minute.ToString() + ":" +
						date.Second.ToString();

			return str;
		}

		#endregion
		#region predsignature
		private static string GetSQLCleanString(string str)
		{
			// Doubling each single quote lets the text sit inside a quoted T-SQL literal: it's
			// becomes it''s.
			str = str.Replace("'", "''");

			return str;
		}

		#endregion
		#region predsignature
		/// <summary>
		/// SqlDbType values for which GetSqlString writes an enum as its number rather than as its
		/// quoted name.
		/// </summary>
		private static readonly SqlDbType[] integers = new SqlDbType[]
		{
			SqlDbType.Int,
			SqlDbType.Bit,
			SqlDbType.SmallInt,
			SqlDbType.BigInt
		};

		public static string GetSqlString(Object value)
		{
			return BXDatabaseHelper.GetSqlString(value, null);
		}

		public static string GetSqlString(Object value, SqlDbType? dbType)
		{
			// The type checks run in order and the first match wins; bool is tested before the
			// ToString fallback so that it prints 1 or 0 rather than True or False.
			if ((value == null) || Convert.IsDBNull(value))
				return "NULL";

			if (value is string)
				return "'" + BXDatabaseHelper.GetSQLCleanString((string)value) + "'";
			if (value is char)
				return "'" + BXDatabaseHelper.GetSQLCleanString(new string((char)value, 1)) + "'";
			// Style 120 tells SQL Server to read the year-month-day hour:minute:second form that
			// GetSQLDate builds.
			if (value is DateTime)
				return "convert(datetime,'" + BXDatabaseHelper.GetSQLDate((DateTime)value) + "',120)";
			if (value is bool)
				return ((bool)value) ? "1" : "0";
			if (value is byte[])
			{
				byte[] data = (byte[])value;
				// Capacity is two hex digits per byte plus the 0x prefix; bytes 0x0A and 0xFF give
				// 0x0aff.
				StringBuilder builder = new StringBuilder(data.Length * 2 + 2);
				builder.Append("0x");
				for (int i = 0; i < data.Length; ++i)
					builder.Append(string.Format("{0:x2}", data[i]));
				return builder.ToString();
			}

			if (value is Enum)
			{
				// The (int) unbox requires the enum's underlying type to be int; without an
				// integer dbType the enum name is quoted instead, for example 'Active'.
				if (dbType.HasValue && Array.IndexOf<SqlDbType>(integers, dbType.Value) != -1)
					return ((int)value).ToString().Replace(',', '.');
				else
					return "'" + value.ToString() + "'";
			}
			else
				return value.ToString().Replace(',', '.');
		}

		#endregion

		#region predsignature
		/// <summary>
		/// Splits on single spaces: "name DESC" gives (name, DESC) and "name" gives (name, ASC).
		/// Null or empty input and any other part count, which includes a doubled space, give null.
		/// </summary>
		public static BXOrderBy_old ConvertOrderBy(string sortExpression)
		{
			BXOrderBy_old result = null;
			if (!string.IsNullOrEmpty(sortExpression))
			{
				string[] param = sortExpression.Split(' ');
				if (param.Length == 2)
				{
					result = new BXOrderBy_old();
					result.Add(param[0], param[1]);
				}
				else if (param.Length == 1)
				{
					result = new BXOrderBy_old();
					result.Add(param[0], "ASC");
				}
			}

			return result;
		}
		#endregion
	}
	#endregion
}
