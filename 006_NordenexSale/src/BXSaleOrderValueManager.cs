/*
 * Stores and loads each order's user field values through three stored procedures, keyed by order
 * id and run in the caller's transaction. SetValues turns every non-null value into one `p`
 * element of a single XML document and sends it as one Xml parameter. GetValues reads rows back
 * and groups them by code into properties. Values go out through ConvertToString and come back
 * through ConvertFromString, both using invariant culture for numbers and dates. A field
 * description found by code supplies id, code, name, SQL type and multiplicity; otherwise the
 * property's own data is used.
 */
using System.Xml;
using System;
using Nordenex.Services.Text;
using Nordenex.DataLayer;
using System.Data;
using System.Text;
using System.Collections.Generic;
using Nordenex.DataTypes;
using System.Globalization;
using System.Data.SqlTypes;


namespace Nordenex.Sale
{
	/// <summary>
	/// This class provides all the methods for managing user fields of the sales module.
	/// </summary>
	public static class BXSaleOrderValueManager
	{
		/// <summary>
		/// Adds a new or updates existing values for user field list of the specified order.
		/// </summary>
		/// <param name="orderId">Identifier of the order to update user fields in.</param>
		/// <param name="fields">The set of descriptions of user fields.</param>
		/// <param name="values">Dictionary of values to set.</param>
		/// <param name="tran">Transaction.</param>
		public static void SetValues(int orderId, BXSaleOrderFieldCollection fields, BXCustomPropertyCollection values, BXSqlTransaction tran)
		{
			StringBuilder xml = new StringBuilder();
			xml.Append("<properties>");

			foreach (var pair in values)
			{
				// The lookup is by the dictionary key and may give null, in which case the
				// attributes below fall back to the property's own FieldId, Name and UserLikeName.
				BXSaleOrderField field = fields[pair.Key];

				foreach (object value in pair.Value.Values)
				{

                    // Null values are skipped, so they never reach ConvertToString, which would
                    // throw on them.
                    if (value != null)
					{
						xml.Append("<p id=\"");
						xml.Append(field != null ? field.Id : pair.Value.FieldId);
						xml.Append("\" code=\"");
						// The code attribute falls back in order: field code, then a non-empty
						// property Name, then the dictionary key.
						xml.Append(field != null ? field.Code : (!string.IsNullOrEmpty(pair.Value.Name) ? pair.Value.Name : pair.Key));
						xml.Append("\" name=\"");
						xml.Append(BXStringUtility.XmlEncode(field != null ? field.Name : pair.Value.UserLikeName));
						xml.Append("\">");
						xml.Append(BXStringUtility.XmlEncode(ConvertToString(value)));
						xml.Append("</p>");
					}
				}
			}

			// With no non-null values the procedure still receives an empty properties element.
			xml.Append("</properties>");

			using (BXSqlCommand statement = new BXSqlCommand("SaleOrder_SetValues").InTransaction(tran))
			{
				statement.CommandType = CommandType.StoredProcedure;
				statement.AddParameter("@orderId", SqlDbType.Int, orderId);
				statement.AddParameter("@values", SqlDbType.Xml, xml.ToString());
				statement.ExecuteNonQuery();
			}
			xml.Length = 0;
		}

		/// <summary>
		/// Returns the order's user fields.
		/// </summary>
		/// <param name="orderId">Order identifier.</param>
		/// <param name="fields">The set of descriptions of user fields.</param>
		/// <param name="tran">Transaction.</param>
		public static BXCustomPropertyCollection GetValues(int orderId, BXSaleOrderFieldCollection fields, BXSqlTransaction tran)
		{
			BXCustomPropertyCollection result = new BXCustomPropertyCollection();

			using (BXSqlCommand command = new BXSqlCommand("SaleOrder_GetValues").InTransaction(tran))
			{
				command.CommandType = CommandType.StoredProcedure;
				command.AddParameter("@orderId", SqlDbType.Int, orderId);
				// SequentialAccess requires columns to be read in ascending ordinal order, which
				// is why the reads below go 0, 1, 2, 3.
				using (BXSqlDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
				{
					const int fieldId = 0;
					const int code = 1;
					const int name = 2;
					const int value = 3;

					while (reader.Read())
					{
						int id = reader.GetInt32(fieldId);
						string itemCode = reader.GetStringRaw(code);
						string userLikeName = reader.GetStringRaw(name);
						string itemValue = reader.GetStringRaw(value);

						BXSaleOrderField field = fields[itemCode];

						BXCustomProperty item;
						// The first row for a code creates the property, typed from the field or
						// as NVarChar when no field matches. On later rows, a code with no field
						// becomes multiple and keeps every row. A matched single-valued field
						// skips its extra rows, so three rows for such a code yield only the first
						// value.
						if (!result.TryGetValue(itemCode, out item))
							result[itemCode] = item = new BXCustomProperty(itemCode, id, field != null ? field.CustomType.DbType : SqlDbType.NVarChar, field != null ? field.Multiple : false, null) { UserLikeName = userLikeName };
						else if (field == null)
							item.IsMultiple = true;
						else if (!item.IsMultiple)
							continue;

						// The text is parsed with the property's DbType, so a matched field's type
						// decides the runtime type of each value.
						item.Values.Add(ConvertFromString(item.DbType, itemValue));
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Deletes all order's user fields.
		/// </summary>
		/// <param name="orderId">Identifier of the order to delete user fields in.</param>
		/// <param name="tran">Transaction.</param>
		public static void DeleteValues(int orderId, BXSqlTransaction tran)
		{
			using (BXSqlCommand statement = new BXSqlCommand("SaleOrder_DeleteValues").InTransaction(tran))
			{
				statement.CommandType = CommandType.StoredProcedure;
				statement.AddParameter("@orderId", SqlDbType.Int, orderId);
				statement.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Numeric cases parse with invariant culture and throw on malformed text. Types not listed
		/// throw InvalidOperationException.
		/// </summary>
		internal static object ConvertFromString(SqlDbType type, string value)
		{
			bool v1;
			int v2;
			switch (type)
			{
				// Bit parsing is lenient: "true" or "false" first, then any integer where non-zero
				// is true, then "Y" or "T" in any case. For example "2" gives true, while "N" or
				// empty text gives false.
				case SqlDbType.Bit:
					if (bool.TryParse(value, out v1))
						return v1;

					if (int.TryParse(value, out v2))
						return v2 != 0;

					if (string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "T", StringComparison.OrdinalIgnoreCase))
						return true;

					return false;

				case SqlDbType.BigInt:
					return long.Parse(value, CultureInfo.InvariantCulture.NumberFormat);

				case SqlDbType.Int:
					return int.Parse(value, CultureInfo.InvariantCulture.NumberFormat);

				case SqlDbType.SmallInt:
					return short.Parse(value, CultureInfo.InvariantCulture.NumberFormat);

				case SqlDbType.TinyInt:
					return byte.Parse(value, CultureInfo.InvariantCulture.NumberFormat);

				case SqlDbType.Float:
					return double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);

				case SqlDbType.Real:
					return float.Parse(value, CultureInfo.InvariantCulture.NumberFormat);

				case SqlDbType.Decimal:
				case SqlDbType.Money:
				case SqlDbType.SmallMoney:
					return decimal.Parse(value, CultureInfo.InvariantCulture.NumberFormat);

				case SqlDbType.Char:
				case SqlDbType.NChar:
				case SqlDbType.Text:
				case SqlDbType.NText:
				case SqlDbType.NVarChar:
				case SqlDbType.VarChar:
				case SqlDbType.Xml:
					return value;

				// Every date and time type comes back as DateTime, including Time.
				case SqlDbType.DateTime:
				case SqlDbType.Date:
				case SqlDbType.Time:
				case SqlDbType.SmallDateTime:
				case SqlDbType.DateTime2:
					return DateTime.Parse(value, CultureInfo.InvariantCulture.DateTimeFormat);

				// This yields SqlGuid rather than Guid; ConvertToString has a branch for both.
				case SqlDbType.UniqueIdentifier:
					return SqlGuid.Parse(value);

				default:
					throw new InvalidOperationException("Unsupported type");
			}
		}

		/// <summary>
		/// Dispatch is on the exact runtime type, and value must not be null because GetType is
		/// called on it.
		/// </summary>
		internal static string ConvertToString(object value)
		{
			Type type = value.GetType();
			if (type == typeof(int) || type == typeof(byte))
				return Convert.ToString(value, CultureInfo.InvariantCulture.NumberFormat);
			else if (type == typeof(string))
				return value.ToString();
			else if (type == typeof(DateTime))
				return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture.DateTimeFormat);
			else if (type == typeof(Guid))
			{
				Guid guid = (Guid)value;
				return guid.ToString("N");
			}
			else if (
				type == typeof(uint)
				|| type == typeof(long)
				|| type == typeof(ulong)
				|| type == typeof(short)
				|| type == typeof(ushort)
				|| type == typeof(sbyte)
			)
			{
				return Convert.ToString(value, CultureInfo.InvariantCulture.NumberFormat);
			}
			else if (type == typeof(bool))
			{
				// The text is "True" or "False", which bool.TryParse accepts in ConvertFromString.
				return value.ToString();
			}
			else if (type == typeof(SqlGuid))
			{
				return ((SqlGuid)value).Value.ToString("N");
			}
			else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
			{
				// Invariant culture always writes a period as the decimal separator, so 1.5
				// becomes "1.5" and never "1,5".
				return Convert.ToString(value, CultureInfo.InvariantCulture.NumberFormat);
			}

			// Any other type reaches this line and uses its own ToString.
			return value.ToString();
		}
	}
}
