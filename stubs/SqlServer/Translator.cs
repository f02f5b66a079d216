// Stand-in for SQL Server (not the real product): translates T-SQL queries and DML onto SQLite SQL,
// typing every expression as SQL Server would.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>
	/// Translates parsed T-SQL queries, conditions, scalar expressions and INSERT, UPDATE and
	/// DELETE statements into SQLite SQL, working out a SQL Server type for every expression as it
	/// goes. Each entry point fills the one Compiled held by its Translator with the SQL text, the
	/// result columns and the names of the variables read, which appear in the SQL under ParamName.
	/// Names resolve through a chain of Scope objects whose Sources come from FROM items and CTEs.
	/// Tables, table variables, variable values and object ids are asked of the ITranslatorEnv. For
	/// UPDATE with OUTPUT DELETED columns, a separate snapshot query reads the old values by rowid,
	/// and DeletedMap says which output column takes each one.
	/// </summary>
	sealed class ColInfo { public string Name; public SqlType Type; public bool NotNull, Identity, PrimaryKey, HasDefault; }

	sealed class TableInfo
	{
		public string Name;          // the name in SQLite
		public string Schema;        // "main" or "temp"
		public string DisplayName;   // the T-SQL name (for messages)
		public List<ColInfo> Columns = new List<ColInfo>();
		public ColInfo Find(string name) { return Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); }
		public ColInfo Identity { get { return Columns.FirstOrDefault(c => c.Identity); } }
		public string Qualified { get { return Schema + "." + Translator.Q(Name); } }
	}

	/// <summary>What the translator needs from the running session.</summary>
	interface ITranslatorEnv
	{
		TableInfo FindTable(string name);
		TableInfo FindTableVar(string var);
		SqlType VarType(string name);
		object VarValue(string name);
		string MaterializeNodes(List<string> fragments);
		object ObjectId(string name, string type);
		object IdentCurrent(string table);
		string DatabaseName { get; }
	}

	sealed class Compiled
	{
		public string Sql;
		public List<ResultColumn> Columns;
		public HashSet<string> Vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public bool ForXmlTop;
		/// <summary>UPDATE ... OUTPUT DELETED.x: the old values read first (rowid, columns), and which output column takes which.</summary>
		public string SnapshotSql;
		public Dictionary<int, int> DeletedMap;
	}

	sealed class Translator
	{
		public const string Collation = "NXCI";
		public const string XmlColumnName = "XML_F52E2B61-18A1-11d1-B105-00805F49916B";

		sealed class Source
		{
			public string Alias;       // the name used in the emitted SQL
			public string TableName;   // the table's T-SQL name (may qualify columns too)
			public List<ColInfo> Columns; // null when unknown
			public bool IsNodes;
		}

		sealed class Scope
		{
			public Scope Parent;
			public List<Source> Sources = new List<Source>();
			public Dictionary<string, List<ColInfo>> Ctes;
			public List<ResultColumn> SelectAliases;
		}

		readonly ITranslatorEnv _env;
		readonly Compiled _out = new Compiled();
		int _n;

		public Translator(ITranslatorEnv env) { _env = env; }
		public Compiled Result { get { return _out; } }

		public static string Q(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }
		public static string Lit(string s) { return "'" + s.Replace("'", "''") + "'"; }
		public static string ParamName(string var) { return "@" + (var.StartsWith("@@") ? "__" + var.Substring(2) : var.Substring(1)).ToLowerInvariant(); }

		static SqlServerException InvalidObject(string n) { return new SqlServerException(208, "Invalid object name '" + n + "'."); }
		static SqlServerException InvalidColumn(string n) { return new SqlServerException(207, "Invalid column name '" + n + "'."); }

		#region Entry points
		public Compiled Select(SelectStmt q, bool topLevel)
		{
			List<ResultColumn> cols;
			_out.Sql = EmitSelect(q, null, out cols, topLevel);
			if (q.ForXml != null && topLevel)
			{
				_out.ForXmlTop = true;
				cols = new List<ResultColumn> { new ResultColumn { Name = XmlColumnName, Type = q.ForXml.Type ? Types.Xml : Types.NText } };
			}
			_out.Columns = cols;
			return _out;
		}

		/// <summary>A scalar expression (SET, IF, WHILE, RETURN, EXEC arguments): SELECT expr.</summary>
		public Compiled Scalar(Expr e, out SqlType type)
		{
			var scope = new Scope();
			string sql = E(e, scope, out type);
			_out.Sql = "SELECT " + sql;
			_out.Columns = new List<ResultColumn> { new ResultColumn { Name = "", Type = type } };
			return _out;
		}

		public Compiled Condition(Expr e)
		{
			SqlType t;
			string sql = E(e, new Scope(), out t);
			_out.Sql = "SELECT CASE WHEN " + sql + " THEN 1 ELSE 0 END";
			return _out;
		}
		#endregion

		#region SELECT
		string EmitWith(List<Cte> with, Scope scope)
		{
			if (with == null || with.Count == 0) return "";
			var sb = new StringBuilder("WITH RECURSIVE ");
			if (scope.Ctes == null) scope.Ctes = new Dictionary<string, List<ColInfo>>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < with.Count; i++)
			{
				var c = with[i];
				// the anchor member first, so that a recursive member can see the columns
				var anchor = c.Query.Body;
				while (anchor is SetOpQuery) anchor = ((SetOpQuery)anchor).Left;
				List<ResultColumn> acols;
				var probe = new Translator(_env) { _n = _n + 1000 };
				probe.EmitCore((SelectCore)anchor, scope, out acols, false);
				scope.Ctes[c.Name] = Rename(acols, c.Columns);
				List<ResultColumn> cols;
				string body = EmitSelect(c.Query, scope, out cols, false);
				scope.Ctes[c.Name] = Rename(cols, c.Columns);
				if (i > 0) sb.Append(", ");
				sb.Append(Q(c.Name));
				sb.Append("(").Append(string.Join(", ", scope.Ctes[c.Name].Select(x => Q(x.Name)))).Append(")");
				sb.Append(" AS (").Append(body).Append(")");
			}
			return sb.Append(" ").ToString();
		}

		static List<ColInfo> Rename(List<ResultColumn> cols, List<string> names)
		{
			var l = new List<ColInfo>();
			for (int i = 0; i < cols.Count; i++)
				l.Add(new ColInfo { Name = names != null && i < names.Count ? names[i] : (string.IsNullOrEmpty(cols[i].Name) ? "__c" + i : cols[i].Name), Type = cols[i].Type });
			return l;
		}

		string EmitSelect(SelectStmt q, Scope outer, out List<ResultColumn> cols, bool topLevel)
		{
			var scope = new Scope { Parent = outer };
			string with = EmitWith(q.With, scope);
			if (q.ForXml != null) return with + EmitForXml(q, scope, out cols);
			var sb = new StringBuilder(with);
			Scope coreScope;
			var core = q.Body as SelectCore;
			sb.Append(EmitQueryExpr(q.Body, scope, out cols, out coreScope, topLevel));
			if (q.OrderBy != null && q.OrderBy.Count > 0)
				sb.Append(" ORDER BY ").Append(EmitOrder(q.OrderBy, coreScope ?? new Scope { Parent = scope, SelectAliases = cols }, cols, core == null, q.Body));
			string limit = null;
			// TOP n PERCENT adds no LIMIT here, so such a query returns every row, while SQL
			// Server returns only that percentage of the rows.
			if (core != null && core.Top != null && !core.TopPercent)
			{
				SqlType tt;
				limit = E(core.Top, scope, out tt);
			}
			if (q.Fetch != null || q.Offset != null)
			{
				SqlType tt;
				sb.Append(" LIMIT ").Append(q.Fetch != null ? E(q.Fetch, scope, out tt) : "-1");
				if (q.Offset != null) sb.Append(" OFFSET ").Append(E(q.Offset, scope, out tt));
			}
			else if (limit != null) sb.Append(" LIMIT ").Append(limit);
			return sb.ToString();
		}

		string EmitOrder(List<OrderItem> items, Scope scope, List<ResultColumn> cols, bool aliasesOnly, QueryExpr setOp = null)
		{
			// a UNION's ORDER BY names its columns, or repeats an expression of the first query's select list
			while (setOp is SetOpQuery) setOp = ((SetOpQuery)setOp).Left;
			var first = setOp as SelectCore;
			var parts = new List<string>();
			foreach (var o in items)
			{
				string s; SqlType t = null;
				var ce = o.Expr as ColumnExpr;
				var lit = o.Expr as LiteralExpr;
				ResultColumn alias = ce != null && ce.Parts.Length == 1 ? cols.FirstOrDefault(c => string.Equals(c.Name, ce.Name, StringComparison.OrdinalIgnoreCase)) : null;
				// An ordinal of 0, or one past the end of the select list, fails here with a .NET
				// index exception, while SQL Server raises error 108 for an ORDER BY position that
				// is out of range.
				if (lit != null && lit.Value is long) { s = lit.Value.ToString(); t = cols[(int)(long)lit.Value - 1].Type; }
				else if (alias != null) { s = Q(alias.Name); t = alias.Type; }
				else if (aliasesOnly)
				{
					int i = first == null ? -1 : first.Items.FindIndex(it => SameTree(it.Expr, o.Expr));
					if (i < 0 && ce != null) i = cols.FindIndex(c => string.Equals(c.Name, ce.Parts[ce.Parts.Length - 1], StringComparison.OrdinalIgnoreCase));
					if (i < 0 && ce != null) throw InvalidColumn(ce.Name);
					if (i < 0) throw new SqlServerException(104, "ORDER BY items must appear in the select list if the statement contains a UNION, INTERSECT or EXCEPT operator.");
					s = (i + 1).ToString(CultureInfo.InvariantCulture); t = cols[i].Type;
				}
				else s = E(o.Expr, scope, out t);
				if (Types.IsString(t) || (t != null && t.DbType == SqlDbType.UniqueIdentifier)) s += " COLLATE " + Collation;
				parts.Add(s + (o.Desc ? " DESC" : ""));
			}
			return string.Join(", ", parts);
		}

		/// <summary>A member of a UNION with its own TOP n: a subquery (SQLite takes LIMIT only at the end).</summary>
		string Member(QueryExpr qe, string sql, Scope scope)
		{
			var c = qe as SelectCore;
			if (c == null || c.Top == null || c.TopPercent) return sql;
			SqlType t;
			return "SELECT * FROM (" + sql + " LIMIT " + E(c.Top, scope, out t) + ")";
		}

		/// <summary>Two syntax trees alike (names compared case-insensitively).</summary>
		static bool SameTree(object a, object b)
		{
			if (a == null || b == null) return a == b;
			if (a.GetType() != b.GetType()) return false;
			if (a is string) return string.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
			if (a.GetType().IsValueType) return a.Equals(b);
			var la = a as System.Collections.IList;
			if (la != null)
			{
				var lb = (System.Collections.IList)b;
				if (la.Count != lb.Count) return false;
				for (int i = 0; i < la.Count; i++) if (!SameTree(la[i], lb[i])) return false;
				return true;
			}
			return a.GetType().GetFields().All(f => SameTree(f.GetValue(a), f.GetValue(b)));
		}

		string EmitQueryExpr(QueryExpr qe, Scope scope, out List<ResultColumn> cols, out Scope coreScope, bool topLevel)
		{
			var core = qe as SelectCore;
			if (core != null) return EmitCore(core, scope, out cols, out coreScope, topLevel);
			var so = (SetOpQuery)qe;
			List<ResultColumn> rc; Scope dummy;
			string l = Member(so.Left, EmitQueryExpr(so.Left, scope, out cols, out dummy, topLevel), scope);
			string r = Member(so.Right, EmitQueryExpr(so.Right, scope, out rc, out dummy, topLevel), scope);
			if (rc.Count != cols.Count)
				throw new SqlServerException(205, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
			for (int i = 0; i < cols.Count; i++)
				cols[i] = new ResultColumn { Name = cols[i].Name, Type = Types.Combine(cols[i].Type, rc[i].Type) };
			coreScope = null;
			return l + " " + so.Op + " " + r;
		}

		string EmitCore(SelectCore c, Scope outer, out List<ResultColumn> cols, bool topLevel)
		{
			Scope s;
			return EmitCore(c, outer, out cols, out s, topLevel);
		}

		string EmitCore(SelectCore c, Scope outer, out List<ResultColumn> cols, out Scope scope, bool topLevel)
		{
			scope = new Scope { Parent = outer };
			var sb = new StringBuilder("SELECT ");
			if (c.Distinct) sb.Append("DISTINCT ");
			string from = c.From.Count > 0 ? EmitFromList(c.From, scope) : null;
			cols = new List<ResultColumn>();
			var items = new List<string>();
			foreach (var it in c.Items)
			{
				var star = it.Expr as StarExpr;
				if (star != null)
				{
					var srcs = star.Qualifier == null ? scope.Sources : scope.Sources.Where(x => Match(x, star.Qualifier)).ToList();
					if (srcs.Count == 0) throw new SqlServerException(107, "The column prefix '" + star.Qualifier + "' does not match with a table name or alias name used in the query.");
					foreach (var src in srcs)
					{
						if (src.Columns == null) throw new SqlServerException(102, "Incorrect syntax near '*'.");
						foreach (var col in src.Columns)
						{
							items.Add((topLevel ? "+" : "") + Q(src.Alias) + "." + Q(col.Name) + " AS " + Q(col.Name));
							cols.Add(new ResultColumn { Name = col.Name, Type = col.Type });
						}
					}
					continue;
				}
				SqlType t;
				string e = E(it.Expr, scope, out t);
				string name = it.Alias ?? (it.Expr is ColumnExpr ? ((ColumnExpr)it.Expr).Name : "");
				if (it.AssignVar != null) name = it.AssignVar;
				string sqlName = name.Length == 0 ? "__c" + cols.Count : name;
				items.Add((topLevel ? "+(" + e + ")" : e) + " AS " + Q(sqlName));
				cols.Add(new ResultColumn { Name = name, Type = t });
			}
			scope.SelectAliases = cols;
			sb.Append(string.Join(", ", items));
			if (from != null) sb.Append(" FROM ").Append(from);
			if (c.Where != null) { SqlType t; sb.Append(" WHERE ").Append(E(c.Where, scope, out t)); }
			if (c.GroupBy != null)
			{
				var g = new List<string>();
				foreach (var x in c.GroupBy)
				{
					SqlType t; string e = E(x, scope, out t);
					if (Types.IsString(t)) e += " COLLATE " + Collation;
					g.Add(e);
				}
				sb.Append(" GROUP BY ").Append(string.Join(", ", g));
			}
			if (c.Having != null) { SqlType t; sb.Append(" HAVING ").Append(E(c.Having, scope, out t)); }
			return sb.ToString();
		}
		#endregion

		#region FOR XML
		string EmitForXml(SelectStmt q, Scope scope, out List<ResultColumn> cols)
		{
			var core = q.Body as SelectCore;
			// FOR XML after a UNION, INTERSECT or EXCEPT query is refused here as a syntax error,
			// while SQL Server accepts it.
			if (core == null) throw new SqlServerException(102, "Incorrect syntax near 'XML'.");
			var x = q.ForXml;
			Scope coreScope;
			List<ResultColumn> inner;
			// the inner query keeps its names as c0, c1 ... and the aggregate gets the spec
			List<string> levels;
			string body = EmitCoreForXml(core, scope, out inner, out coreScope, out levels);
			var sb = new StringBuilder("SELECT nxxml(");
			var spec = new StringBuilder();
			spec.Append(x.Mode).Append('\u0001').Append(x.ElementName ?? "").Append('\u0001').Append(x.Root ?? "").Append('\u0001').Append(x.Elements ? "E" : "");
			for (int i = 0; i < inner.Count; i++)
				spec.Append('\u0001').Append(inner[i].Name).Append('\u0002').Append(TypeCode(inner[i].Type)).Append('\u0002').Append(levels[i]);
			sb.Append(Lit(spec.ToString()));
			for (int i = 0; i < inner.Count; i++) sb.Append(", ").Append(Q("c" + i));
			sb.Append(") FROM (").Append(body);
			if (q.OrderBy != null && q.OrderBy.Count > 0)
				sb.Append(" ORDER BY ").Append(EmitOrder(q.OrderBy, coreScope, inner, false));
			// TOP n PERCENT in a FOR XML query is cut at n rows here, not at n percent of the rows
			// as in SQL Server.
			if (core.Top != null) { SqlType tt; sb.Append(" LIMIT ").Append(E(core.Top, scope, out tt)); }
			sb.Append(")");
			cols = new List<ResultColumn> { new ResultColumn { Name = "", Type = x.Type ? Types.Xml : Types.NVarCharMax } };
			return sb.ToString();
		}

		string EmitCoreForXml(SelectCore c, Scope outer, out List<ResultColumn> cols, out Scope scope, out List<string> levels)
		{
			scope = new Scope { Parent = outer };
			var sb = new StringBuilder("SELECT ");
			if (c.Distinct) sb.Append("DISTINCT ");
			string from = c.From.Count > 0 ? EmitFromList(c.From, scope) : null;
			cols = new List<ResultColumn>();
			var _xmlLevels = levels = new List<string>();
			var items = new List<string>();
			foreach (var it in c.Items)
			{
				if (it.Expr is StarExpr)
				{
					var star = (StarExpr)it.Expr;
					foreach (var src in star.Qualifier == null ? scope.Sources : scope.Sources.Where(s => Match(s, star.Qualifier)).ToList())
						foreach (var col in src.Columns ?? new List<ColInfo>())
						{
							items.Add(Q(src.Alias) + "." + Q(col.Name) + " AS " + Q("c" + cols.Count));
							cols.Add(new ResultColumn { Name = col.Name, Type = col.Type });
							_xmlLevels.Add(src.Alias);
						}
					continue;
				}
				SqlType t;
				string e = E(it.Expr, scope, out t);
				var ce = it.Expr as ColumnExpr;
				string name = it.Alias ?? (ce != null ? ce.Name : "");
				string level = "";
				if (ce != null)
				{
					var src = ResolveSource(ce, scope);
					if (src != null) level = src.Alias;
				}
				items.Add(e + " AS " + Q("c" + cols.Count));
				cols.Add(new ResultColumn { Name = name, Type = t });
				_xmlLevels.Add(level);
			}
			// columns computed outside any table belong to the element of the previous one
			for (int i = 0; i < _xmlLevels.Count; i++)
				if (_xmlLevels[i] == "") _xmlLevels[i] = i > 0 ? _xmlLevels[i - 1] : (scope.Sources.Count > 0 ? scope.Sources[0].Alias : "row");
			for (int i = 0; i < _xmlLevels.Count; i++)
			{
				var src = scope.Sources.FirstOrDefault(s => s.Alias == _xmlLevels[i]);
				_xmlLevels[i] = src != null && src.Alias != null ? src.Alias : _xmlLevels[i];
			}
			sb.Append(string.Join(", ", items));
			if (from != null) sb.Append(" FROM ").Append(from);
			if (c.Where != null) { SqlType t; sb.Append(" WHERE ").Append(E(c.Where, scope, out t)); }
			if (c.GroupBy != null)
			{
				var g = new List<string>();
				foreach (var e in c.GroupBy) { SqlType t; g.Add(E(e, scope, out t)); }
				sb.Append(" GROUP BY ").Append(string.Join(", ", g));
			}
			if (c.Having != null) { SqlType t; sb.Append(" HAVING ").Append(E(c.Having, scope, out t)); }
			return sb.ToString();
		}

		static string TypeCode(SqlType t)
		{
			if (t == null) return "s";
			if (t.DbType == SqlDbType.Decimal) return "m" + t.Scale;
			if (t.DbType == SqlDbType.Money || t.DbType == SqlDbType.SmallMoney) return "m4";
			switch (t.DbType)
			{
				case SqlDbType.Xml: return "x";
				case SqlDbType.DateTime: case SqlDbType.SmallDateTime: return "d";
				case SqlDbType.Date: return "D";
				case SqlDbType.Bit: return "b";
				case SqlDbType.Float: case SqlDbType.Real: return "f";
				case SqlDbType.Decimal: case SqlDbType.Money: case SqlDbType.SmallMoney: return "m";
				case SqlDbType.VarBinary: case SqlDbType.Binary: case SqlDbType.Image: return "y";
			}
			return "s";
		}
		#endregion

		#region FROM
		static bool Match(Source s, string name)
		{
			return string.Equals(s.Alias, name, StringComparison.OrdinalIgnoreCase) || (s.TableName != null && string.Equals(s.TableName, name, StringComparison.OrdinalIgnoreCase));
		}

		string EmitFromList(List<TableSource> list, Scope scope)
		{
			var parts = new List<string>();
			foreach (var ts in list) parts.Add(EmitSource(ts, scope));
			return string.Join(", ", parts);
		}

		List<ColInfo> FindCte(Scope scope, string name)
		{
			for (var s = scope; s != null; s = s.Parent)
			{
				List<ColInfo> c;
				if (s.Ctes != null && s.Ctes.TryGetValue(name, out c)) return c;
			}
			return null;
		}

		public TableInfo ResolveTable(NamedTable nt)
		{
			var ti = _env.FindTable(nt.Name);
			if (ti == null) throw InvalidObject(nt.Schema != null ? nt.Schema + "." + nt.Name : nt.Name);
			return ti;
		}

		public TableInfo ResolveTarget(TableSource ts)
		{
			var vt = ts as VarTable;
			if (vt != null)
			{
				var ti = _env.FindTableVar(vt.Var);
				if (ti == null) throw new SqlServerException(1087, "Must declare the table variable \"" + vt.Var + "\".");
				return ti;
			}
			return ResolveTable((NamedTable)ts);
		}

		string EmitSource(TableSource ts, Scope scope)
		{
			var nt = ts as NamedTable;
			if (nt != null)
			{
				var cte = FindCte(scope, nt.Name);
				if (cte != null && nt.Schema == null)
				{
					scope.Sources.Add(new Source { Alias = nt.Alias ?? nt.Name, TableName = nt.Name, Columns = cte });
					return Q(nt.Name) + (nt.Alias != null ? " AS " + Q(nt.Alias) : "");
				}
				var ti = ResolveTable(nt);
				string alias = nt.Alias ?? nt.Name;
				scope.Sources.Add(new Source { Alias = alias, TableName = nt.Name, Columns = ti.Columns });
				return ti.Qualified + " AS " + Q(alias);
			}
			var vt = ts as VarTable;
			if (vt != null)
			{
				var ti = ResolveTarget(vt);
				string alias = vt.Alias ?? vt.Var;
				scope.Sources.Add(new Source { Alias = alias, TableName = vt.Var, Columns = ti.Columns });
				return ti.Qualified + " AS " + Q(alias);
			}
			var dt = ts as DerivedTable;
			if (dt != null)
			{
				List<ResultColumn> cols;
				string sql = EmitSelect(dt.Query, scope.Parent == null ? null : scope.Parent, out cols, false);
				var ci = Rename(cols, dt.Columns);
				string alias = dt.Alias ?? ("__d" + (_n++));
				if (dt.Columns != null)
					sql = "SELECT " + string.Join(", ", cols.Select((c, i) => Q(string.IsNullOrEmpty(c.Name) ? "__c" + i : c.Name) + " AS " + Q(ci[i].Name))) + " FROM (" + sql + ")";
				scope.Sources.Add(new Source { Alias = alias, Columns = ci });
				return "(" + sql + ") AS " + Q(alias);
			}
			var vals = ts as ValuesTable;
			if (vals != null)
			{
				var rows = new List<string>();
				List<SqlType> types = null;
				foreach (var r in vals.Rows)
				{
					var l = new List<string>(); var tl = new List<SqlType>();
					foreach (var e in r) { SqlType t; l.Add(E(e, scope, out t)); tl.Add(t); }
					if (types == null) types = tl; else for (int i = 0; i < types.Count && i < tl.Count; i++) types[i] = Types.Combine(types[i], tl[i]);
					rows.Add("(" + string.Join(", ", l) + ")");
				}
				var ci = new List<ColInfo>();
				for (int i = 0; i < types.Count; i++) ci.Add(new ColInfo { Name = vals.Columns != null ? vals.Columns[i] : "column" + (i + 1), Type = types[i] });
				string alias = vals.Alias ?? ("__v" + (_n++));
				scope.Sources.Add(new Source { Alias = alias, Columns = ci });
				return "(SELECT " + string.Join(", ", ci.Select((c, i) => "column" + (i + 1) + " AS " + Q(c.Name))) + " FROM (VALUES " + string.Join(", ", rows) + ")) AS " + Q(alias);
			}
			var nodes = ts as NodesTable;
			if (nodes != null)
			{
				object xml = EvalXmlTarget(nodes.Target);
				var frags = XmlSupport.Nodes(xml as string, nodes.Path);
				string table = _env.MaterializeNodes(frags);
				scope.Sources.Add(new Source { Alias = nodes.Alias, Columns = new List<ColInfo> { new ColInfo { Name = nodes.Column, Type = Types.Xml } }, IsNodes = true });
				return "(SELECT x AS " + Q(nodes.Column) + " FROM temp." + Q(table) + ") AS " + Q(nodes.Alias);
			}
			var j = (JoinSource)ts;
			string left = EmitSource(j.Left, scope);
			string right = EmitSource(j.Right, scope);
			string kind;
			switch (j.Kind)
			{
				case "INNER": kind = " JOIN "; break;
				case "LEFT": kind = " LEFT JOIN "; break;
				case "RIGHT": kind = " RIGHT JOIN "; break;
				case "FULL": kind = " FULL JOIN "; break;
				// APPLY becomes a plain join, and a derived table on its right side is translated
				// against the outer scope only. It therefore cannot name the left side's columns,
				// which SQL Server allows for APPLY.
				case "OUTER APPLY": kind = " LEFT JOIN "; break;
				default: kind = " CROSS JOIN "; break;
			}
			string on = "";
			if (j.On != null) { SqlType t; on = " ON " + E(j.On, scope, out t); }
			else if (j.Kind == "OUTER APPLY") on = " ON 1";
			return left + kind + right + on;
		}

		object EvalXmlTarget(Expr target)
		{
			var v = target as VarExpr;
			if (v != null) { _env.VarType(v.Name); return _env.VarValue(v.Name); }
			throw new SqlServerException(102, "Incorrect syntax near 'nodes': only variables and parameters can be shredded by this stand-in.");
		}
		#endregion

		#region Column resolution
		Source ResolveSource(ColumnExpr ce, Scope scope)
		{
			Source src; ColInfo col;
			return TryResolve(ce, scope, out src, out col) ? src : null;
		}

		bool TryResolve(ColumnExpr ce, Scope scope, out Source src, out ColInfo col)
		{
			string name = ce.Name;
			// a qualifier is an alias (or an unaliased table's name) of this scope or an outer one; an aliased
			// table's own name is tried only when nothing else matches
			for (int pass = 0; pass < 2; pass++)
			for (var s = scope; s != null; s = s.Parent)
			{
				if (ce.Parts.Length == 1)
				{
					if (pass > 0) break;
					Source found = null; ColInfo fc = null;
					foreach (var x in s.Sources)
					{
						if (x.Columns == null) continue;
						var c = x.Columns.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
						if (c != null)
						{
							if (found != null) throw new SqlServerException(209, "Ambiguous column name '" + name + "'.");
							found = x; fc = c;
						}
					}
					if (found != null) { src = found; col = fc; return true; }
				}
				else
				{
					string q = ce.Parts[ce.Parts.Length - 2];
					var x = pass == 0 ? s.Sources.FirstOrDefault(k => string.Equals(k.Alias, q, StringComparison.OrdinalIgnoreCase))
						: s.Sources.FirstOrDefault(k => k.TableName != null && string.Equals(k.TableName, q, StringComparison.OrdinalIgnoreCase));
					if (x != null)
					{
						src = x;
						col = x.Columns == null ? new ColInfo { Name = name } : x.Columns.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
						if (col == null) throw InvalidColumn(name);
						return true;
					}
				}
			}
			src = null; col = null;
			return false;
		}

		string EmitColumn(ColumnExpr ce, Scope scope, out SqlType type)
		{
			Source src; ColInfo col;
			if (TryResolve(ce, scope, out src, out col))
			{
				type = col.Type;
				return Q(src.Alias) + "." + Q(col.Name);
			}
			// ORDER BY / HAVING may name a select alias
			for (var s = scope; s != null; s = s.Parent)
				if (s.SelectAliases != null && ce.Parts.Length == 1)
				{
					var a = s.SelectAliases.FirstOrDefault(k => string.Equals(k.Name, ce.Name, StringComparison.OrdinalIgnoreCase));
					if (a != null) { type = a.Type; return Q(a.Name); }
				}
			if (ce.Parts.Length > 1)
				throw new SqlServerException(4104, "The multi-part identifier \"" + string.Join(".", ce.Parts) + "\" could not be bound.");
			throw InvalidColumn(ce.Name);
		}
		#endregion

		#region Expressions
		string E(Expr e, Scope scope, out SqlType type)
		{
			var lit = e as LiteralExpr;
			if (lit != null) { type = lit.Type; return Literal(lit.Value); }
			var ce = e as ColumnExpr;
			if (ce != null) return EmitColumn(ce, scope, out type);
			var ve = e as VarExpr;
			if (ve != null) return Var(ve.Name, out type);
			var be = e as BinaryExpr;
			if (be != null) return Binary(be, scope, out type);
			var ue = e as UnaryExpr;
			if (ue != null)
			{
				string o = E(ue.Operand, scope, out type);
				if (ue.Op == "NOT") { type = Types.Bit; return "NOT (" + o + ")"; }
				return ue.Op + "(" + o + ")";
			}
			var fe = e as FuncExpr;
			if (fe != null) return Func(fe, scope, out type);
			var cast = e as CastExpr;
			if (cast != null)
			{
				SqlType st;
				string o = E(cast.Operand, scope, out st);
				type = cast.Type;
				string style = "NULL";
				if (cast.Style != null) { SqlType t2; style = E(cast.Style, scope, out t2); }
				return "nx('cast', " + o + ", " + Lit(Types.ToDecl(cast.Type)) + ", " + Lit(st == null ? "" : Types.ToDecl(st)) + ", " + style + ")";
			}
			var ca = e as CaseExpr;
			if (ca != null)
			{
				var sb = new StringBuilder("CASE");
				SqlType ot = null;
				if (ca.Operand != null)
				{
					sb.Append(" ").Append(E(ca.Operand, scope, out ot));
					if (Types.IsString(ot)) sb.Append(" COLLATE " + Collation);
				}
				type = null;
				foreach (var w in ca.Whens)
				{
					SqlType wt, tt;
					string ws = ca.Operand != null ? E(w[0], scope, out wt) : Pred(w[0], scope);
					sb.Append(" WHEN ").Append(ws).Append(" THEN ").Append(E(w[1], scope, out tt));
					type = Types.Combine(type, tt);
				}
				if (ca.Else != null) { SqlType et; sb.Append(" ELSE ").Append(E(ca.Else, scope, out et)); type = Types.Combine(type, et); }
				return sb.Append(" END").ToString();
			}
			var sq = e as SubqueryExpr;
			if (sq != null)
			{
				List<ResultColumn> cols;
				string s = EmitSelect(sq.Query, scope, out cols, false);
				type = cols.Count > 0 ? cols[0].Type : null;
				if (sq.Query.ForXml == null && cols.Count != 1)
					throw new SqlServerException(116, "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
				return "(" + s + ")";
			}
			var ex = e as ExistsExpr;
			if (ex != null)
			{
				List<ResultColumn> cols;
				type = Types.Bit;
				return "EXISTS (" + EmitSelect(ex.Query, scope, out cols, false) + ")";
			}
			var ie = e as InExpr;
			if (ie != null)
			{
				SqlType ot;
				string o = E(ie.Operand, scope, out ot);
				if (Types.IsString(ot) || (ot != null && ot.DbType == SqlDbType.UniqueIdentifier)) o += " COLLATE " + Collation;
				type = Types.Bit;
				string not = ie.Not ? " NOT IN (" : " IN (";
				if (ie.Query != null)
				{
					List<ResultColumn> cols;
					return "(" + o + not + EmitSelect(ie.Query, scope, out cols, false) + "))";
				}
				var items = new List<string>();
				foreach (var x in ie.List) { SqlType t; items.Add(Coerce(E(x, scope, out t), t, ot, x)); }
				return "(" + o + not + string.Join(", ", items) + "))";
			}
			var bt = e as BetweenExpr;
			if (bt != null)
			{
				SqlType ot, lt, ht;
				string o = E(bt.Operand, scope, out ot);
				string l = Coerce(E(bt.Low, scope, out lt), lt, ot, bt.Low), h = Coerce(E(bt.High, scope, out ht), ht, ot, bt.High);
				if (Types.IsString(ot)) o += " COLLATE " + Collation;
				type = Types.Bit;
				return "(" + o + (bt.Not ? " NOT" : "") + " BETWEEN " + l + " AND " + h + ")";
			}
			var le = e as LikeExpr;
			if (le != null)
			{
				SqlType t;
				string o = E(le.Operand, scope, out t), p = E(le.Pattern, scope, out t);
				string esc = le.Escape != null ? ", " + E(le.Escape, scope, out t) : "";
				type = Types.Bit;
				return (le.Not ? "NOT " : "") + "nx('like', " + o + ", " + p + esc + ")";
			}
			var isn = e as IsNullExpr;
			if (isn != null)
			{
				SqlType t;
				type = Types.Bit;
				return "(" + E(isn.Operand, scope, out t) + (isn.Not ? " IS NOT NULL)" : " IS NULL)");
			}
			var me = e as MethodExpr;
			if (me != null)
			{
				SqlType t;
				string target = E(me.Target, scope, out t);
				var args = me.Args.Select(a => { SqlType at; return E(a, scope, out at); }).ToList();
				switch (me.Method)
				{
					case "value":
						{
							var tl = me.Args.Count > 1 ? me.Args[1] as LiteralExpr : null;
							if (tl == null) throw new SqlServerException(102, "Incorrect syntax near 'value'.");
							type = Types.FromDecl((string)tl.Value);
							if (type == null) throw new SqlServerException(2715, "Cannot find data type " + tl.Value + ".");
							return "nx('xvalue', " + target + ", " + args[0] + ", " + Lit(Types.ToDecl(type)) + ")";
						}
					case "exist": type = Types.Bit; return "nx('xexist', " + target + ", " + args[0] + ")";
					case "query": type = Types.Xml; return "nx('xquery', " + target + ", " + args[0] + ")";
				}
				throw new SqlServerException(102, "Incorrect syntax near '" + me.Method + "'.");
			}
			if (e is StarExpr) throw new SqlServerException(102, "Incorrect syntax near '*'.");
			throw new SqlServerException(102, "Incorrect syntax near '" + e.GetType().Name + "'.");
		}

		/// <summary>A predicate (the same as an expression in SQLite).</summary>
		string Pred(Expr e, Scope scope) { SqlType t; return E(e, scope, out t); }

		public static string Literal(object v)
		{
			if (v == null) return "NULL";
			if (v is string) return Lit((string)v);
			if (v is long) return ((long)v).ToString(CultureInfo.InvariantCulture);
			if (v is decimal) return ((decimal)v).ToString(CultureInfo.InvariantCulture);
			if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
			if (v is byte[]) return "X'" + BitConverter.ToString((byte[])v).Replace("-", "") + "'";
			return Lit(Convert.ToString(v, CultureInfo.InvariantCulture));
		}

		string Var(string name, out SqlType type)
		{
			string u = name.ToUpperInvariant();
			type = _env.VarType(name);
			_out.Vars.Add(name);
			return ParamName(name);
		}

		/// <summary>Makes a value comparable with a column of another type (string dates into the stored form).</summary>
		string Coerce(string sql, SqlType from, SqlType to, Expr e)
		{
			if (Types.IsDate(to) && (from == null || Types.IsString(from)))
			{
				var lit = e as LiteralExpr;
				if (lit != null && lit.Value is string)
				{
					var d = Types.ParseDate(lit.Value);
					return Lit(to.DbType == SqlDbType.Date ? Types.FormatDate(d.Date) : Types.FormatDate(d));
				}
				if (from != null) return "nx('todate', " + sql + ")";
			}
			if (to != null && to.DbType == SqlDbType.Bit && Types.IsString(from)) return "nx('cast', " + sql + ", 'bit', '', NULL)";
			return sql;
		}

		string Binary(BinaryExpr b, Scope scope, out SqlType type)
		{
			SqlType lt, rt;
			string l = E(b.Left, scope, out lt), r = E(b.Right, scope, out rt);
			switch (b.Op)
			{
				case "AND": case "OR":
					type = Types.Bit;
					return "(" + l + " " + b.Op + " " + r + ")";
				case "=": case "<>": case "<": case ">": case "<=": case ">=":
					{
						type = Types.Bit;
						if (Types.IsDate(lt) && !Types.IsDate(rt)) r = Coerce(r, rt, lt, b.Right);
						else if (Types.IsDate(rt) && !Types.IsDate(lt)) l = Coerce(l, lt, rt, b.Left);
						else if (lt != null && lt.DbType == SqlDbType.Bit) r = Coerce(r, rt, lt, b.Right);
						else if (rt != null && rt.DbType == SqlDbType.Bit) l = Coerce(l, lt, rt, b.Left);
						bool text = Types.IsString(lt) || Types.IsString(rt) || (lt != null && lt.DbType == SqlDbType.UniqueIdentifier) || (rt != null && rt.DbType == SqlDbType.UniqueIdentifier);
						if (text && (Types.IsString(lt) || lt == null || lt.DbType == SqlDbType.UniqueIdentifier) && (Types.IsString(rt) || rt == null || rt.DbType == SqlDbType.UniqueIdentifier))
							return "(" + l + " " + b.Op + " " + r + " COLLATE " + Collation + ")";
						return "(" + l + " " + b.Op + " " + r + ")";
					}
				case "+":
					if ((Types.IsString(lt) || lt == null) && (Types.IsString(rt) || rt == null) && (lt != null || rt != null))
					{
						type = Types.Combine(lt, rt);
						if (type != null && type.Length > 0 && lt != null && rt != null && lt.Length > 0 && rt.Length > 0)
							type = new SqlType(type.DbType, Math.Min(lt.Length + rt.Length, Types.IsUnicode(type) ? 4000 : 8000));
						return "(" + l + " || " + r + ")";
					}
					if (Types.IsDate(lt) || Types.IsDate(rt))
					{
						type = Types.IsDate(lt) ? lt : rt;
						return Types.IsDate(lt) ? "nx('dateadd', 'day', " + r + ", " + l + ")" : "nx('dateadd', 'day', " + l + ", " + r + ")";
					}
					type = Arith(lt, rt);
					return "(" + l + " + " + r + ")";
				case "-":
					if (Types.IsDate(lt) && !Types.IsDate(rt)) { type = lt; return "nx('dateadd', 'day', -(" + r + "), " + l + ")"; }
					if (Types.IsDate(lt) && Types.IsDate(rt)) { type = Types.Dt; return "nx('datesub', " + l + ", " + r + ")"; }
					type = Arith(lt, rt);
					return "(" + l + " - " + r + ")";
				case "*":
					type = Arith(lt, rt);
					return "(" + l + " * " + r + ")";
				case "/":
					type = Arith(lt, rt);
					if (Types.IsInteger(type)) return "nx('idiv', " + l + ", " + r + ")";
					return "nx('div', " + l + ", " + r + ")";
				case "%":
					type = Arith(lt, rt);
					return "(" + l + " % " + r + ")";
				case "&": case "|":
					type = Arith(lt, rt);
					return "(" + l + " " + b.Op + " " + r + ")";
				case "^":
					type = Arith(lt, rt);
					return "((" + l + " | " + r + ") - (" + l + " & " + r + "))";
			}
			throw new SqlServerException(102, "Incorrect syntax near '" + b.Op + "'.");
		}

		static SqlType Arith(SqlType a, SqlType b)
		{
			var t = Types.Combine(a, b);
			if (t != null && (t.DbType == SqlDbType.Bit || t.DbType == SqlDbType.TinyInt || t.DbType == SqlDbType.SmallInt)) return Types.Int;
			if (Types.IsString(t)) return Types.Combine(Types.IsString(a) ? null : a, Types.IsString(b) ? null : b) ?? Types.Int;
			return t;
		}

		List<string> Args(FuncExpr f, Scope scope, out List<SqlType> types)
		{
			var l = new List<string>();
			types = new List<SqlType>();
			foreach (var a in f.Args) { SqlType t; l.Add(E(a, scope, out t)); types.Add(t); }
			return l;
		}

		string Func(FuncExpr f, Scope scope, out SqlType type)
		{
			List<SqlType> at;
			var a = Args(f, scope, out at);
			string all = string.Join(", ", a);
			SqlType t0 = at.Count > 0 ? at[0] : null;
			string over = "";
			if (f.Over != null)
			{
				var parts = new List<string>();
				if (f.Over.PartitionBy.Count > 0) parts.Add("PARTITION BY " + string.Join(", ", f.Over.PartitionBy.Select(x => { SqlType t; return E(x, scope, out t); })));
				if (f.Over.OrderBy.Count > 0) parts.Add("ORDER BY " + EmitOrder(f.Over.OrderBy, scope, new List<ResultColumn>(), false));
				over = " OVER (" + string.Join(" ", parts) + ")";
			}
			string dist = f.Distinct ? "DISTINCT " : "";
			switch (f.Name)
			{
				case "COUNT": type = Types.Int; return "count(" + (f.Star ? "*" : dist + all) + ")" + over;
				case "COUNT_BIG": type = Types.BigInt; return "count(" + (f.Star ? "*" : dist + all) + ")" + over;
				case "SUM":
					type = t0 == null ? Types.Int : (t0.DbType == SqlDbType.TinyInt || t0.DbType == SqlDbType.SmallInt || t0.DbType == SqlDbType.Bit) ? Types.Int
						: t0.DbType == SqlDbType.Decimal ? new SqlType(SqlDbType.Decimal, 0, 38, t0.Scale) : t0.DbType == SqlDbType.Real ? Types.Float : t0;
					return "sum(" + dist + all + ")" + over;
				case "AVG":
					type = t0 == null ? Types.Int : (Types.IsInteger(t0) ? Types.Int : t0.DbType == SqlDbType.Decimal ? new SqlType(SqlDbType.Decimal, 0, 38, Math.Max(t0.Scale, (byte)6)) : t0.DbType == SqlDbType.Real ? Types.Float : t0);
					if (Types.IsInteger(t0)) return "CAST(avg(" + dist + all + ")" + over + " AS INTEGER)";
					return "avg(" + dist + all + ")" + over;
				case "MIN": case "MAX":
					type = t0;
					return f.Name.ToLowerInvariant() + "(" + dist + all + ")" + over;
				case "ROW_NUMBER": case "RANK": case "DENSE_RANK": case "NTILE":
					type = Types.BigInt; return f.Name.ToLowerInvariant() + "(" + all + ")" + over;
				case "ISNULL":
					Need(f, 2);
					type = t0 ?? at[1];
					return "ifnull(" + a[0] + ", " + Coerce(a[1], at[1], t0, f.Args[1]) + ")";
				case "COALESCE":
					type = null; foreach (var t in at) type = Types.Combine(type, t);
					return "coalesce(" + all + ")";
				case "NULLIF": Need(f, 2); type = t0; return "nullif(" + all + ")";
				case "IIF": Need(f, 3); type = Types.Combine(at[1], at[2]); return "(CASE WHEN " + a[0] + " THEN " + a[1] + " ELSE " + a[2] + " END)";
				// SYSDATETIME and SYSUTCDATETIME get the same type here as GETDATE, while SQL
				// Server returns datetime2(7) for them and datetime for GETDATE.
				case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": type = Types.Dt; return "nx('getdate')";
				case "GETUTCDATE": case "SYSUTCDATETIME": type = Types.Dt; return "nx('getutcdate')";
				case "DATEADD":
					Need(f, 3);
					type = Types.IsDate(at[2]) ? at[2] : Types.Dt;
					return "nx('dateadd', " + all + ")";
				case "DATEDIFF": Need(f, 3); type = Types.Int; return "nx('datediff', " + all + ")";
				case "DATEPART": Need(f, 2); type = Types.Int; return "nx('datepart', " + all + ")";
				case "DATENAME": Need(f, 2); type = new SqlType(SqlDbType.NVarChar, 30); return "nx('datename', " + all + ")";
				case "YEAR": case "MONTH": case "DAY": Need(f, 1); type = Types.Int; return "nx('datepart', " + Lit(f.Name.ToLowerInvariant()) + ", " + a[0] + ")";
				case "LEN": Need(f, 1); type = Types.Int; return "nx('len', " + a[0] + ")";
				case "DATALENGTH": Need(f, 1); type = Types.Int; return "nx('datalength', " + a[0] + ", " + (Types.IsUnicode(t0) ? "1" : "0") + ")";
				case "SUBSTRING": Need(f, 3); type = StrType(t0); return "nx('substring', " + all + ")";
				case "LEFT": Need(f, 2); type = StrType(t0); return "nx('left', " + all + ")";
				case "RIGHT": Need(f, 2); type = StrType(t0); return "nx('right', " + all + ")";
				case "CHARINDEX": type = Types.Int; return "nx('charindex', " + all + ")";
				case "PATINDEX": type = Types.Int; return "nx('patindex', " + all + ")";
				case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": case "REVERSE":
					Need(f, 1); type = StrType(t0); return "nx(" + Lit(f.Name.ToLowerInvariant()) + ", " + a[0] + ")";
				case "REPLACE": Need(f, 3); type = StrType(Types.Combine(t0, at[2])); if (type.Length > 0) type = new SqlType(type.DbType, Types.IsUnicode(type) ? 4000 : 8000); return "nx('replace', " + all + ")";
				case "REPLICATE": Need(f, 2); type = new SqlType(Types.IsUnicode(t0) ? SqlDbType.NVarChar : SqlDbType.VarChar, -1); return "nx('replicate', " + all + ")";
				case "SPACE": Need(f, 1); type = new SqlType(SqlDbType.VarChar, 8000); return "nx('replicate', ' ', " + a[0] + ")";
				case "STUFF": Need(f, 4); type = StrType(t0); return "nx('stuff', " + all + ")";
				case "CONCAT": type = new SqlType(at.Any(Types.IsUnicode) ? SqlDbType.NVarChar : SqlDbType.VarChar, -1); return "nx('concat', " + all + ")";
				case "STR": type = new SqlType(SqlDbType.VarChar, 10); return "nx('str', " + all + ")";
				case "CHAR": Need(f, 1); type = new SqlType(SqlDbType.Char, 1); return "nx('char', " + a[0] + ")";
				case "NCHAR": Need(f, 1); type = new SqlType(SqlDbType.NChar, 1); return "nx('char', " + a[0] + ")";
				case "ASCII": case "UNICODE": Need(f, 1); type = Types.Int; return "nx('ascii', " + a[0] + ")";
				case "NEWID": type = Types.Guid; return "nx('newid')";
				case "ABS": Need(f, 1); type = t0; return "abs(" + a[0] + ")";
				case "SIGN": case "FLOOR": case "CEILING":
					Need(f, 1); type = t0 != null && t0.DbType == SqlDbType.Decimal ? new SqlType(SqlDbType.Decimal, 0, t0.Precision, 0) : t0;
					return "nx(" + Lit(f.Name.ToLowerInvariant()) + ", " + a[0] + ")";
				case "ROUND": type = t0; return "nx('round', " + all + ")";
				case "POWER": Need(f, 2); type = t0; return "nx('power', " + all + ")";
				case "SQRT": case "LOG": case "EXP": case "LOG10": case "SIN": case "COS": case "TAN": case "ATAN": type = Types.Float; return "nx(" + Lit(f.Name.ToLowerInvariant()) + ", " + all + ")";
				case "PI": type = Types.Float; return Math.PI.ToString("R", CultureInfo.InvariantCulture);
				// RAND drops its arguments here, so RAND(seed) does not give the repeatable value
				// that SQL Server gives for a seed.
				case "RAND": type = Types.Float; return "nx('rand')";
				case "ISNUMERIC": Need(f, 1); type = Types.Int; return "nx('isnumeric', " + a[0] + ")";
				case "ISDATE": Need(f, 1); type = Types.Int; return "nx('isdate', " + a[0] + ")";
				case "SCOPE_IDENTITY": return Var("@@SCOPE_IDENTITY", out type);
				case "TRIGGER_NESTLEVEL": return Var("@@TRIGGER_NESTLEVEL", out type);
				case "IDENT_CURRENT":
					{
						Need(f, 1); type = Types.Numeric38;
						return Literal(ToPlain(_env.IdentCurrent(Convert.ToString(ConstValue(f.Args[0]), CultureInfo.InvariantCulture))));
					}
				case "OBJECT_ID":
					{
						type = Types.Int;
						string n = Convert.ToString(ConstValue(f.Args[0]), CultureInfo.InvariantCulture);
						string ty = f.Args.Count > 1 ? Convert.ToString(ConstValue(f.Args[1]), CultureInfo.InvariantCulture) : null;
						return Literal(ToPlain(_env.ObjectId(n, ty)));
					}
				case "COL_LENGTH":
					{
						Need(f, 2); type = new SqlType(SqlDbType.SmallInt);
						var ti = _env.FindTable(Convert.ToString(ConstValue(f.Args[0]), CultureInfo.InvariantCulture).Split('.').Last().Trim('[', ']'));
						var c = ti == null ? null : ti.Find(Convert.ToString(ConstValue(f.Args[1]), CultureInfo.InvariantCulture));
						if (c == null) return "NULL";
						var ct = c.Type;
						// Decimal columns give 16 here whatever their precision, and date gives 4.
						// SQL Server gives 5, 9, 13 or 17 bytes for decimal, depending on
						// precision, and 3 for date.
						int len = ct.Length < 0 ? -1 : ct.Length > 0 ? ct.Length * (Types.IsUnicode(ct) ? 2 : 1)
							: ct.DbType == SqlDbType.BigInt || ct.DbType == SqlDbType.Float || ct.DbType == SqlDbType.DateTime || ct.DbType == SqlDbType.Money ? 8
							: ct.DbType == SqlDbType.Bit || ct.DbType == SqlDbType.TinyInt ? 1 : ct.DbType == SqlDbType.SmallInt ? 2
							: ct.DbType == SqlDbType.UniqueIdentifier || ct.DbType == SqlDbType.Decimal ? 16 : 4;
						return len.ToString(CultureInfo.InvariantCulture);
					}
				case "DB_NAME": type = new SqlType(SqlDbType.NVarChar, 128); return Lit(_env.DatabaseName);
				// DB_ID ignores its argument and always gives 1, which in SQL Server is the id of
				// master. SQL Server gives the id of the named or current database.
				case "DB_ID": type = new SqlType(SqlDbType.SmallInt); return "1";
				// All of these ignore their arguments and give 'dbo'. SQL Server gives the login
				// name for SUSER_SNAME, SUSER_NAME and SYSTEM_USER, and the session's database
				// user for the others.
				case "USER_NAME": case "SUSER_SNAME": case "SUSER_NAME": case "CURRENT_USER": case "SYSTEM_USER": case "USER": type = new SqlType(SqlDbType.NVarChar, 128); return "'dbo'";
				// A fixed session id, while SQL Server gives each connection its own.
				case "@@SPID": type = new SqlType(SqlDbType.SmallInt); return "51";
				// The ERROR_ functions are NULL here even inside a CATCH block, where SQL Server
				// gives the number, severity, state, line and message of the caught error.
				case "ERROR_MESSAGE": type = new SqlType(SqlDbType.NVarChar, 4000); return "NULL";
				case "ERROR_NUMBER": case "ERROR_SEVERITY": case "ERROR_STATE": case "ERROR_LINE": type = Types.Int; return "NULL";
				case "__default": throw new SqlServerException(102, "Incorrect syntax near the keyword 'DEFAULT'.");
			}
			throw new SqlServerException(195, "'" + f.Name + "' is not a recognized built-in function name.");
		}

		static object ToPlain(object v) { return v == null || v is DBNull ? null : (object)Convert.ToInt64(v, CultureInfo.InvariantCulture); }

		object ConstValue(Expr e)
		{
			var lit = e as LiteralExpr;
			if (lit != null) return lit.Value;
			var v = e as VarExpr;
			if (v != null) { _env.VarType(v.Name); return _env.VarValue(v.Name); }
			throw new SqlServerException(102, "Incorrect syntax: a constant or a variable is expected here.");
		}

		static SqlType StrType(SqlType t) { return Types.IsString(t) ? (t.DbType == SqlDbType.NText ? Types.NVarCharMax : t.DbType == SqlDbType.Text ? new SqlType(SqlDbType.VarChar, -1) : t) : new SqlType(SqlDbType.VarChar, 8000); }

		static void Need(FuncExpr f, int n)
		{
			// Only too few arguments are checked, and extra ones pass into the emitted call, while
			// SQL Server also rejects a built-in function given too many.
			if (f.Args.Count < n)
				throw new SqlServerException(174, "The " + f.Name.ToLowerInvariant() + " function requires " + n + " argument(s).");
		}
		#endregion

		#region DML
		/// <summary>A value going into a column: string dates into the stored form.</summary>
		string ForColumn(string sql, SqlType from, ColInfo col, Expr e)
		{
			if (col == null) return sql;
			return Coerce(sql, from, col.Type, e);
		}

		public Compiled Insert(InsertStmt s, TableInfo ti, List<ResultColumn> outputCols)
		{
			var scope = new Scope();
			var sb = new StringBuilder(EmitWith(s.With, scope));
			sb.Append("INSERT INTO ").Append(ti.Qualified);
			List<ColInfo> cols;
			if (s.Columns != null)
			{
				cols = new List<ColInfo>();
				foreach (var c in s.Columns)
				{
					var ci = ti.Find(c);
					if (ci == null) throw InvalidColumn(c);
					cols.Add(ci);
				}
			}
			else cols = ti.Columns.Where(c => !c.Identity).ToList();
			if (s.DefaultValues) sb.Append(" DEFAULT VALUES");
			else
			{
				sb.Append(" (").Append(string.Join(", ", cols.Select(c => Q(c.Name)))).Append(")");
				if (s.Values != null)
				{
					var rows = new List<string>();
					foreach (var row in s.Values)
					{
						if (row.Count != cols.Count)
							throw new SqlServerException(row.Count > cols.Count ? 110 : 109, row.Count > cols.Count
								? "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement."
								: "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
						var vals = new List<string>();
						for (int i = 0; i < row.Count; i++) { SqlType t; vals.Add(ForColumn(E(row[i], scope, out t), t, cols[i], row[i])); }
						rows.Add("(" + string.Join(", ", vals) + ")");
					}
					sb.Append(" VALUES ").Append(string.Join(", ", rows));
				}
				else
				{
					List<ResultColumn> sc;
					string sel = EmitSelect(s.Select, scope, out sc, false);
					if (sc.Count != cols.Count)
						throw new SqlServerException(120, "The select list for the INSERT statement contains " + (sc.Count < cols.Count ? "fewer" : "more") + " items than the insert list. The number of SELECT values must match the number of INSERT columns.");
					var conv = new List<string>();
					bool need = false;
					for (int i = 0; i < sc.Count; i++)
					{
						string n = Q(string.IsNullOrEmpty(sc[i].Name) ? "__c" + i : sc[i].Name);
						string c = ForColumn(n, sc[i].Type, cols[i], null);
						if (c != n) need = true;
						conv.Add(c);
					}
					if (need || sc.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sc.Count)
						sel = "SELECT " + string.Join(", ", conv) + " FROM (" + sel + ")";
					// SQLite reads "ON" after a joined SELECT as an upsert clause unless a WHERE is there
					sb.Append(" SELECT * FROM (").Append(sel).Append(") WHERE 1");
				}
			}
			if (s.Output != null) sb.Append(Returning(s.Output, ti, outputCols));
			_out.Sql = sb.ToString();
			return _out;
		}

		string Returning(OutputClause o, TableInfo ti, List<ResultColumn> outputCols, List<string> deletedCols = null)
		{
			var scope = new Scope();
			scope.Sources.Add(new Source { Alias = "inserted", Columns = ti.Columns });
			scope.Sources.Add(new Source { Alias = "deleted", Columns = ti.Columns });
			var items = new List<string>();
			foreach (var it in o.Items)
			{
				var star = it.Expr as StarExpr;
				if (star != null)
				{
					foreach (var c in ti.Columns) { items.Add("+" + Q(c.Name)); outputCols.Add(new ResultColumn { Name = c.Name, Type = c.Type }); }
					continue;
				}
				SqlType t;
				string e = E(it.Expr, scope, out t);
				var oc = it.Expr as ColumnExpr;
				if (deletedCols != null && oc != null && oc.Parts.Length == 2 && oc.Parts[0].Equals("deleted", StringComparison.OrdinalIgnoreCase))
				{
					_out.DeletedMap = _out.DeletedMap ?? new Dictionary<int, int>();
					_out.DeletedMap[items.Count] = deletedCols.Count;
					deletedCols.Add(ti.Find(oc.Name).Name);
					e = "NULL";
				}
				e = e.Replace("\"inserted\".", "").Replace("\"deleted\".", "");
				items.Add("+(" + e + ")");
				outputCols.Add(new ResultColumn { Name = it.Alias ?? (it.Expr is ColumnExpr ? ((ColumnExpr)it.Expr).Name : ""), Type = t });
			}
			if (deletedCols != null && deletedCols.Count > 0) items.Add("rowid");
			return " RETURNING " + string.Join(", ", items);
		}

		/// <summary>
		/// Finds the DML target among the FROM sources (by alias or unaliased table name; else the one
		/// aliased instance of that table, as in DELETE t FROM t x WHERE x.c = 1).
		/// </summary>
		static TableSource FindTargetIn(List<TableSource> from, string name)
		{
			foreach (var ts in from)
			{
				var r = FindTargetInSource(ts, name);
				if (r != null) return r;
			}
			var all = new List<TableSource>();
			foreach (var ts in from) CollectNamed(ts, name, all);
			if (all.Count > 1) throw new SqlServerException(8154, "The table '" + name + "' is ambiguous.");
			return all.Count == 1 ? all[0] : null;
		}

		static void CollectNamed(TableSource ts, string name, List<TableSource> found)
		{
			var j = ts as JoinSource;
			if (j != null) { CollectNamed(j.Left, name, found); CollectNamed(j.Right, name, found); return; }
			var nt = ts as NamedTable;
			if (nt != null && string.Equals(nt.Name, name, StringComparison.OrdinalIgnoreCase)) found.Add(ts);
		}

		static TableSource FindTargetInSource(TableSource ts, string name)
		{
			var j = ts as JoinSource;
			if (j != null) return FindTargetInSource(j.Left, name) ?? FindTargetInSource(j.Right, name);
			if (ts.Alias != null && string.Equals(ts.Alias, name, StringComparison.OrdinalIgnoreCase)) return ts;
			var nt = ts as NamedTable;
			if (nt != null && ts.Alias == null && string.Equals(nt.Name, name, StringComparison.OrdinalIgnoreCase)) return ts;
			var vt = ts as VarTable;
			if (vt != null && ts.Alias == null && string.Equals(vt.Var, name, StringComparison.OrdinalIgnoreCase)) return ts;
			return null;
		}

		static string TargetName(TableSource t) { return t is VarTable ? ((VarTable)t).Var : ((NamedTable)t).Name; }

		public Compiled Update(UpdateStmt s, List<ResultColumn> outputCols, out TableInfo ti)
		{
			var scope = new Scope();
			string with = EmitWith(s.With, scope);
			string tname = TargetName(s.Target);
			TableSource inFrom = s.From != null ? FindTargetIn(s.From, tname) : null;
			if (inFrom != null && inFrom is NamedTable && FindCte(scope, ((NamedTable)inFrom).Name) == null) ti = ResolveTable((NamedTable)inFrom);
			else if (inFrom is VarTable) ti = ResolveTarget(inFrom);
			else ti = ResolveTarget(s.Target);
			var sb = new StringBuilder(with);
			string snapFrom, snapAlias;
			if (s.From == null && s.Top == null)
			{
				scope.Sources.Add(new Source { Alias = ti.Name, TableName = tname, Columns = ti.Columns });
				var sets = new List<string>();
				foreach (var c in s.Sets) sets.Add(SetItem(c, ti, scope, (col, v) => Q(col.Name) + " = " + v));
				sb.Append("UPDATE ").Append(ti.Qualified).Append(" SET ").Append(string.Join(", ", sets));
				string where = s.Where != null ? " WHERE " + Pred(s.Where, scope) : "";
				sb.Append(where);
				snapFrom = ti.Qualified + " AS " + Q(ti.Name) + where; snapAlias = ti.Name;
			}
			else
			{
				// UPDATE t SET c = v FROM (SELECT rowid, v ... FROM <from> WHERE <where>) u WHERE t.rowid = u.rid
				string from;
				string alias;
				if (s.From != null)
				{
					from = EmitFromList(s.From, scope);
					if (inFrom == null) { alias = "__t"; from = ti.Qualified + " AS \"__t\", " + from; scope.Sources.Insert(0, new Source { Alias = "__t", TableName = tname, Columns = ti.Columns }); }
					else alias = inFrom.Alias ?? tname;
				}
				else { alias = "__t"; from = ti.Qualified + " AS \"__t\""; scope.Sources.Add(new Source { Alias = "__t", TableName = tname, Columns = ti.Columns }); }
				var vals = new List<string>();
				var sets = new List<string>();
				int k = 0;
				foreach (var c in s.Sets)
				{
					string vn = "__v" + (k++);
					sets.Add(SetItem(c, ti, scope, (col, v) => { vals.Add(v + " AS " + Q(vn)); return Q(col.Name) + " = \"__u\"." + Q(vn); }));
				}
				var inner = new StringBuilder("SELECT " + Q(alias) + ".rowid AS \"__rid\"");
				foreach (var v in vals) inner.Append(", ").Append(v);
				inner.Append(" FROM ").Append(from);
				if (s.Where != null) inner.Append(" WHERE ").Append(Pred(s.Where, scope));
				if (s.Top != null) { SqlType tt; inner.Append(" LIMIT ").Append(E(s.Top, scope, out tt)); }
				snapFrom = from + (s.Where != null ? " WHERE " + Pred(s.Where, scope) : ""); snapAlias = alias;
				sb.Append("UPDATE ").Append(ti.Qualified).Append(" SET ").Append(string.Join(", ", sets));
				sb.Append(" FROM (").Append(inner).Append(") AS \"__u\" WHERE ").Append(ti.Qualified).Append(".rowid = \"__u\".\"__rid\"");
			}
			if (s.Output != null)
			{
				var deleted = new List<string>();
				sb.Append(Returning(s.Output, ti, outputCols, deleted));
				if (deleted.Count > 0)
					_out.SnapshotSql = "SELECT " + Q(snapAlias) + ".rowid, " + string.Join(", ", deleted.Select(d => Q(snapAlias) + "." + Q(d))) + " FROM " + snapFrom;
			}
			_out.Sql = sb.ToString();
			return _out;
		}

		string SetItem(SetClause c, TableInfo ti, Scope scope, Func<ColInfo, string, string> make)
		{
			if (c.Column == null) throw new SqlServerException(102, "Incorrect syntax near '" + c.Var + "': variables cannot be set in this stand-in's UPDATE.");
			var col = ti.Find(c.Column[c.Column.Length - 1]);
			if (col == null) throw InvalidColumn(c.Column[c.Column.Length - 1]);
			Expr value = c.Value;
			if (c.Op != "=") value = new BinaryExpr { Op = c.Op.Substring(0, 1), Left = new ColumnExpr { Parts = new[] { col.Name } }, Right = c.Value };
			SqlType t;
			// SET column = DEFAULT writes NULL here even for a column with a default, while SQL
			// Server stores that column's default value.
			string v = value is FuncExpr && ((FuncExpr)value).Name == "__default" ? "NULL" : ForColumn(E(value, scope, out t), t, col, value);
			return make(col, v);
		}

		public Compiled Delete(DeleteStmt s, List<ResultColumn> outputCols, out TableInfo ti)
		{
			var scope = new Scope();
			string with = EmitWith(s.With, scope);
			string tname = TargetName(s.Target);
			TableSource inFrom = s.From != null ? FindTargetIn(s.From, tname) : null;
			if (inFrom is NamedTable) ti = ResolveTable((NamedTable)inFrom);
			else if (inFrom is VarTable) ti = ResolveTarget(inFrom);
			else ti = ResolveTarget(s.Target);
			var sb = new StringBuilder(with);
			sb.Append("DELETE FROM ").Append(ti.Qualified);
			if (s.From == null && s.Top == null)
			{
				scope.Sources.Add(new Source { Alias = ti.Name, TableName = tname, Columns = ti.Columns });
				if (s.Where != null) sb.Append(" WHERE ").Append(Pred(s.Where, scope));
			}
			else
			{
				string from, alias;
				if (s.From != null)
				{
					from = EmitFromList(s.From, scope);
					if (inFrom == null) { alias = "__t"; from = ti.Qualified + " AS \"__t\", " + from; scope.Sources.Insert(0, new Source { Alias = "__t", TableName = tname, Columns = ti.Columns }); }
					else alias = inFrom.Alias ?? tname;
				}
				else { alias = "__t"; from = ti.Qualified + " AS \"__t\""; scope.Sources.Add(new Source { Alias = "__t", TableName = tname, Columns = ti.Columns }); }
				sb.Append(" WHERE rowid IN (SELECT ").Append(Q(alias)).Append(".rowid FROM ").Append(from);
				if (s.Where != null) sb.Append(" WHERE ").Append(Pred(s.Where, scope));
				if (s.Top != null) { SqlType tt; sb.Append(" LIMIT ").Append(E(s.Top, scope, out tt)); }
				sb.Append(")");
			}
			if (s.Output != null) sb.Append(Returning(s.Output, ti, outputCols));
			_out.Sql = sb.ToString();
			return _out;
		}

		/// <summary>A DEFAULT expression of CREATE TABLE, in SQLite form.</summary>
		public string DefaultExpr(Expr e)
		{
			SqlType t;
			return E(e, new Scope(), out t);
		}
		#endregion
	}

}
