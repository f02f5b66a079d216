// Stand-in for SQL Server (not the real product): T-SQL built-in functions, collation and LIKE, as SQLite functions.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>Latin1_General_CI_AS: case-insensitive, accent-sensitive, trailing spaces ignored.</summary>
	[SqliteFunction(Name = Translator.Collation, FuncType = FunctionType.Collation)]
	public sealed class NxCollation : SqliteFunction
	{
		static readonly CompareInfo Ci = CultureInfo.InvariantCulture.CompareInfo;
		public override int Compare(string a, string b) { return Compare2(a, b); }
		public static int Compare2(string a, string b)
		{
			return Ci.Compare((a ?? "").TrimEnd(' '), (b ?? "").TrimEnd(' '), CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth | CompareOptions.IgnoreKanaType);
		}
	}

	/// <summary>FOR XML: gathers the rows of a query and renders them (see XmlSupport.Render).</summary>
	[SqliteFunction(Name = "nxxml", Arguments = -1, FuncType = FunctionType.Aggregate)]
	public sealed class NxXmlAggregate : SqliteFunction
	{
		sealed class State { public string Spec; public List<object[]> Rows = new List<object[]>(); }
		public override void Step(object[] args, int stepNumber, ref object contextData)
		{
			var s = contextData as State;
			if (s == null) contextData = s = new State { Spec = (string)args[0] };
			var row = new object[args.Length - 1];
			Array.Copy(args, 1, row, 0, row.Length);
			s.Rows.Add(row);
		}
		public override object Final(object contextData)
		{
			var s = contextData as State;
			if (s == null) return DBNull.Value;
			try { return (object)XmlSupport.Render(s.Spec, s.Rows) ?? DBNull.Value; }
			catch (Exception ex) { Functions.Fail(ex); return DBNull.Value; }
		}
	}

	/// <summary>nx('name', args...): every T-SQL function that SQLite lacks or does otherwise.</summary>
	[SqliteFunction(Name = "nx", Arguments = -1, FuncType = FunctionType.Scalar)]
	public sealed class NxFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			try { return Functions.Call((string)args[0], args) ?? DBNull.Value; }
			catch (Exception ex) { Functions.Fail(ex); return DBNull.Value; }
		}
	}

	static class Functions
	{
		/// <summary>An error raised inside a SQLite callback, thrown by the session once the statement returns.</summary>
		[ThreadStatic] public static SqlServerException PendingError;

		public static void Fail(Exception ex)
		{
			if (PendingError != null) return;
			PendingError = ex as SqlServerException ?? new SqlServerException(8114, ex.Message);
		}

		public static void ThrowPending()
		{
			var e = PendingError;
			if (e != null) { PendingError = null; throw e; }
		}

		static bool IsNull(object o) { return o == null || o is DBNull; }
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		static string S(object o) { return IsNull(o) ? null : Types.ToText(o); }
		static double D(object o) { return o is string ? double.Parse(((string)o).Trim(), NumberStyles.Float, Inv) : Convert.ToDouble(o, Inv); }
		static long L(object o) { return o is string ? (long)Math.Truncate(D(o)) : o is double ? (long)Math.Truncate((double)o) : Convert.ToInt64(o, Inv); }
		static readonly Random Rnd = new Random();

		public static object Call(string name, object[] a)
		{
			switch (name)
			{
				// getdate, getutcdate and rand read the clock or the generator anew on each
				// invocation, whereas SQL Server evaluates each reference to them once per query,
				// so every row sees one value.
				case "getdate": return Types.FormatDate(DateTime.Now);
				case "getutcdate": return Types.FormatDate(DateTime.UtcNow);
				case "newid": return Guid.NewGuid().ToString().ToUpperInvariant();
				case "rand": lock (Rnd) return Rnd.NextDouble();
			}
			for (int i = 1; i < a.Length; i++)
				if (IsNull(a[i]) && name != "concat" && name != "cast" && !(name == "like" && i == 3)) return null;
			switch (name)
			{
				case "like": return Like(S(a[1]), S(a[2]), a.Length > 3 ? S(a[3]) : null) ? 1L : 0L;
				case "cast": return Cast(a[1], (string)a[2], (string)a[3], IsNull(a[4]) ? -1 : (int)L(a[4]));
				case "todate": return a[1] is string ? Types.FormatDate(Types.ParseDate(a[1])) : Types.FormatDate(Types.ParseDate(a[1]));
				case "idiv":
					{
						if (a[1] is double || a[2] is double) { double y = D(a[2]); if (y == 0) throw DivZero(); return Math.Truncate(D(a[1]) / y); }
						long d = L(a[2]); if (d == 0) throw DivZero(); return L(a[1]) / d;
					}
				case "div": { double y = D(a[2]); if (y == 0) throw DivZero(); return D(a[1]) / y; }
				case "dateadd": return Types.FormatDate(DateAdd((string)a[1], D(a[2]), Types.ParseDate(a[3])));
				case "datesub": return Types.FormatDate(new DateTime(1900, 1, 1) + (Types.ParseDate(a[1]) - Types.ParseDate(a[2])));
				case "datediff": return DateDiff((string)a[1], Types.ParseDate(a[2]), Types.ParseDate(a[3]));
				case "datepart": return (long)DatePart((string)a[1], Types.ParseDate(a[2]));
				case "datename":
					{
						var d = Types.ParseDate(a[2]); string p = Part((string)a[1]);
						if (p == "month") return d.ToString("MMMM", Inv);
						if (p == "weekday") return d.DayOfWeek.ToString();
						return DatePart(p, d).ToString(Inv);
					}
				case "len": return (long)S(a[1]).TrimEnd(' ').Length;
				case "datalength": return a[1] is byte[] ? (long)((byte[])a[1]).Length : (long)(S(a[1]).Length * (L(a[2]) == 1 ? 2 : 1));
				case "substring":
					{
						string s = S(a[1]); long start = L(a[2]), len = L(a[3]);
						if (len < 0) throw new SqlServerException(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
						long from = Math.Max(start, 1), to = Math.Min(start + len, s.Length + 1);
						return to <= from ? "" : s.Substring((int)from - 1, (int)(to - from));
					}
				case "left": { string s = S(a[1]); int n = (int)L(a[2]); if (n < 0) throw new SqlServerException(536, "Invalid length parameter passed to the left function."); return n >= s.Length ? s : s.Substring(0, n); }
				case "right": { string s = S(a[1]); int n = (int)L(a[2]); if (n < 0) throw new SqlServerException(536, "Invalid length parameter passed to the right function."); return n >= s.Length ? s : s.Substring(s.Length - n); }
				case "charindex":
					{
						string needle = S(a[1]), hay = S(a[2]);
						int start = a.Length > 3 ? Math.Max(1, (int)L(a[3])) : 1;
						if (needle.Length == 0 || start > hay.Length) return 0L;
						return (long)(CultureInfo.InvariantCulture.CompareInfo.IndexOf(hay, needle, start - 1, CompareOptions.IgnoreCase) + 1);
					}
				case "patindex":
					{
						string p = S(a[1]), s = S(a[2]);
						// Leading and trailing % are stripped and the match is not anchored, so
						// patindex('ab%', 'xab') gives 2 here, while SQL Server gives 0 because
						// that pattern must match from the first character.
						var m = LikeRegex(p.TrimStart('%').TrimEnd('%'), null, false).Match(s);
						return m.Success ? (long)(m.Index + 1) : 0L;
					}
				case "upper": return S(a[1]).ToUpperInvariant();
				case "lower": return S(a[1]).ToLowerInvariant();
				case "ltrim": return S(a[1]).TrimStart(' ');
				case "rtrim": return S(a[1]).TrimEnd(' ');
				case "trim": return S(a[1]).Trim(' ');
				case "reverse": { var c = S(a[1]).ToCharArray(); Array.Reverse(c); return new string(c); }
				case "replace":
					{
						string s = S(a[1]), f = S(a[2]), r = S(a[3]);
						if (f.Length == 0) return s;
						return Regex.Replace(s, Regex.Escape(f), r.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
					}
				case "replicate": { var sb = new StringBuilder(); string s = S(a[1]); for (long i = L(a[2]); i > 0; i--) sb.Append(s); return sb.ToString(); }
				case "stuff":
					{
						string s = S(a[1]); int st = (int)L(a[2]), len = (int)L(a[3]);
						if (st < 1 || st > s.Length || len < 0) return null;
						return s.Substring(0, st - 1) + S(a[4]) + (st - 1 + len < s.Length ? s.Substring(st - 1 + len) : "");
					}
				case "concat": { var sb = new StringBuilder(); for (int i = 1; i < a.Length; i++) if (!IsNull(a[i])) sb.Append(S(a[i])); return sb.ToString(); }
				case "str":
					{
						int len = a.Length > 2 ? (int)L(a[2]) : 10, dec = a.Length > 3 ? (int)L(a[3]) : 0;
						string s = Math.Round(D(a[1]), dec, MidpointRounding.AwayFromZero).ToString("F" + dec, Inv);
						return s.Length > len ? new string('*', len) : s.PadLeft(len);
					}
				// Any code becomes a character here; SQL Server's CHAR returns NULL outside 0 to
				// 255, so char(300) gives NULL there.
				case "char": return ((char)L(a[1])).ToString();
				case "ascii": { string s = S(a[1]); return s.Length == 0 ? null : (object)(long)s[0]; }
				case "sign": return a[1] is long ? (object)(long)Math.Sign((long)a[1]) : (object)(double)Math.Sign(D(a[1]));
				case "floor": return a[1] is long ? a[1] : (object)Math.Floor(D(a[1]));
				case "ceiling": return a[1] is long ? a[1] : (object)Math.Ceiling(D(a[1]));
				case "round":
					{
						int n = a.Length > 2 ? (int)L(a[2]) : 0;
						bool trunc = a.Length > 3 && !IsNull(a[3]) && L(a[3]) != 0;
						if (a[1] is long)
						{
							if (n >= 0) return a[1];
							double p = Math.Pow(10, -n); double v = (long)a[1] / p;
							return (long)((trunc ? Math.Truncate(v) : Math.Round(v, MidpointRounding.AwayFromZero)) * p);
						}
						double x = D(a[1]);
						if (n >= 0) return trunc ? Math.Truncate(x * Math.Pow(10, n)) / Math.Pow(10, n) : Math.Round(x, Math.Min(n, 15), MidpointRounding.AwayFromZero);
						double q = Math.Pow(10, -n);
						return (trunc ? Math.Truncate(x / q) : Math.Round(x / q, MidpointRounding.AwayFromZero)) * q;
					}
				// Two integers with a negative exponent fall to the double branch, so power(2, -1)
				// gives 0.5 here; SQL Server returns the type of the first argument and gives 0.
				case "power": return a[1] is long && a[2] is long && (long)a[2] >= 0 ? (object)(long)Math.Pow((long)a[1], (long)a[2]) : Math.Pow(D(a[1]), D(a[2]));
				case "sqrt": return Math.Sqrt(D(a[1]));
				case "log": return a.Length > 2 ? Math.Log(D(a[1]), D(a[2])) : Math.Log(D(a[1]));
				case "log10": return Math.Log10(D(a[1]));
				case "exp": return Math.Exp(D(a[1]));
				case "sin": return Math.Sin(D(a[1]));
				case "cos": return Math.Cos(D(a[1]));
				case "tan": return Math.Tan(D(a[1]));
				case "atan": return Math.Atan(D(a[1]));
				case "isnumeric": { double d; return a[1] is string ? (double.TryParse(((string)a[1]).Trim(), NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, Inv, out d) ? 1L : 0L) : 1L; }
				case "isdate": try { Types.ParseDate(S(a[1])); return 1L; } catch (SqlServerException) { return 0L; }
				case "xvalue": return XmlSupport.Value(S(a[1]), S(a[2]), S(a[3]));
				case "xexist": return XmlSupport.Exist(S(a[1]), S(a[2])) ? 1L : 0L;
				case "xquery": return XmlSupport.Query(S(a[1]), S(a[2]));
			}
			throw new SqlServerException(195, "'" + name + "' is not a recognized built-in function name.");
		}

		static SqlServerException DivZero() { return new SqlServerException(8134, "Divide by zero error encountered."); }

		#region Dates
		static string Part(string p)
		{
			switch (p.ToLowerInvariant())
			{
				case "yy": case "yyyy": case "year": return "year";
				case "qq": case "q": case "quarter": return "quarter";
				case "mm": case "m": case "month": return "month";
				case "dy": case "y": case "dayofyear": return "dayofyear";
				case "dd": case "d": case "day": return "day";
				case "wk": case "ww": case "week": return "week";
				case "dw": case "w": case "weekday": return "weekday";
				case "hh": case "hour": return "hour";
				case "mi": case "n": case "minute": return "minute";
				case "ss": case "s": case "second": return "second";
				case "ms": case "millisecond": return "millisecond";
			}
			throw new SqlServerException(155, "'" + p + "' is not a recognized datepart option.");
		}

		static DateTime DateAdd(string part, double n, DateTime d)
		{
			int k = (int)Math.Truncate(n);
			switch (Part(part))
			{
				case "year": return d.AddYears(k);
				case "quarter": return d.AddMonths(3 * k);
				case "month": return d.AddMonths(k);
				case "dayofyear": case "day": case "weekday": return d.AddDays(k);
				case "week": return d.AddDays(7 * k);
				case "hour": return d.AddHours(k);
				case "minute": return d.AddMinutes(k);
				case "second": return d.AddSeconds(k);
				default: return d.AddMilliseconds(k);
			}
		}

		static long DateDiff(string part, DateTime a, DateTime b)
		{
			switch (Part(part))
			{
				case "year": return b.Year - a.Year;
				case "quarter": return (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3;
				case "month": return (b.Year - a.Year) * 12 + b.Month - a.Month;
				case "dayofyear": case "day": case "weekday": return (long)(b.Date - a.Date).TotalDays;
				case "week": return (long)((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7);
				case "hour": return (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours;
				case "minute": return (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes;
				case "second": return (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds;
				default: return (long)(Trunc(b, TimeSpan.TicksPerMillisecond) - Trunc(a, TimeSpan.TicksPerMillisecond)).TotalMilliseconds;
			}
		}

		static DateTime Trunc(DateTime d, long ticks) { return new DateTime(d.Ticks - d.Ticks % ticks); }

		static int DatePart(string part, DateTime d)
		{
			switch (Part(part))
			{
				case "year": return d.Year;
				case "quarter": return (d.Month - 1) / 3 + 1;
				case "month": return d.Month;
				case "dayofyear": return d.DayOfYear;
				case "day": return d.Day;
				// Week and weekday numbers always take Sunday as the first day, the us_english
				// default; SET DATEFIRST, which SQL Server applies to them, is not read here.
				case "week": return (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1;
				case "weekday": return (int)d.DayOfWeek + 1;
				case "hour": return d.Hour;
				case "minute": return d.Minute;
				case "second": return d.Second;
				default: return d.Millisecond;
			}
		}
		#endregion

		#region CAST / CONVERT
		public static object Cast(object v, string target, string source, int style)
		{
			if (IsNull(v)) return null;
			var t = Types.FromDecl(target);
			var st = string.IsNullOrEmpty(source) ? null : Types.FromDecl(source);
			switch (t.DbType)
			{
				case SqlDbType.Int: case SqlDbType.BigInt: case SqlDbType.SmallInt: case SqlDbType.TinyInt:
					{
						if (v is string)
						{
							string s = ((string)v).Trim();
							long l;
							if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out l)) return CheckRange(l, t);
							if (Types.IsDate(st)) return (long)(Types.ParseDate(s) - new DateTime(1900, 1, 1)).TotalDays;
							throw new SqlServerException(245, "Conversion failed when converting the " + (st != null ? Types.ToTsql(st) : "varchar") + " value '" + s + "' to data type " + Types.ToTsql(t) + ".");
						}
						// Every byte is shifted in and no range check follows, so 0x0102 cast to
						// tinyint gives 258 here, where SQL Server keeps only the rightmost bytes
						// that fit and gives 2.
						if (v is byte[]) { var b = (byte[])v; long r = 0; foreach (var x in b) r = (r << 8) | x; return r; }
						return CheckRange(L(v), t);
					}
				case SqlDbType.Bit:
					if (v is string)
					{
						string s = ((string)v).Trim();
						if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
						if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L;
						double dd;
						if (!double.TryParse(s, NumberStyles.Float, Inv, out dd)) throw new SqlServerException(245, "Conversion failed when converting the varchar value '" + s + "' to data type bit.");
						return dd != 0 ? 1L : 0L;
					}
					return D(v) != 0 ? 1L : 0L;
				case SqlDbType.Float: case SqlDbType.Real:
					if (v is string)
					{
						double dd;
						if (!double.TryParse(((string)v).Trim(), NumberStyles.Float, Inv, out dd))
							throw new SqlServerException(8114, "Error converting data type varchar to float.");
						return dd;
					}
					return D(v);
				case SqlDbType.Decimal: case SqlDbType.Money: case SqlDbType.SmallMoney:
					{
						double dd;
						if (v is string && !double.TryParse(((string)v).Trim(), NumberStyles.Float, Inv, out dd))
							throw new SqlServerException(8114, "Error converting data type varchar to numeric.");
						// Decimal and money values are computed as double, so digits beyond about
						// 15 significant ones are lost, where SQL Server keeps up to 38 exactly;
						// the overflow check below is skipped when precision minus scale is 16 or
						// more.
						dd = D(v);
						int scale = t.DbType == SqlDbType.Decimal ? t.Scale : 4;
						dd = Math.Round(dd, scale, MidpointRounding.AwayFromZero);
						if (t.DbType == SqlDbType.Decimal && t.Precision > 0 && t.Precision - t.Scale < 16 && Math.Abs(dd) >= Math.Pow(10, t.Precision - t.Scale))
							throw new SqlServerException(8115, "Arithmetic overflow error converting " + (st != null ? Types.ToTsql(st) : "expression") + " to data type numeric.");
						if (scale == 0 && Math.Abs(dd) < 9e18) return (long)dd;
						return dd;
					}
				case SqlDbType.DateTime: case SqlDbType.SmallDateTime: case SqlDbType.Date:
					{
						DateTime d;
						if (v is string) d = ParseStyled((string)v, style);
						else if (v is long || v is double) d = new DateTime(1900, 1, 1).AddDays(D(v));
						else d = Types.ParseDate(v);
						if (t.DbType == SqlDbType.Date) d = d.Date;
						if (t.DbType == SqlDbType.SmallDateTime) d = new DateTime(d.Ticks - d.Ticks % TimeSpan.TicksPerMinute).AddMinutes(d.Second >= 30 ? 1 : 0);
						return Types.FormatDate(d);
					}
				case SqlDbType.UniqueIdentifier:
					{
						if (v is byte[]) return new Guid((byte[])v).ToString().ToUpperInvariant();
						Guid g;
						if (!Guid.TryParse(S(v).Trim(), out g)) throw new SqlServerException(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
						return S(v).Trim();
					}
				case SqlDbType.VarBinary: case SqlDbType.Binary: case SqlDbType.Image: case SqlDbType.Timestamp:
					if (v is byte[]) return v;
					if (v is string) return Types.IsUnicode(st) || st == null ? Encoding.Unicode.GetBytes((string)v) : Encoding.GetEncoding(1252).GetBytes((string)v);
					{ var b = BitConverter.GetBytes(L(v)); Array.Reverse(b); return b.Skip(st != null && st.DbType == SqlDbType.Int ? 4 : 0).ToArray(); }
				case SqlDbType.Xml:
					return S(v);
				default:
					{
						string s = ToStringStyled(v, st, style);
						int len = t.Length;
						if (len > 0 && s.Length > len)
						{
							if (st != null && (Types.IsInteger(st) || Types.IsExact(st) || st.DbType == SqlDbType.Float))
								return new string('*', len);
							s = s.Substring(0, len);
						}
						if ((t.DbType == SqlDbType.NChar || t.DbType == SqlDbType.Char) && len > 0) s = s.PadRight(len);
						return s;
					}
			}
		}

		static long CheckRange(long l, SqlType t)
		{
			bool ok = t.DbType == SqlDbType.BigInt || (t.DbType == SqlDbType.Int && l >= int.MinValue && l <= int.MaxValue)
				|| (t.DbType == SqlDbType.SmallInt && l >= short.MinValue && l <= short.MaxValue) || (t.DbType == SqlDbType.TinyInt && l >= 0 && l <= 255);
			if (!ok) throw new SqlServerException(8115, "Arithmetic overflow error converting expression to data type " + Types.ToTsql(t) + ".");
			return l;
		}

		static DateTime ParseStyled(string s, int style)
		{
			s = s.Trim();
			string[] f = null;
			switch (style % 100)
			{
				case 1: f = new[] { "MM/dd/yy", "MM/dd/yyyy" }; break;
				case 3: f = new[] { "dd/MM/yy", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss" }; break;
				case 4: f = new[] { "dd.MM.yy", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss" }; break;
				case 12: f = new[] { "yyMMdd", "yyyyMMdd" }; break;
			}
			DateTime d;
			if (f != null && DateTime.TryParseExact(s, f, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
			return Types.ParseDate(s);
		}

		static string ToStringStyled(object v, SqlType st, int style)
		{
			if (st != null && Types.IsDate(st) || (st == null && false))
			{
				var d = Types.ParseDate(v);
				switch (style)
				{
					case 101: return d.ToString("MM/dd/yyyy", Inv);
					case 103: return d.ToString("dd/MM/yyyy", Inv);
					case 104: return d.ToString("dd.MM.yyyy", Inv);
					case 112: return d.ToString("yyyyMMdd", Inv);
					case 108: case 8: return d.ToString("HH:mm:ss", Inv);
					case 20: case 120: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
					case 21: case 121: case 25: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
					case 126: case 127: return d.ToString(d.Millisecond != 0 ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss", Inv);
					case 23: return d.ToString("yyyy-MM-dd", Inv);
					default:
						if (st.DbType == SqlDbType.Date) return d.ToString("yyyy-MM-dd", Inv);
						return d.ToString("MMM ", Inv) + d.Day.ToString(Inv).PadLeft(2) + d.ToString(" yyyy ", Inv) + d.ToString("h:mmtt", Inv).PadLeft(7);
				}
			}
			if (st != null && st.DbType == SqlDbType.Bit) return D(v) != 0 ? "1" : "0";
			if (st != null && (st.DbType == SqlDbType.Decimal || st.DbType == SqlDbType.Money || st.DbType == SqlDbType.SmallMoney))
			{
				int scale = st.DbType == SqlDbType.Decimal ? st.Scale : 2;
				return Math.Round((decimal)D(v), scale, MidpointRounding.AwayFromZero).ToString("F" + scale, Inv);
			}
			if (v is byte[] && st != null && st.DbType != SqlDbType.UniqueIdentifier) return Types.IsUnicode(st) ? Encoding.Unicode.GetString((byte[])v) : Encoding.GetEncoding(1252).GetString((byte[])v);
			if (v is byte[]) return new Guid((byte[])v).ToString().ToUpperInvariant();
			return Types.ToText(v);
		}
		#endregion

		#region LIKE
		static readonly Dictionary<string, Regex> LikeCache = new Dictionary<string, Regex>();

		public static bool Like(string value, string pattern, string escape)
		{
			if (value == null || pattern == null) return false;
			return LikeRegex(pattern, escape, true).IsMatch(value);
		}

		static Regex LikeRegex(string pattern, string escape, bool anchored)
		{
			string key = (anchored ? "A" : "U") + (escape ?? "") + "\u0001" + pattern;
			lock (LikeCache)
			{
				Regex r;
				if (LikeCache.TryGetValue(key, out r)) return r;
				var sb = new StringBuilder(anchored ? "^" : "");
				char esc = string.IsNullOrEmpty(escape) ? '\0' : escape[0];
				for (int i = 0; i < pattern.Length; i++)
				{
					char c = pattern[i];
					if (esc != '\0' && c == esc && i + 1 < pattern.Length) { sb.Append(Regex.Escape(pattern[++i].ToString())); continue; }
					if (c == '%') sb.Append(".*");
					else if (c == '_') sb.Append('.');
					else if (c == '[')
					{
						int end = pattern.IndexOf(']', i + 2 <= pattern.Length ? i + 2 : i + 1);
						if (i + 1 < pattern.Length && pattern[i + 1] == ']') end = pattern.IndexOf(']', i + 2);
						if (end < 0) { sb.Append("\\["); continue; }
						string body = pattern.Substring(i + 1, end - i - 1);
						var cls = new StringBuilder("[");
						int k = 0;
						if (body.StartsWith("^")) { cls.Append('^'); k = 1; }
						for (; k < body.Length; k++)
						{
							char b = body[k];
							if (b == '-' && k > 0 && k < body.Length - 1) cls.Append('-');
							else if (b == '\\' || b == '[' || b == ']' || b == '^' || b == '-') cls.Append('\\').Append(b);
							else cls.Append(b);
						}
						sb.Append(cls.Append(']'));
						i = end;
					}
					else sb.Append(Regex.Escape(c.ToString()));
				}
				if (anchored) sb.Append(" *$");
				r = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
				if (LikeCache.Count > 2000) LikeCache.Clear();
				LikeCache[key] = r;
				return r;
			}
		}
		#endregion
	}
}
