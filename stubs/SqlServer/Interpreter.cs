// Stand-in for SQL Server (not the real product): runs T-SQL statements (procedural code, DML, DDL) on SQLite.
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
	/// <summary>
	/// Runs parsed T-SQL statements against a SQLite connection held by the session. ExecCore
	/// dispatches each statement, and variables live in a Frame for each batch or procedure call.
	/// Expressions and queries go through a Translator and run as parameterized SQLite commands,
	/// and rows and messages go to an IResultSink. MapError turns SQLite errors into SQL Server
	/// error numbers and texts. Table variables and node lists become SQLite temp tables, which
	/// DropTableVars removes.
	/// </summary>
	sealed class Variable { public string Name; public SqlType Type; public object Value = DBNull.Value; public TableInfo Table; }

	/// <summary>The variables of a batch or of a procedure call.</summary>
	sealed class Frame
	{
		public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
		public readonly List<string> TempTables = new List<string>();
		public bool InProc;
		public string ProcName;
		public int Depth;
		public int ReturnStatus;

		public Variable Declare(string name, SqlType type, object value)
		{
			if (Vars.ContainsKey(name))
				throw new SqlServerException(134, "The variable name '" + name + "' has already been declared. Variable names must be unique within a query batch or stored procedure.");
			var v = new Variable { Name = name, Type = type };
			Vars[name] = v;
			Interpreter.Assign(v, value);
			return v;
		}

		public Variable Get(string name)
		{
			Variable v;
			if (!Vars.TryGetValue(name, out v)) throw new SqlServerException(137, "Must declare the scalar variable \"" + name + "\".");
			return v;
		}
	}

	/// <summary>Collects the result sets of a procedure (INSERT ... EXEC).</summary>
	sealed class CaptureSink : IResultSink
	{
		public List<object[]> Rows = new List<object[]>();
		public List<ResultColumn> Cols;
		public void Columns(IList<ResultColumn> columns) { Cols = columns.ToList(); }
		public void Row(object[] values) { Rows.Add(values); }
		public void Done(long? rowCount, bool inProcedure) { }
		/// <summary>
		/// PRINT and other informational messages from a procedure run by INSERT ... EXEC are
		/// dropped here, whereas SQL Server still sends them to the client.
		/// </summary>
		public void Info(int number, string message) { }
		public void ReturnStatus(int value) { }
		public void ReturnValue(Parameter parameter) { }
	}

	sealed partial class Interpreter
	{
		enum Flow { Next, Break, Continue, Return }

		public sealed class Arg { public string Name; public object Value; public SqlType Type; public bool Output; public string TargetVar; }

		readonly Session _s;
		readonly IResultSink _sink;

		public Interpreter(Session s, IResultSink sink) { _s = s; _sink = sink; }

		#region Variables
		public static void Assign(Variable v, object value)
		{
			if (value == null || value is DBNull) { v.Value = DBNull.Value; return; }
			if (v.Type == null || v.Type.DbType == SqlDbType.Variant) { v.Value = value; return; }
			object clr = Types.ToClr(Types.ToStorage(value), v.Type);
			var s = clr as string;
			if (s != null && v.Type.Length > 0 && s.Length > v.Type.Length) clr = s.Substring(0, v.Type.Length);
			v.Value = clr;
		}

		SqlType GlobalType(string name)
		{
			switch (name.ToUpperInvariant())
			{
				case "@@IDENTITY": case "@@SCOPE_IDENTITY": return Types.Numeric38;
				case "@@ROWCOUNT": case "@@TRANCOUNT": case "@@ERROR": case "@@FETCH_STATUS": case "@@NESTLEVEL": case "@@DATEFIRST": case "@@TRIGGER_NESTLEVEL": return Types.Int;
				case "@@SPID": return new SqlType(SqlDbType.SmallInt);
				case "@@VERSION": return new SqlType(SqlDbType.NVarChar, 300);
				case "@@SERVERNAME": case "@@SERVICENAME": case "@@LANGUAGE": return new SqlType(SqlDbType.NVarChar, 128);
			}
			throw new SqlServerException(137, "Must declare the scalar variable \"" + name + "\".");
		}

		object GlobalValue(string name, Frame f)
		{
			switch (name.ToUpperInvariant())
			{
				// @@IDENTITY gives the same session value as SCOPE_IDENTITY here; in SQL Server
				// @@IDENTITY also sees identity values generated in other scopes, such as
				// triggers.
				case "@@IDENTITY": case "@@SCOPE_IDENTITY": return _s.ScopeIdentity is DBNull ? (object)DBNull.Value : Convert.ToDecimal(_s.ScopeIdentity);
				case "@@ROWCOUNT": return _s.RowCount;
				case "@@TRANCOUNT": return _s.TranCount;
				// @@ERROR is always 0 in this stub, whereas SQL Server returns the error number of
				// the previous statement when that statement failed.
				case "@@ERROR": return 0;
				// @@FETCH_STATUS is fixed at -1, so it never reports a successful FETCH the way
				// SQL Server's 0 does.
				case "@@FETCH_STATUS": return -1;
				case "@@NESTLEVEL": return f.Depth;
				case "@@TRIGGER_NESTLEVEL": return _s.TriggerTables != null ? 1 : 0;
				// This case and the cases below return fixed values; in SQL Server @@DATEFIRST
				// follows SET DATEFIRST, @@SPID is the current session's id, and @@VERSION and
				// @@SERVERNAME describe the actual instance.
				case "@@DATEFIRST": return 7;
				case "@@SPID": return (short)51;
				case "@@VERSION": return "SQL Server stand-in over SQLite";
				case "@@SERVERNAME": case "@@SERVICENAME": return "localhost";
				case "@@LANGUAGE": return "us_english";
			}
			return DBNull.Value;
		}

		sealed class Env : ITranslatorEnv
		{
			readonly Interpreter _i; readonly Frame _f;
			public Env(Interpreter i, Frame f) { _i = i; _f = f; }
			public TableInfo FindTable(string name) { return _i._s.FindTable(name); }
			public TableInfo FindTableVar(string var)
			{
				Variable v;
				return _f.Vars.TryGetValue(var, out v) ? v.Table : null;
			}
			public SqlType VarType(string name)
			{
				if (name.StartsWith("@@")) return _i.GlobalType(name);
				var v = _f.Get(name);
				if (v.Table != null) throw new SqlServerException(137, "Must declare the scalar variable \"" + name + "\".");
				return v.Type;
			}
			public object VarValue(string name) { return name.StartsWith("@@") ? _i.GlobalValue(name, _f) : _f.Get(name).Value; }
			public string MaterializeNodes(List<string> fragments) { return _i.Materialize(_f, fragments); }
			public object ObjectId(string name, string type) { return _i.ObjectId(name, type); }
			public object IdentCurrent(string table) { return _i.IdentCurrent(table); }
			public string DatabaseName { get { return _i._s.Database; } }
		}

		Translator NewTranslator(Frame f) { return new Translator(new Env(this, f)); }
		#endregion

		#region Running SQL on SQLite
		SqliteCommand Command(Compiled c, Frame f)
		{
			var cmd = new SqliteCommand(c.Sql, _s.Connection().Cn);
			cmd.CommandTimeout = 10;
			foreach (var name in c.Vars)
			{
				object v = name.StartsWith("@@") ? GlobalValue(name, f) : f.Get(name).Value;
				cmd.Parameters.Add(new SqliteParameter(Translator.ParamName(name), Types.ToStorage(v)));
			}
			return cmd;
		}

		List<object[]> Query(Compiled c, Frame f)
		{
			var rows = new List<object[]>();
			try
			{
				using (var cmd = Command(c, f))
				using (var r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						var row = new object[r.FieldCount];
						for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? DBNull.Value : r.GetValue(i);
						rows.Add(row);
					}
				}
			}
			catch (SqliteException ex) { Functions.ThrowPending(); throw MapError(ex, null, null); }
			Functions.ThrowPending();
			return rows;
		}

		int NonQuery(Compiled c, Frame f, TableInfo target, string verb)
		{
			try
			{
				using (var cmd = Command(c, f))
				{
					int n = cmd.ExecuteNonQuery();
					Functions.ThrowPending();
					return n;
				}
			}
			catch (SqliteException ex) { Functions.ThrowPending(); throw MapError(ex, target, verb); }
		}

		internal void RawExec(string sql)
		{
			try
			{
				using (var cmd = new SqliteCommand(sql, _s.Connection().Cn)) { cmd.CommandTimeout = 10; cmd.ExecuteNonQuery(); }
			}
			catch (SqliteException ex) { throw MapError(ex, null, null); }
		}

		object RawScalar(string sql, params object[] args)
		{
			using (var cmd = new SqliteCommand(sql, _s.Connection().Cn))
			{
				for (int i = 0; i < args.Length; i++) cmd.Parameters.Add(new SqliteParameter("@p" + i, args[i]));
				var v = cmd.ExecuteScalar();
				return v;
			}
		}

		Exception MapError(SqliteException ex, TableInfo target, string verb)
		{
			string m = ex.Message;
			int nl = m.IndexOf('\n');
			string detail = nl >= 0 ? m.Substring(nl + 1).Trim() : m;
			Match g;
			if ((g = Regex.Match(m, @"NOT NULL constraint failed: ([^.\s]+)\.(\S+)")).Success)
				return new SqlServerException(515, "Cannot insert the value NULL into column '" + g.Groups[2].Value + "', table '" + _s.Database + ".dbo." + g.Groups[1].Value + "'; column does not allow nulls. " + (verb ?? "INSERT") + " fails.");
			if ((g = Regex.Match(m, @"UNIQUE constraint failed: ([^.\s]+)\.([^,\s]+(?:, [^.\s]+\.[^,\s]+)*)")).Success || m.Contains("PRIMARY KEY must be unique"))
			{
				string table = g.Success ? g.Groups[1].Value : (target != null ? target.Name : "?");
				var cols = g.Success ? Regex.Matches(g.Value.Substring(g.Value.IndexOf(':') + 1), @"\.(\w+)").Cast<Match>().Select(x => x.Groups[1].Value).ToList() : new List<string>();
				var ti = _s.FindTable(table);
				var pk = ti != null ? ti.Columns.Where(c => c.PrimaryKey).Select(c => c.Name).ToList() : new List<string>();
				if (pk.Count > 0 && pk.Count == cols.Count && pk.All(p => cols.Contains(p, StringComparer.OrdinalIgnoreCase)))
					return new SqlServerException(2627, "Violation of PRIMARY KEY constraint 'PK_" + table + "'. Cannot insert duplicate key in object 'dbo." + table + "'.", 14);
				return new SqlServerException(2601, "Cannot insert duplicate key row in object 'dbo." + table + "' with unique index '" + UniqueIndexName(table, cols) + "'.", 14);
			}
			if ((g = Regex.Match(m, @"no such table: (?:\w+\.)?(\S+)")).Success) return new SqlServerException(208, "Invalid object name '" + g.Groups[1].Value + "'.");
			if ((g = Regex.Match(m, @"no such column: (?:\S+\.)?([^.\s]+)")).Success) return new SqlServerException(207, "Invalid column name '" + g.Groups[1].Value.Trim('"') + "'.");
			if (m.Contains("syntax error") || m.Contains("incomplete input")) return new SqlServerException(102, "Incorrect syntax (" + detail + ").");
			if (m.Contains("database is locked") || m.Contains("busy")) return new SqlServerException(1222, "Lock request time out period exceeded.");
			if (m.Contains("datatype mismatch")) return new SqlServerException(245, "Conversion failed (" + detail + ").");
			return new SqlServerException(8180, "Statement could not be prepared: " + detail);
		}

		string UniqueIndexName(string table, List<string> cols)
		{
			try
			{
				using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = @t COLLATE NOCASE", _s.Connection().Cn))
				{
					cmd.Parameters.AddWithValue("@t", table);
					var names = new List<string>();
					using (var r = cmd.ExecuteReader()) while (r.Read()) names.Add(r.GetString(0));
					foreach (var n in names)
					{
						var ic = new List<string>();
						using (var c2 = new SqliteCommand("PRAGMA index_info(" + Translator.Q(n) + ")", _s.Connection().Cn))
						using (var r = c2.ExecuteReader()) while (r.Read()) ic.Add(Convert.ToString(r["name"]));
						if (ic.Count == cols.Count && ic.All(x => cols.Contains(x, StringComparer.OrdinalIgnoreCase)))
							return n.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase) ? n.Substring(table.Length + 1) : n;
					}
				}
			}
			catch (SqliteException) { }
			return "UQ_" + table;
		}

		/// <summary>Evaluates an expression (a constant or variable directly, anything else through SQLite).</summary>
		internal object Eval(Expr e, Frame f, out SqlType type)
		{
			var lit = e as LiteralExpr;
			if (lit != null)
			{
				type = lit.Type;
				return lit.Value == null ? DBNull.Value : Types.ToClr(Types.ToStorage(lit.Value is decimal ? (object)(double)(decimal)lit.Value : lit.Value), lit.Type);
			}
			var ve = e as VarExpr;
			if (ve != null && !ve.Name.StartsWith("@@"))
			{
				var v = f.Get(ve.Name);
				type = v.Type;
				return v.Value;
			}
			var tr = NewTranslator(f);
			var c = tr.Scalar(e, out type);
			c.Sql = "SELECT +(" + c.Sql.Substring(7) + ")";
			var rows = Query(c, f);
			object raw = rows.Count > 0 ? rows[0][0] : DBNull.Value;
			return type == null ? raw : Types.ToClr(raw, type);
		}

		bool Condition(Expr e, Frame f)
		{
			var c = NewTranslator(f).Condition(e);
			var rows = Query(c, f);
			return rows.Count > 0 && Convert.ToInt64(rows[0][0]) != 0;
		}
		#endregion

		#region Statements
		public void Run(List<Stmt> stmts, Frame f)
		{
			foreach (var s in stmts)
			{
				var flow = Exec(s, f);
				if (flow == Flow.Return) return;
				if (flow == Flow.Break || flow == Flow.Continue) continue;
			}
		}

		Flow RunBlock(List<Stmt> stmts, Frame f)
		{
			foreach (var s in stmts)
			{
				var flow = Exec(s, f);
				if (flow != Flow.Next) return flow;
			}
			return Flow.Next;
		}

		void Done(long? count, Frame f)
		{
			_sink.Done(_s.NoCount ? null : count, f.InProc);
		}

		Flow Exec(Stmt s, Frame f)
		{
			try
			{
				return ExecCore(s, f);
			}
			catch (SqlServerException ex)
			{
				if (ex.LineNumber == 0) ex.LineNumber = s.Line;
				if (ex.Procedure == null && f.InProc) ex.Procedure = f.ProcName;
				throw;
			}
		}

		Flow ExecCore(Stmt s, Frame f)
		{
			if (s is SelectStatement) { ExecSelect(((SelectStatement)s).Query, f); return Flow.Next; }
			if (s is InsertStmt) { ExecInsert((InsertStmt)s, f); return Flow.Next; }
			if (s is UpdateStmt) { ExecUpdate((UpdateStmt)s, f); return Flow.Next; }
			if (s is DeleteStmt) { ExecDelete((DeleteStmt)s, f); return Flow.Next; }
			var d = s as DeclareStmt;
			if (d != null)
			{
				foreach (var v in d.Vars)
				{
					if (v.Table != null)
					{
						var tv = f.Declare(v.Name, null, null);
						string name = _s.NewTempName("__tv");
						RawExec(CreateTableSql("temp", name, v.Table));
						f.TempTables.Add(name);
						_s.Engine.SchemaChanged();
						tv.Table = _s.LoadTable(_s.Connection(), "temp", name);
						tv.Table.DisplayName = v.Name;
					}
					else
					{
						var nv = f.Declare(v.Name, v.Type, null);
						if (v.Init != null) { SqlType t; Assign(nv, Eval(v.Init, f, out t)); }
					}
				}
				return Flow.Next;
			}
			var sv = s as SetVarStmt;
			if (sv != null)
			{
				// SET here leaves the session row count unchanged, unlike SQL Server, where a
				// simple assignment sets @@ROWCOUNT to 1.
				var v = f.Get(sv.Var);
				Expr e = sv.Op == "=" ? sv.Value : new BinaryExpr { Op = sv.Op.Substring(0, 1), Left = new VarExpr { Name = sv.Var }, Right = sv.Value };
				SqlType t;
				Assign(v, Eval(e, f, out t));
				return Flow.Next;
			}
			var iff = s as IfStmt;
			if (iff != null)
			{
				if (Condition(iff.Cond, f)) return Exec(iff.Then, f);
				return iff.Else != null ? Exec(iff.Else, f) : Flow.Next;
			}
			var wh = s as WhileStmt;
			if (wh != null)
			{
				while (Condition(wh.Cond, f))
				{
					var flow = Exec(wh.Body, f);
					if (flow == Flow.Break) break;
					if (flow == Flow.Return) return flow;
				}
				return Flow.Next;
			}
			var b = s as BlockStmt;
			if (b != null) return RunBlock(b.Body, f);
			if (s is BreakStmt) return Flow.Break;
			if (s is ContinueStmt) return Flow.Continue;
			var ret = s as ReturnStmt;
			if (ret != null)
			{
				if (ret.Value != null) { SqlType t; var v = Eval(ret.Value, f, out t); f.ReturnStatus = v is DBNull ? 0 : Convert.ToInt32(v); }
				return Flow.Return;
			}
			var ex = s as ExecStmt;
			if (ex != null) { ExecExec(ex, f, _sink); return Flow.Next; }
			var pr = s as PrintStmt;
			if (pr != null) { SqlType t; var v = Eval(pr.Value, f, out t); _sink.Info(0, v is DBNull ? "" : Types.ToText(Types.ToStorage(v))); return Flow.Next; }
			var rs = s as RaiserrorStmt;
			if (rs != null) { Raise(rs, f); return Flow.Next; }
			var tr = s as TranStmt;
			if (tr != null)
			{
				switch (tr.Kind)
				{
					case "BEGIN": _s.Begin(tr.Name); break;
					case "COMMIT": _s.Commit(false); break;
					case "ROLLBACK": _s.Rollback(tr.Name); break;
					case "SAVE": _s.Save(tr.Name); break;
				}
				return Flow.Next;
			}
			var noop = s as NoopStmt;
			if (noop != null)
			{
				if (noop.What == "SET NOCOUNT ON") _s.NoCount = true;
				else if (noop.What == "SET NOCOUNT OFF") _s.NoCount = false;
				return Flow.Next;
			}
			var use = s as UseStmt;
			if (use != null) { _s.UseDatabase(use.Database); return Flow.Next; }
			ExecDdl(s, f);
			return Flow.Next;
		}

		void Raise(RaiserrorStmt rs, Frame f)
		{
			// A bare THROW always raises error 50000 with the text THROW here; SQL Server instead
			// rethrows the error caught by the enclosing CATCH block.
			if (rs.Args.Count == 0) throw new SqlServerException(50000, "THROW");
			var vals = rs.Args.Select(a => { SqlType t; return Eval(a, f, out t); }).ToList();
			if (rs.Throw)
				throw new SqlServerException(Convert.ToInt32(vals[0]), Convert.ToString(vals[1]), 16, Convert.ToByte(vals[2]));
			// A numeric first argument becomes the message text and is raised as error 50000,
			// whereas SQL Server RAISERROR with a message id looks the text up in sys.messages and
			// raises that number.
			string msg = Convert.ToString(vals[0], CultureInfo.InvariantCulture);
			int severity = vals.Count > 1 ? Convert.ToInt32(vals[1]) : 16, state = vals.Count > 2 ? Convert.ToInt32(vals[2]) : 1;
			int k = 3;
			msg = Regex.Replace(msg, @"%[-+ #0]*(\d+|\*)?(\.\d+)?(I64|l|h)?([sdiuoxX%])", m =>
			{
				if (m.Groups[4].Value == "%") return "%";
				object v = k < vals.Count ? vals[k++] : null;
				if (v == null || v is DBNull) return "(null)";
				if (m.Groups[4].Value == "x") return Convert.ToInt64(v).ToString("x");
				if (m.Groups[4].Value == "X") return Convert.ToInt64(v).ToString("X");
				return Convert.ToString(v, CultureInfo.InvariantCulture);
			});
			if (severity <= 10) { _sink.Info(50000, msg); return; }
			throw new SqlServerException(50000, msg, (byte)Math.Min(severity, 25), (byte)state);
		}
		#endregion

		#region SELECT and DML
		void SendResult(List<ResultColumn> cols, List<object[]> rows, Frame f)
		{
			// columns whose type could not be inferred take it from the values
			for (int i = 0; i < cols.Count; i++)
				if (cols[i].Type == null)
				{
					object v = rows.Select(r => r[i]).FirstOrDefault(x => !(x is DBNull));
					SqlType t = v is long ? (rows.All(r => r[i] is DBNull || (long)r[i] <= int.MaxValue && (long)r[i] >= int.MinValue) ? Types.Int : Types.BigInt)
						: v is double ? Types.Float : v is byte[] ? Types.VarBinaryMax : v == null ? Types.Int : new SqlType(SqlDbType.VarChar, 8000);
					cols[i] = new ResultColumn { Name = cols[i].Name, Type = t };
				}
			_sink.Columns(cols);
			foreach (var r in rows)
			{
				var vals = new object[cols.Count];
				for (int i = 0; i < vals.Length; i++) vals[i] = Types.ToClr(r[i], cols[i].Type);
				_sink.Row(vals);
			}
			Done(rows.Count, f);
		}

		void ExecSelect(SelectStmt q, Frame f)
		{
			var core = q.Body as SelectCore;
			bool assign = core != null && core.Items.Any(i => i.AssignVar != null);
			if (core != null && core.Into != null) { SelectInto(q, core, f); return; }
			var c = NewTranslator(f).Select(q, true);
			var rows = Query(c, f);
			_s.RowCount = rows.Count;
			if (assign)
			{
				if (core.Items.Any(i => i.AssignVar == null))
					throw new SqlServerException(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
				foreach (var row in rows)
					for (int i = 0; i < core.Items.Count; i++)
					{
						var it = core.Items[i];
						var v = f.Get(it.AssignVar);
						object val = Types.ToClr(row[i], c.Columns[i].Type);
						if (it.AssignOp != "=" && !(v.Value is DBNull) && !(val is DBNull))
						{
							if (Types.IsString(v.Type)) val = Convert.ToString(v.Value) + Convert.ToString(val);
							else if (it.AssignOp == "+=") val = Convert.ToDecimal(v.Value) + Convert.ToDecimal(val);
							else val = Convert.ToDecimal(v.Value) - Convert.ToDecimal(val);
						}
						Assign(v, val);
					}
				return;
			}
			if (c.ForXmlTop)
			{
				if (rows.Count == 1 && rows[0][0] is DBNull) rows.Clear();
				SendResult(c.Columns, rows, f);
				return;
			}
			SendResult(c.Columns, rows, f);
		}

		void SelectInto(SelectStmt q, SelectCore core, Frame f)
		{
			var into = core.Into;
			core.Into = null;
			try
			{
				var c = NewTranslator(f).Select(q, false);
				var def = new TableDef();
				foreach (var col in c.Columns) def.Columns.Add(new ColumnDef { Name = col.Name, Type = col.Type ?? Types.NVarCharMax, Nullable = true });
				if (_s.FindTable(into.Name) != null) throw new SqlServerException(2714, "There is already an object named '" + into.Name + "' in the database.");
				bool temp = into.Name.StartsWith("#");
				RawExec(CreateTableSql(temp ? "temp" : "main", into.Name, def));
				_s.Engine.SchemaChanged();
				var ti = _s.FindTable(into.Name);
				c.Sql = "INSERT INTO " + ti.Qualified + " SELECT * FROM (" + c.Sql + ") WHERE 1";
				int n = NonQuery(c, f, ti, "INSERT");
				_s.RowCount = n;
				Done(n, f);
			}
			finally { core.Into = into; }
		}

		void ExecInsert(InsertStmt s, Frame f)
		{
			var tr = NewTranslator(f);
			var ti = tr.ResolveTarget(s.Target);
			if (s.Exec != null)
			{
				var cap = new CaptureSink();
				ExecExec(s.Exec, f, cap);
				var cols = s.Columns != null ? s.Columns.Select(x => ti.Find(x)).ToList() : ti.Columns.Where(x => !x.Identity).ToList();
				int n = 0;
				Fire(ti, "INSERT", () =>
				{
					foreach (var row in cap.Rows)
					{
						var sql = "INSERT INTO " + ti.Qualified + " (" + string.Join(", ", cols.Select(x => Translator.Q(x.Name))) + ") VALUES (" + string.Join(", ", cols.Select((x, i) => "@p" + i)) + ")";
						using (var cmd = new SqliteCommand(sql, _s.Connection().Cn))
						{
							for (int i = 0; i < cols.Count; i++) cmd.Parameters.Add(new SqliteParameter("@p" + i, Types.ToStorage(i < row.Length ? row[i] : null)));
							try { n += cmd.ExecuteNonQuery(); } catch (SqliteException ex) { throw MapError(ex, ti, "INSERT"); }
						}
					}
					_s.RowCount = n;
					TrackIdentity(ti);
				});
				Done(n, f);
				return;
			}
			var outCols = new List<ResultColumn>();
			var c = tr.Insert(s, ti, outCols);
			Fire(ti, "INSERT", () => { RunDml(c, s.Output, outCols, ti, f, "INSERT"); TrackIdentity(ti); });
		}

		void TrackIdentity(TableInfo ti)
		{
			if (ti.Identity == null) return;
			var v = RawScalar("SELECT last_insert_rowid()");
			if (v != null && !(v is DBNull) && Convert.ToInt64(v) != 0) _s.ScopeIdentity = Convert.ToInt64(v);
		}

		void RunDml(Compiled c, OutputClause output, List<ResultColumn> outCols, TableInfo ti, Frame f, string verb)
		{
			int n;
			if (output == null) n = NonQuery(c, f, ti, verb);
			else
			{
				Dictionary<long, object[]> old = null;
				if (c.SnapshotSql != null)
				{
					var snap = new Compiled { Sql = c.SnapshotSql, Vars = c.Vars };
					old = Query(snap, f).ToDictionary(r => Convert.ToInt64(r[0]), r => r);
				}
				var rows = Query(c, f);
				if (c.DeletedMap != null)
					for (int k = 0; k < rows.Count; k++)
					{
						var r = rows[k];
						object[] o;
						old.TryGetValue(Convert.ToInt64(r[r.Length - 1]), out o);
						foreach (var m in c.DeletedMap) r[m.Key] = o != null ? o[m.Value + 1] : DBNull.Value;
						Array.Resize(ref r, r.Length - 1);
						rows[k] = r;
					}
				n = rows.Count;
				if (output.Into == null) SendResult(outCols, rows, f);
				else
				{
					var into = NewTranslator(f).ResolveTarget(output.Into);
					var cols = output.IntoColumns != null ? output.IntoColumns.Select(x => into.Find(x)).ToList() : into.Columns.Where(x => !x.Identity).ToList();
					foreach (var row in rows)
					{
						var sql = "INSERT INTO " + into.Qualified + " (" + string.Join(", ", cols.Select(x => Translator.Q(x.Name))) + ") VALUES (" + string.Join(", ", cols.Select((x, i) => "@p" + i)) + ")";
						using (var cmd = new SqliteCommand(sql, _s.Connection().Cn))
						{
							for (int i = 0; i < cols.Count; i++) cmd.Parameters.Add(new SqliteParameter("@p" + i, Types.ToStorage(Types.ToClr(row[i], outCols[i].Type))));
							try { cmd.ExecuteNonQuery(); } catch (SqliteException ex) { throw MapError(ex, into, "INSERT"); }
						}
					}
				}
			}
			_s.RowCount = n;
			if (output == null || output.Into != null) Done(n, f);
		}

		void ExecUpdate(UpdateStmt s, Frame f)
		{
			var outCols = new List<ResultColumn>();
			TableInfo ti;
			var c = NewTranslator(f).Update(s, outCols, out ti);
			Fire(ti, "UPDATE", () => RunDml(c, s.Output, outCols, ti, f, "UPDATE"));
		}

		void ExecDelete(DeleteStmt s, Frame f)
		{
			var outCols = new List<ResultColumn>();
			TableInfo ti;
			var c = NewTranslator(f).Delete(s, outCols, out ti);
			Fire(ti, "DELETE", () => RunDml(c, s.Output, outCols, ti, f, "DELETE"));
		}

		string Materialize(Frame f, List<string> fragments)
		{
			string name = _s.NewTempName("__nodes");
			RawExec("CREATE TEMP TABLE " + Translator.Q(name) + " (x TEXT)");
			f.TempTables.Add(name);
			foreach (var x in fragments)
				using (var cmd = new SqliteCommand("INSERT INTO temp." + Translator.Q(name) + " (x) VALUES (@x)", _s.Connection().Cn))
				{
					cmd.Parameters.AddWithValue("@x", x);
					cmd.ExecuteNonQuery();
				}
			return name;
		}

		public void DropTableVars(Frame f)
		{
			foreach (var t in f.TempTables)
			{
				try { RawExec("DROP TABLE IF EXISTS temp." + Translator.Q(t)); } catch (SqlServerException) { }
			}
			if (f.TempTables.Count > 0) _s.Engine.SchemaChanged();
			f.TempTables.Clear();
		}
		#endregion
	}
}
