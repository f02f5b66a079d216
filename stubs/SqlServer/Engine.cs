// Stand-in for SQL Server (not the real product): the T-SQL engine over SQLite (databases, sessions, transactions).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>The databases of one server: one SQLite file per catalog in the data folder.</summary>
	public sealed class Engine : IDisposable
	{
		static int _registered;
		internal int SchemaVersion;
		long _descriptors;

		public Engine(string dataFolder)
		{
			DataFolder = Path.GetFullPath(dataFolder);
			Directory.CreateDirectory(DataFolder);
			if (Interlocked.Exchange(ref _registered, 1) == 0)
			{
				SqliteFunction.RegisterFunction(typeof(NxCollation));
				SqliteFunction.RegisterFunction(typeof(NxFunction));
				SqliteFunction.RegisterFunction(typeof(NxXmlAggregate));
			}
		}

		public string DataFolder { get; private set; }

		internal string FileOf(string database)
		{
			var name = new string(database.ToLowerInvariant().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
			return Path.Combine(DataFolder, name + ".db");
		}
		internal bool Exists(string database) { return File.Exists(FileOf(database)); }
		internal void SchemaChanged() { Interlocked.Increment(ref SchemaVersion); }
		internal long NewDescriptor() { return Interlocked.Increment(ref _descriptors); }

		/// <summary>A session for one client connection; database null or empty means "master".</summary>
		public Session OpenSession(string database) { return new Session(this, string.IsNullOrEmpty(database) ? "master" : database); }

		public void Dispose() { }
	}

	/// <summary>
	/// One client connection's state: current database, open transaction, table variables. All SMP
	/// streams of a MARS connection share one session; the TDS side calls it one request at a time.
	/// Errors are thrown as SqlServerException (what was sent to the sink before stays sent).
	/// </summary>
	public sealed partial class Session : IDisposable
	{
		readonly Engine _engine;
		readonly Dictionary<string, Conn> _conns = new Dictionary<string, Conn>(StringComparer.OrdinalIgnoreCase);
		int _tranCount;
		Conn _tranConn;
		internal object ScopeIdentity = DBNull.Value;
		internal int RowCount;
		internal bool NoCount;
		int _temp;

		internal sealed class Conn
		{
			public SqliteConnection Cn;
			public string Database;
			public int Version = -1;
			public Dictionary<string, TableInfo> Tables = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
			public ILookup<string, CreateProcStmt> Triggers;
			public int TriggerVersion = -1;
		}

		internal Session(Engine engine, string database)
		{
			_engine = engine;
			Database = database;
			Connection();
		}

		/// <summary>The current catalog (changed by USE; the TDS side reports a change with ENVCHANGE).</summary>
		public string Database { get; private set; }

		/// <summary>The open transaction's descriptor, 0 when none (the TDS side sends ENVCHANGE when it changes).</summary>
		public long TransactionDescriptor { get; private set; }

		internal Engine Engine { get { return _engine; } }
		internal int TranCount { get { return _tranCount; } }

		#region Connections and catalog
		/// <summary>
		/// The current database is opened with create true, so a session opened on a catalog that
		/// has no file gets a new empty one, where SQL Server rejects such a login with error 4060.
		/// </summary>
		internal Conn Connection() { return Connection(Database, true); }

		internal Conn Connection(string database, bool create)
		{
			Conn c;
			if (_conns.TryGetValue(database, out c)) return c;
			if (!create && !_engine.Exists(database) && !database.Equals("master", StringComparison.OrdinalIgnoreCase))
				throw new SqlServerException(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
			var cn = new SqliteConnection("Data Source=" + _engine.FileOf(database) + ";Version=3;Pooling=False;Journal Mode=WAL;Synchronous=Normal;Default Timeout=10");
			cn.Open();
			foreach (var p in new[] { "PRAGMA journal_mode=WAL", "PRAGMA busy_timeout=10000", "PRAGMA synchronous=NORMAL",
				"CREATE TABLE IF NOT EXISTS __nx_procs(name TEXT PRIMARY KEY COLLATE NOCASE, text TEXT)" })
			{
				for (int attempt = 0; ; attempt++)
				{
					try { using (var cmd = new SqliteCommand(p, cn)) cmd.ExecuteNonQuery(); break; }
					catch (SqliteException) { if (attempt > 50) throw; Thread.Sleep(100); }
				}
			}
			c = new Conn { Cn = cn, Database = database };
			_conns[database] = c;
			return c;
		}

		/// <summary>In a trigger's body: the temp tables standing for inserted and deleted.</summary>
		internal Dictionary<string, string> TriggerTables;

		internal TableInfo FindTable(string name)
		{
			var c = Connection();
			string pseudo;
			if (TriggerTables != null && TriggerTables.TryGetValue(name, out pseudo))
			{
				var pt = LoadTable(c, "temp", pseudo);
				pt.DisplayName = name;
				return pt;
			}
			if (c.Version != _engine.SchemaVersion) { c.Tables.Clear(); c.Version = _engine.SchemaVersion; }
			TableInfo ti;
			if (c.Tables.TryGetValue(name, out ti)) return ti;
			ti = LoadTable(c, name.StartsWith("#") ? "temp" : "main", name);
			if (ti != null) c.Tables[name] = ti;
			return ti;
		}

		internal TableInfo LoadTable(Conn c, string schema, string name)
		{
			string real = null, sql = null;
			using (var cmd = new SqliteCommand("SELECT name, sql FROM " + schema + ".sqlite_master WHERE type = 'table' AND name = @n COLLATE NOCASE", c.Cn))
			{
				cmd.Parameters.AddWithValue("@n", name);
				using (var r = cmd.ExecuteReader())
					if (r.Read()) { real = r.GetString(0); sql = r.GetString(1); }
			}
			if (real == null) return null;
			var ti = new TableInfo { Name = real, Schema = schema, DisplayName = name };
			using (var cmd = new SqliteCommand("PRAGMA " + schema + ".table_info(" + Translator.Q(real) + ")", c.Cn))
			using (var r = cmd.ExecuteReader())
			{
				while (r.Read())
				{
					string col = Convert.ToString(r["name"]), decl = Convert.ToString(r["type"]);
					var ci = new ColInfo { Name = col, NotNull = Convert.ToInt64(r["notnull"]) != 0, PrimaryKey = Convert.ToInt64(r["pk"]) != 0, HasDefault = !(r["dflt_value"] is DBNull) };
					if (decl.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
					{
						var m = Regex.Match(sql, Regex.Escape(Translator.Q(col)) + @" INTEGER /\*(\w+)\*/", RegexOptions.IgnoreCase);
						ci.Type = Types.FromName(m.Success ? m.Groups[1].Value : "int", null);
						ci.Identity = ci.PrimaryKey && sql.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0;
						ci.NotNull = ci.NotNull || ci.PrimaryKey;
					}
					else ci.Type = Types.FromDecl(decl) ?? Types.NVarCharMax;
					ti.Columns.Add(ci);
				}
			}
			return ti;
		}

		internal string NewTempName(string prefix) { return prefix + (++_temp) + "_" + GetHashCode().ToString("x"); }
		#endregion

		#region Transactions
		/// <summary>Transaction-manager requests.</summary>
		public void BeginTransaction() { Begin(null); }
		public void CommitTransaction() { if (_tranCount > 0) Commit(true); }
		public void RollbackTransaction() { if (_tranCount > 0) Rollback(null); }

		internal void Begin(string name)
		{
			if (_tranCount == 0)
			{
				var c = Connection();
				Exec(c, "BEGIN");
				_tranConn = c;
				TransactionDescriptor = _engine.NewDescriptor();
			}
			_tranCount++;
		}

		internal void Commit(bool all)
		{
			if (_tranCount == 0)
				throw new SqlServerException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			_tranCount = all ? 0 : _tranCount - 1;
			if (_tranCount == 0)
			{
				var c = _tranConn; _tranConn = null; TransactionDescriptor = 0;
				Exec(c, "COMMIT");
			}
		}

		internal void Rollback(string savepoint)
		{
			if (_tranCount == 0)
				throw new SqlServerException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			// A name that is not a recorded savepoint rolls back the whole transaction here, and
			// names passed to Begin are not kept; SQL Server accepts only a savepoint or the
			// outermost transaction's name and raises an error for any other name.
			if (savepoint != null && _savepoints.Contains(savepoint))
			{
				Exec(_tranConn, "ROLLBACK TO " + Translator.Q(savepoint));
				_engine.SchemaChanged();
				return;
			}
			_tranCount = 0;
			_savepoints.Clear();
			var c = _tranConn; _tranConn = null; TransactionDescriptor = 0;
			try { Exec(c, "ROLLBACK"); } catch (SqliteException) { }
			_engine.SchemaChanged();
		}

		readonly HashSet<string> _savepoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		internal void Save(string name)
		{
			if (_tranCount == 0)
				throw new SqlServerException(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
			Exec(_tranConn, "SAVEPOINT " + Translator.Q(name));
			_savepoints.Add(name);
		}

		static void Exec(Conn c, string sql)
		{
			using (var cmd = new SqliteCommand(sql, c.Cn)) { cmd.CommandTimeout = 10; cmd.ExecuteNonQuery(); }
		}
		#endregion

		/// <summary>A SQL batch, or sp_executesql's statement with its typed parameters.</summary>
		public void ExecuteBatch(string sql, IList<Parameter> parameters, IResultSink sink)
		{
			Log(sql, parameters, sink, k => RunWithParameters(sql, parameters, k));
			SendOutputs(parameters, sink);
		}

		// STANDIN_SQL_LOG=<file>: every batch and procedure call with its parameters, first rows and error, for debugging.
		static readonly string LogFile = Environment.GetEnvironmentVariable("STANDIN_SQL_LOG");

		void Log(string sql, IList<Parameter> parameters, IResultSink sink, Action<IResultSink> run)
		{
			if (LogFile == null) { run(sink); return; }
			var log = new LogSink { Inner = sink, Text = new System.Text.StringBuilder("[" + Database + "] " + sql) };
			if (parameters != null)
				foreach (var p in parameters) log.Text.Append("\n    " + p.Name + " = " + LogSink.Show(p.Value));
			try { run(log); }
			catch (Exception e) { log.Text.Append("\n  ERROR " + e.Message); throw; }
			finally { lock (LogFile) File.AppendAllText(LogFile, log.Text + "\n"); }
		}

		sealed class LogSink : IResultSink
		{
			public IResultSink Inner; public System.Text.StringBuilder Text; int rows;
			public static string Show(object v) { return v is DBNull || v == null ? "NULL" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }
			public void Columns(IList<ResultColumn> c) { rows = 0; Text.Append("\n  -> " + string.Join(", ", c.Select(x => x.Name))); Inner.Columns(c); }
			public void Row(object[] v) { if (++rows <= 5) Text.Append("\n  ROW " + string.Join(" | ", v.Select(Show))); Inner.Row(v); }
			public void Done(long? n, bool p) { if (n != null) Text.Append(" (" + n + ")"); Inner.Done(n, p); }
			public void Info(int n, string m) { Text.Append("\n  INFO " + m); Inner.Info(n, m); }
			public void ReturnStatus(int v) { Inner.ReturnStatus(v); }
			public void ReturnValue(Parameter p) { Inner.ReturnValue(p); }
		}

		void RunWithParameters(string sql, IList<Parameter> parameters, IResultSink sink)
		{
			var frame = new Frame();
			if (parameters != null)
				foreach (var p in parameters)
					if (p.Name != null) frame.Declare(p.Name, ParamType(p), p.Value);
			RunBatch(sql, frame, sink);
			if (parameters != null)
				foreach (var p in parameters)
					if (p.IsOutput && p.Name != null) p.Value = frame.Get(p.Name).Value;
		}

		static void SendOutputs(IList<Parameter> parameters, IResultSink sink)
		{
			if (parameters != null)
				foreach (var p in parameters)
					if (p.IsOutput && p.Name != null) sink.ReturnValue(p);
		}

		internal static SqlType ParamType(Parameter p)
		{
			if (p.Type == null || p.Type.DbType == SqlDbType.Variant || (p.Type.DbType == SqlDbType.Decimal && p.Type.Precision == 0))
				return Types.OfValue(p.Value) ?? Types.NVarCharMax;
			return p.Type;
		}

		/// <summary>A stored procedure called by RPC; return status and OUTPUT values go to the sink.</summary>
		public void ExecuteProcedure(string name, IList<Parameter> parameters, IResultSink sink)
		{
			parameters = parameters ?? new List<Parameter>();
			if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				var rest = new List<Parameter>();
				// The statement is parameter 0 and the definition string at index 1 is skipped, so
				// each parameter's type comes from ParamType on its RPC type or value; SQL Server
				// types and checks the parameters by that definition list.
				string stmt = parameters.Count > 0 ? Convert.ToString(parameters[0].Value) : "";
				for (int i = 2; i < parameters.Count; i++) rest.Add(parameters[i]);
				Log(stmt, rest, sink, k => RunWithParameters(stmt, rest, k));
				sink.ReturnStatus(0);
				SendOutputs(rest, sink);
				return;
			}
			var args = new List<Interpreter.Arg>();
			foreach (var p in parameters)
				args.Add(new Interpreter.Arg { Name = p.Name, Value = p.Value, Type = ParamType(p), Output = p.IsOutput });
			int status = 0;
			try { Log("EXEC " + name, parameters, sink, k => status = new Interpreter(this, k).CallProcedure(StripSchema(name), args, 0)); }
			finally { Functions.PendingError = null; }
			sink.ReturnStatus(status);
			for (int i = 0; i < parameters.Count; i++)
				if (parameters[i].IsOutput)
				{
					parameters[i].Value = args[i].Value ?? DBNull.Value;
					sink.ReturnValue(parameters[i]);
				}
		}

		static string StripSchema(string name)
		{
			// Only the part after the last dot is kept, so a schema or database prefix never
			// selects another procedure; SQL Server resolves the name in the database and schema
			// it gives.
			int i = name.LastIndexOf('.');
			name = i >= 0 ? name.Substring(i + 1) : name;
			return name.Trim('[', ']');
		}

		internal void RunBatch(string sql, Frame frame, IResultSink sink)
		{
			var interp = new Interpreter(this, sink);
			try
			{
				var stmts = Parser.ParseBatch(sql);
				interp.Run(stmts, frame);
			}
			finally
			{
				interp.DropTableVars(frame);
				Functions.PendingError = null;
			}
		}

		internal void UseDatabase(string db)
		{
			if (!_engine.Exists(db) && !db.Equals("master", StringComparison.OrdinalIgnoreCase))
				throw new SqlServerException(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly.");
			Connection(db, true);
			Database = db;
		}

		public void Dispose()
		{
			if (_tranCount > 0) { try { Rollback(null); } catch (Exception) { } }
			foreach (var c in _conns.Values) { try { c.Cn.Close(); c.Cn.Dispose(); } catch (Exception) { } }
			_conns.Clear();
		}
	}
}
