// Stand-in for SQL Server (not the real product): T-SQL types, their storage in SQLite and their CLR values.
using System;
using System.Data;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>
	/// Converts between T-SQL type names, the declared types written into SQLite and CLR values.
	/// FromName and FromDecl parse a type, and ToDecl and ToTsql print one. ToStorage turns a CLR
	/// value into what SQLite holds, and ToClr turns it back by the column's type, raising SQL
	/// Server errors 245, 8115 or 241 on bad input.
	/// </summary>
	static class Types
	{
		public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
		public static readonly SqlType Int = new SqlType(SqlDbType.Int), BigInt = new SqlType(SqlDbType.BigInt), Bit = new SqlType(SqlDbType.Bit),
			Float = new SqlType(SqlDbType.Float), Dt = new SqlType(SqlDbType.DateTime), VarChar = new SqlType(SqlDbType.VarChar, 8000),
			NVarCharMax = new SqlType(SqlDbType.NVarChar, -1), Numeric38 = new SqlType(SqlDbType.Decimal, 0, 38, 0),
			Xml = new SqlType(SqlDbType.Xml, -1), Guid = new SqlType(SqlDbType.UniqueIdentifier, 16), VarBinaryMax = new SqlType(SqlDbType.VarBinary, -1),
			NText = new SqlType(SqlDbType.NText, -1);

		/// <summary>A type by its T-SQL name and its arguments (null when none; -1 for max).</summary>
		public static SqlType FromName(string name, int[] args)
		{
			int a0 = args != null && args.Length > 0 ? args[0] : 0, a1 = args != null && args.Length > 1 ? args[1] : 0;
			switch (name.ToLowerInvariant())
			{
				case "int": case "integer": return new SqlType(SqlDbType.Int);
				case "bigint": return new SqlType(SqlDbType.BigInt);
				case "smallint": return new SqlType(SqlDbType.SmallInt);
				case "tinyint": return new SqlType(SqlDbType.TinyInt);
				case "bit": return new SqlType(SqlDbType.Bit);
				case "float": return args != null && a0 > 0 && a0 <= 24 ? new SqlType(SqlDbType.Real) : new SqlType(SqlDbType.Float);
				case "real": return new SqlType(SqlDbType.Real);
				case "decimal": case "numeric": case "dec":
					return new SqlType(SqlDbType.Decimal, 0, (byte)(args != null ? a0 : 18), (byte)a1);
				case "money": return new SqlType(SqlDbType.Money, 0, 19, 4);
				case "smallmoney": return new SqlType(SqlDbType.SmallMoney, 0, 10, 4);
				// datetime2 and datetimeoffset become plain datetime, so their finer precision and
				// the offset are lost, unlike SQL Server, which keeps each as its own type.
				case "datetime": case "datetime2": case "datetimeoffset": return new SqlType(SqlDbType.DateTime);
				case "smalldatetime": return new SqlType(SqlDbType.SmallDateTime);
				case "date": return new SqlType(SqlDbType.Date);
				case "time": return new SqlType(SqlDbType.Time);
				case "nvarchar": case "sysname": return new SqlType(SqlDbType.NVarChar, args != null ? a0 : (name.Equals("sysname", StringComparison.OrdinalIgnoreCase) ? 128 : 1));
				case "varchar": return new SqlType(SqlDbType.VarChar, args != null ? a0 : 1);
				case "nchar": return new SqlType(SqlDbType.NChar, args != null ? a0 : 1);
				case "char": case "character": return new SqlType(SqlDbType.Char, args != null ? a0 : 1);
				case "ntext": return new SqlType(SqlDbType.NText, -1);
				case "text": return new SqlType(SqlDbType.Text, -1);
				case "xml": return new SqlType(SqlDbType.Xml, -1);
				case "varbinary": return new SqlType(SqlDbType.VarBinary, args != null ? a0 : 1);
				case "binary": return new SqlType(SqlDbType.Binary, args != null ? a0 : 1);
				case "image": return new SqlType(SqlDbType.Image, -1);
				case "timestamp": case "rowversion": return new SqlType(SqlDbType.Timestamp, 8);
				case "uniqueidentifier": return new SqlType(SqlDbType.UniqueIdentifier, 16);
				case "sql_variant": return new SqlType(SqlDbType.Variant);
			}
			return null;
		}

		/// <summary>The declared type written into SQLite (max as -1); INTEGER is kept for identity columns.</summary>
		public static string ToDecl(SqlType t)
		{
			string name = t.DbType == SqlDbType.Variant ? "sql_variant" : t.DbType.ToString().ToLowerInvariant();
			switch (t.DbType)
			{
				case SqlDbType.Decimal: return "decimal(" + t.Precision + "," + t.Scale + ")";
				case SqlDbType.NVarChar: case SqlDbType.VarChar: case SqlDbType.NChar: case SqlDbType.Char: case SqlDbType.VarBinary: case SqlDbType.Binary:
					return name + "(" + t.Length + ")";
				case SqlDbType.Float: return "float";
				case SqlDbType.Real: return "real";
			}
			return name;
		}

		public static string ToTsql(SqlType t)
		{
			string s = ToDecl(t);
			return s.Replace("(-1)", "(max)");
		}

		/// <summary>Parses a declared type of SQLite (as written by ToDecl).</summary>
		public static SqlType FromDecl(string decl)
		{
			if (string.IsNullOrEmpty(decl)) return null;
			decl = decl.Trim();
			int p = decl.IndexOf('(');
			string name = p < 0 ? decl : decl.Substring(0, p).Trim();
			int[] args = null;
			if (p >= 0)
			{
				string[] parts = decl.Substring(p + 1).TrimEnd(')', ' ').Split(',');
				args = new int[parts.Length];
				for (int i = 0; i < parts.Length; i++)
				{
					string a = parts[i].Trim();
					args[i] = a.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a, CultureInfo.InvariantCulture);
				}
			}
			return FromName(name, args);
		}

		public static bool IsString(SqlType t)
		{
			if (t == null) return false;
			switch (t.DbType)
			{
				case SqlDbType.NVarChar: case SqlDbType.VarChar: case SqlDbType.NChar: case SqlDbType.Char: case SqlDbType.NText: case SqlDbType.Text: case SqlDbType.Xml:
					return true;
			}
			return false;
		}
		public static bool IsUnicode(SqlType t) { return t != null && (t.DbType == SqlDbType.NVarChar || t.DbType == SqlDbType.NChar || t.DbType == SqlDbType.NText || t.DbType == SqlDbType.Xml); }
		public static bool IsDate(SqlType t) { return t != null && (t.DbType == SqlDbType.DateTime || t.DbType == SqlDbType.SmallDateTime || t.DbType == SqlDbType.Date); }
		public static bool IsInteger(SqlType t)
		{
			return t != null && (t.DbType == SqlDbType.Int || t.DbType == SqlDbType.BigInt || t.DbType == SqlDbType.SmallInt || t.DbType == SqlDbType.TinyInt || t.DbType == SqlDbType.Bit);
		}
		public static bool IsExact(SqlType t) { return t != null && (t.DbType == SqlDbType.Decimal || t.DbType == SqlDbType.Money || t.DbType == SqlDbType.SmallMoney); }

		static int Rank(SqlType t)
		{
			if (t == null) return 0;
			switch (t.DbType)
			{
				// Unlike SQL Server's precedence, xml ranks below uniqueidentifier and time gets
				// no rank (1); in SQL Server xml sits just under sql_variant and time above float.
				case SqlDbType.Variant: return 100;
				case SqlDbType.DateTime: return 90; case SqlDbType.SmallDateTime: return 89; case SqlDbType.Date: return 88;
				case SqlDbType.Float: return 80; case SqlDbType.Real: return 79;
				case SqlDbType.Decimal: return 70; case SqlDbType.Money: return 69; case SqlDbType.SmallMoney: return 68;
				case SqlDbType.BigInt: return 60; case SqlDbType.Int: return 59; case SqlDbType.SmallInt: return 58; case SqlDbType.TinyInt: return 57; case SqlDbType.Bit: return 56;
				case SqlDbType.NText: return 50; case SqlDbType.Text: return 49; case SqlDbType.Image: return 48; case SqlDbType.Timestamp: return 47;
				case SqlDbType.UniqueIdentifier: return 46; case SqlDbType.Xml: return 45;
				case SqlDbType.NVarChar: return 40; case SqlDbType.NChar: return 39; case SqlDbType.VarChar: return 38; case SqlDbType.Char: return 37;
				case SqlDbType.VarBinary: return 30; case SqlDbType.Binary: return 29;
			}
			return 1;
		}

		/// <summary>The type of an expression combining two types (data type precedence).</summary>
		public static SqlType Combine(SqlType a, SqlType b)
		{
			if (a == null) return b;
			if (b == null) return a;
			if (IsString(a) && IsString(b) && a.DbType != SqlDbType.Xml && b.DbType != SqlDbType.Xml)
			{
				bool uni = IsUnicode(a) || IsUnicode(b);
				int len = a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length);
				if (a.DbType == SqlDbType.NText || a.DbType == SqlDbType.Text || b.DbType == SqlDbType.NText || b.DbType == SqlDbType.Text)
					return uni ? new SqlType(SqlDbType.NText, -1) : new SqlType(SqlDbType.Text, -1);
				return new SqlType(uni ? SqlDbType.NVarChar : SqlDbType.VarChar, len);
			}
			// Two decimals give the larger precision and larger scale, so (10,2) and (5,4) give
			// (10,4); SQL Server keeps room for both integer parts in a UNION or CASE and gives
			// (12,4).
			if (a.DbType == SqlDbType.Decimal && b.DbType == SqlDbType.Decimal)
				return new SqlType(SqlDbType.Decimal, 0, Math.Max(a.Precision, b.Precision), Math.Max(a.Scale, b.Scale));
			return Rank(a) >= Rank(b) ? a : b;
		}

		/// <summary>A CLR value into what SQLite stores for the type (text dates, 0/1 bits, real decimals, text guids).</summary>
		public static object ToStorage(object v)
		{
			if (v == null || v is DBNull) return DBNull.Value;
			if (v is DateTime) return ((DateTime)v).ToString(DateFormat, CultureInfo.InvariantCulture);
			if (v is DateTimeOffset) return ((DateTimeOffset)v).DateTime.ToString(DateFormat, CultureInfo.InvariantCulture);
			if (v is bool) return (bool)v ? 1L : 0L;
			if (v is Guid) return ((Guid)v).ToString().ToUpperInvariant();
			// Decimals are stored as double, so digits beyond about 15 are lost, unlike SQL
			// Server, which keeps up to 38 exact digits.
			if (v is decimal) return (double)(decimal)v;
			if (v is int || v is short || v is byte || v is long || v is sbyte || v is ushort || v is uint) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
			if (v is float) return (double)(float)v;
			if (v is TimeSpan) return ((TimeSpan)v).ToString();
			if (v is char[]) return new string((char[])v);
			if (v is char) return v.ToString();
			return v;
		}

		/// <summary>A stored value (long, double, string, byte[]) into the CLR value of the type.</summary>
		public static object ToClr(object v, SqlType t)
		{
			if (v == null || v is DBNull) return DBNull.Value;
			if (t == null) return v;
			var ci = CultureInfo.InvariantCulture;
			try
			{
				switch (t.DbType)
				{
					// A string goes through a double and is truncated, so '1.5' gives 1 and '1e3'
					// gives 1000, where SQL Server raises error 245.
					case SqlDbType.Int: return v is string ? (int)ParseNumber((string)v) : Convert.ToInt32(Truncate(v), ci);
					case SqlDbType.BigInt: return v is string ? (long)ParseNumber((string)v) : Convert.ToInt64(Truncate(v), ci);
					case SqlDbType.SmallInt: return v is string ? (short)ParseNumber((string)v) : Convert.ToInt16(Truncate(v), ci);
					case SqlDbType.TinyInt: return v is string ? (byte)ParseNumber((string)v) : Convert.ToByte(Truncate(v), ci);
					case SqlDbType.Bit:
						if (v is string) { string s = ((string)v).Trim(); return s.Equals("true", StringComparison.OrdinalIgnoreCase) || (s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase) && s.Length > 0); }
						return Convert.ToDouble(v, ci) != 0;
					case SqlDbType.Float: return v is string ? double.Parse((string)v, ci) : Convert.ToDouble(v, ci);
					case SqlDbType.Real: return v is string ? float.Parse((string)v, ci) : Convert.ToSingle(v, ci);
					case SqlDbType.Decimal: case SqlDbType.Money: case SqlDbType.SmallMoney:
						{
							decimal d = v is string ? decimal.Parse((string)v, NumberStyles.Float, ci) : v is double ? (decimal)(double)v : Convert.ToDecimal(v, ci);
							int scale = t.DbType == SqlDbType.Decimal ? t.Scale : 4;
							d = Math.Round(d, scale, MidpointRounding.AwayFromZero);
							// the scale of the value as SQL Server sends it
							return decimal.Parse(d.ToString("F" + scale, ci), ci);
						}
					case SqlDbType.DateTime: case SqlDbType.SmallDateTime: case SqlDbType.Date:
						{
							DateTime d = ParseDate(v);
							return t.DbType == SqlDbType.Date ? d.Date : d;
						}
					case SqlDbType.UniqueIdentifier:
						return v is byte[] ? new Guid((byte[])v) : new Guid(Convert.ToString(v, ci));
					case SqlDbType.VarBinary: case SqlDbType.Binary: case SqlDbType.Image: case SqlDbType.Timestamp:
						// Strings give UTF-16 bytes whatever their type, and numbers give eight
						// bytes in machine order; SQL Server writes an integer big-endian at its
						// own size, so int 1 becomes 0x00000001.
						return v is byte[] ? v : (v is string ? Encoding.Unicode.GetBytes((string)v) : BitConverter.GetBytes(Convert.ToInt64(v, ci)));
					case SqlDbType.Variant: return v;
					default:
						return ToText(v);
				}
			}
			catch (FormatException)
			{
				throw new SqlServerException(245, "Conversion failed when converting the value '" + v + "' to data type " + ToTsql(t) + ".");
			}
			catch (OverflowException)
			{
				throw new SqlServerException(8115, "Arithmetic overflow error converting expression to data type " + ToTsql(t) + ".");
			}
		}

		static object Truncate(object v) { return v is double ? Math.Truncate((double)v) : v; }
		static double ParseNumber(string s) { return Math.Truncate(double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)); }

		public static string ToText(object v)
		{
			if (v is double) return FormatDouble((double)v);
			if (v is byte[]) return Encoding.Unicode.GetString((byte[])v);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		public static string FormatDouble(double d)
		{
			if (d == Math.Truncate(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
			return d.ToString("R", CultureInfo.InvariantCulture);
		}

		static readonly string[] DateFormats = {
			"yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
			"yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss" };

		public static DateTime ParseDate(object v)
		{
			if (v is DateTime) return (DateTime)v;
			if (v is long || v is double)
				return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, CultureInfo.InvariantCulture));
			string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
			DateTime d;
			if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
			if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
			throw new SqlServerException(241, "Conversion failed when converting date and/or time from character string.");
		}

		public static string FormatDate(DateTime d) { return d.ToString(DateFormat, CultureInfo.InvariantCulture); }

		/// <summary>The SQL type of a CLR value (for sql_variant parameters and untyped results).</summary>
		public static SqlType OfValue(object v)
		{
			if (v is int) return new SqlType(SqlDbType.Int);
			if (v is long) return new SqlType(SqlDbType.BigInt);
			if (v is short) return new SqlType(SqlDbType.SmallInt);
			if (v is byte) return new SqlType(SqlDbType.TinyInt);
			if (v is bool) return new SqlType(SqlDbType.Bit);
			if (v is double) return new SqlType(SqlDbType.Float);
			if (v is float) return new SqlType(SqlDbType.Real);
			if (v is decimal) return new SqlType(SqlDbType.Decimal, 0, 38, (byte)Math.Min(38, (decimal.GetBits((decimal)v)[3] >> 16) & 0xFF));
			if (v is DateTime) return new SqlType(SqlDbType.DateTime);
			if (v is Guid) return new SqlType(SqlDbType.UniqueIdentifier, 16);
			if (v is byte[]) return new SqlType(SqlDbType.VarBinary, -1);
			if (v is string) return new SqlType(SqlDbType.NVarChar, -1);
			return null;
		}
	}
}
