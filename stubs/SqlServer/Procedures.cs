// Stand-in for SQL Server (not the real product): DDL, stored procedures, EXEC and dynamic SQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	sealed partial class Interpreter
	{
		/// <summary>
		/// Emulates SQL Server DDL, EXEC, dynamic SQL, stored procedures and AFTER triggers on
		/// SQLite. Procedure and trigger text lives in the __nx_procs table and is parsed once per
		/// distinct text. Each schema change calls SchemaChanged. Fire rebuilds its trigger lookup
		/// when the schema version moves on.
		/// </summary>
		static readonly Dictionary<string, CreateProcStmt> ProcCache = new Dictionary<string, CreateProcStmt>();
		/// <summary>
		/// These system procedures are accepted and do nothing, giving return status 0 in this
		/// stub. SQL Server carries out their security or configuration change.
		/// </summary>
		static readonly HashSet<string> IgnoredSystemProcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"sp_addrolemember", "sp_droprolemember", "sp_adduser", "sp_dropuser", "sp_addlogin", "sp_droplogin", "sp_grantdbaccess",
			"sp_revokedbaccess", "sp_grantlogin", "sp_defaultdb", "sp_changedbowner", "sp_configure", "sp_dboption", "sp_addsrvrolemember",
			"sp_password", "sp_updatestats", "sp_recompile", "sp_refreshview", "sp_setapprole" };

		#region DDL
		internal string CreateTableSql(string schema, string name, TableDef def)
		{
			var tr = NewTranslator(new Frame());
			var pk = def.Constraints.FirstOrDefault(c => c.Kind == "PRIMARY KEY");
			var identity = def.Columns.FirstOrDefault(c => c.Identity);
			var parts = new List<string>();
			foreach (var c in def.Columns)
			{
				var sb = new StringBuilder(Translator.Q(c.Name));
				if (c.Identity)
				{
					// An identity column always becomes INTEGER PRIMARY KEY AUTOINCREMENT here,
					// whatever its declared type, so it is the table's key. In SQL Server an
					// IDENTITY column is a key only when declared as one.
					sb.Append(" INTEGER /*").Append(Types.ToDecl(c.Type).Replace("(", "").Replace(")", "")).Append("*/ PRIMARY KEY AUTOINCREMENT");
					parts.Add(sb.ToString());
					continue;
				}
				sb.Append(' ').Append(Types.ToDecl(c.Type));
				bool isPk = c.PrimaryKey || (pk != null && pk.Columns.Contains(c.Name, StringComparer.OrdinalIgnoreCase));
				if (c.Nullable == false || isPk) sb.Append(" NOT NULL");
				if (c.Default != null) sb.Append(" DEFAULT (").Append(tr.DefaultExpr(c.Default)).Append(')');
				if (Types.IsString(c.Type) || c.Type.DbType == SqlDbType.UniqueIdentifier) sb.Append(" COLLATE ").Append(Translator.Collation);
				if (c.PrimaryKey && identity == null) sb.Append(" PRIMARY KEY");
				else if (c.PrimaryKey || c.Unique) sb.Append(" UNIQUE");
				parts.Add(sb.ToString());
			}
			foreach (var k in def.Constraints)
			{
				if (k.Kind == "PRIMARY KEY")
				{
					if (identity != null && k.Columns.Count == 1 && k.Columns[0].Equals(identity.Name, StringComparison.OrdinalIgnoreCase)) continue;
					// When the table has an identity column, a declared PRIMARY KEY on other
					// columns becomes only a UNIQUE constraint here. SQL Server keeps it as the
					// primary key.
					parts.Add((identity != null ? "UNIQUE (" : "PRIMARY KEY (") + string.Join(", ", k.Columns.Select(Translator.Q)) + ")");
				}
				else if (k.Kind == "UNIQUE")
					parts.Add("UNIQUE (" + string.Join(", ", k.Columns.Select(Translator.Q)) + ")");
			}
			return "CREATE " + (schema == "temp" ? "TEMP " : "") + "TABLE " + Translator.Q(name) + " (" + string.Join(", ", parts) + ")";
		}

		internal object ObjectId(string name, string type)
		{
			if (name == null) return null;
			var parts = name.Split('.');
			string n = parts[parts.Length - 1].Trim('[', ']');
			if (n.StartsWith("#") || (parts.Length > 1 && parts[0].Equals("tempdb", StringComparison.OrdinalIgnoreCase)))
			{
				var v = RawScalar("SELECT rowid FROM temp.sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", n);
				return v == null || v is DBNull ? null : (object)(Convert.ToInt64(v) + 1000000);
			}
			type = (type ?? "").Trim().ToUpperInvariant();
			if (type == "" || type == "U" || type == "V")
			{
				var v = RawScalar("SELECT rowid FROM sqlite_master WHERE type IN ('table','view') AND name = @p0 COLLATE NOCASE", n);
				if (v != null && !(v is DBNull)) return Convert.ToInt64(v);
			}
			if (type == "" || type == "P" || type == "TR")
			{
				var v = RawScalar("SELECT rowid FROM __nx_procs WHERE name = @p0", n);
				if (v != null && !(v is DBNull)) return Convert.ToInt64(v) + 2000000;
			}
			if (type == "" || type == "PK" || type == "UQ" || type == "IX")
			{
				var v = RawScalar("SELECT rowid FROM sqlite_master WHERE type = 'index' AND (name = @p0 COLLATE NOCASE OR name LIKE @p1)", n, "%." + n);
				if (v != null && !(v is DBNull)) return Convert.ToInt64(v) + 3000000;
			}
			return null;
		}

		internal object IdentCurrent(string table)
		{
			var ti = _s.FindTable(table);
			if (ti == null || ti.Identity == null) return null;
			var v = RawScalar("SELECT seq FROM " + ti.Schema + ".sqlite_sequence WHERE name = @p0", ti.Name);
			// For a seed of 100 and no rows, this stub gives 99, because CREATE TABLE stores seed
			// minus one. SQL Server's IDENT_CURRENT gives the seed, 100.
			return v == null || v is DBNull ? (object)1L : v;
		}

		bool ProcExists(string name) { return RawScalar("SELECT 1 FROM __nx_procs WHERE name = @p0", name) != null; }

		void ExecDdl(Stmt s, Frame f)
		{
			var ct = s as CreateTableStmt;
			if (ct != null)
			{
				string name = ct.Table.Name;
				bool temp = name.StartsWith("#");
				if (_s.FindTable(name) != null || (!temp && ProcExists(name)))
					throw new SqlServerException(2714, "There is already an object named '" + name + "' in the database.");
				if (ct.Def.Columns.Count(c => c.Identity) > 1)
					throw new SqlServerException(2744, "Multiple identity columns specified for table '" + name + "'. Only one identity column per table is allowed.");
				RawExec(CreateTableSql(temp ? "temp" : "main", name, ct.Def));
				var id = ct.Def.Columns.FirstOrDefault(c => c.Identity);
				if (id != null && id.Seed != 1)
					RawExec("INSERT INTO " + (temp ? "temp" : "main") + ".sqlite_sequence (name, seq) VALUES (" + Translator.Lit(name) + ", " + (id.Seed - 1) + ")");
				_s.Engine.SchemaChanged();
				return;
			}
			var ci = s as CreateIndexStmt;
			if (ci != null)
			{
				var ti = NewTranslator(f).ResolveTable(ci.Table);
				string iname = ti.Name + "." + ci.Name;
				if (RawScalar("SELECT 1 FROM " + ti.Schema + ".sqlite_master WHERE type = 'index' AND name = @p0 COLLATE NOCASE", iname) != null)
					throw new SqlServerException(1913, "The operation failed because an index or statistics with name '" + ci.Name + "' already exists on table '" + ti.Name + "'.");
				foreach (var o in ci.Columns)
					if (ti.Find(((ColumnExpr)o.Expr).Name) == null) throw new SqlServerException(1911, "Column name '" + ((ColumnExpr)o.Expr).Name + "' does not exist in the target table or view.");
				try
				{
					RawExec("CREATE " + (ci.Unique ? "UNIQUE " : "") + "INDEX " + ti.Schema + "." + Translator.Q(iname) + " ON " + Translator.Q(ti.Name) + " (" +
						string.Join(", ", ci.Columns.Select(o => Translator.Q(((ColumnExpr)o.Expr).Name) + (o.Desc ? " DESC" : ""))) + ")");
				}
				catch (SqlServerException ex) when (ex.Number == 2601)
				{
					throw new SqlServerException(1505, "The CREATE UNIQUE INDEX statement terminated because a duplicate key was found for the object name 'dbo." + ti.Name + "' and the index name '" + ci.Name + "'.");
				}
				_s.Engine.SchemaChanged();
				return;
			}
			var at = s as AlterTableStmt;
			if (at != null) { AlterTable(at, f); return; }
			var dr = s as DropStmt;
			if (dr != null) { Drop(dr, f); return; }
			var tt = s as TruncateStmt;
			if (tt != null)
			{
				var ti = NewTranslator(f).ResolveTable(tt.Table);
				RawExec("DELETE FROM " + ti.Qualified);
				// Removing the sequence row restarts numbering at 1 even when the column's seed is
				// not 1. SQL Server's TRUNCATE TABLE resets the identity to its seed.
				if (ti.Identity != null) RawExec("DELETE FROM " + ti.Schema + ".sqlite_sequence WHERE name = " + Translator.Lit(ti.Name));
				return;
			}
			var cp = s as CreateProcStmt;
			if (cp != null)
			{
				bool exists = ProcExists(cp.Name);
				if (!cp.Alter && exists) throw new SqlServerException(2714, "There is already an object named '" + cp.Name + "' in the database.");
				if (cp.Alter && !exists) throw new SqlServerException(208, "Invalid object name '" + cp.Name + "'.");
				if (cp.TriggerTable != null && _s.FindTable(cp.TriggerTable) == null) throw new SqlServerException(8197, "The object '" + cp.TriggerTable + "' does not exist or is invalid for this operation.");
				using (var cmd = new SqliteCommand("INSERT OR REPLACE INTO __nx_procs (name, text) VALUES (@n, @t)", _s.Connection().Cn))
				{
					cmd.Parameters.AddWithValue("@n", cp.Name);
					cmd.Parameters.AddWithValue("@t", cp.Text);
					cmd.ExecuteNonQuery();
				}
				if (cp.TriggerTable != null) _s.Engine.SchemaChanged();
				return;
			}
			var cd = s as CreateDatabaseStmt;
			if (cd != null)
			{
				if (_s.Engine.Exists(cd.Name) || cd.Name.Equals("master", StringComparison.OrdinalIgnoreCase))
					throw new SqlServerException(1801, "Database '" + cd.Name + "' already exists. Choose a different database name.");
				_s.Connection(cd.Name, true);
				return;
			}
			throw new SqlServerException(102, "Incorrect syntax near '" + s.GetType().Name + "'.");
		}

		void AlterTable(AlterTableStmt at, Frame f)
		{
			var tr = NewTranslator(f);
			var ti = tr.ResolveTable(at.Table);
			foreach (var c in at.Add)
			{
				if (ti.Find(c.Name) != null)
					throw new SqlServerException(2705, "Column names in each table must be unique. Column name '" + c.Name + "' in table '" + ti.Name + "' is specified more than once.");
				if (c.Identity || c.PrimaryKey || c.Unique) { RebuildWith(ti, c, null); continue; }
				var sb = new StringBuilder("ALTER TABLE " + ti.Qualified + " ADD COLUMN " + Translator.Q(c.Name) + " " + Types.ToDecl(c.Type));
				string def = c.Default != null ? tr.DefaultExpr(c.Default) : null;
				if (c.Nullable == false)
				{
					sb.Append(" NOT NULL");
					// SQLite needs a default for a NOT NULL column added to a table
					if (def == null) def = Types.IsString(c.Type) ? "''" : Types.IsDate(c.Type) ? "'1900-01-01 00:00:00.000'" : "0";
				}
				if (def != null) sb.Append(" DEFAULT (").Append(def).Append(')');
				if (Types.IsString(c.Type) || c.Type.DbType == SqlDbType.UniqueIdentifier) sb.Append(" COLLATE ").Append(Translator.Collation);
				try { RawExec(sb.ToString()); }
				catch (SqlServerException ex) when (ex.Message.Contains("non-constant default")) { RebuildWith(ti, c, null); }
				_s.Engine.SchemaChanged();
				ti = _s.FindTable(ti.Name);
			}
			foreach (var d in at.DropColumns)
			{
				if (ti.Find(d) == null) throw new SqlServerException(4924, "ALTER TABLE DROP COLUMN failed because column '" + d + "' does not exist in table '" + ti.Name + "'.");
				// This stub silently drops every index on the column. SQL Server refuses to drop a
				// column while an index depends on it.
				DropIndexesOn(ti, d);
				RawExec("ALTER TABLE " + ti.Qualified + " DROP COLUMN " + Translator.Q(d));
				_s.Engine.SchemaChanged();
				ti = _s.FindTable(ti.Name);
			}
			if (at.AlterColumn != null)
			{
				if (ti.Find(at.AlterColumn.Name) == null) throw new SqlServerException(4924, "ALTER TABLE ALTER COLUMN failed because column '" + at.AlterColumn.Name + "' does not exist in table '" + ti.Name + "'.");
				RebuildWith(ti, null, at.AlterColumn);
			}
			foreach (var k in at.AddConstraints)
			{
				// CHECK, FOREIGN KEY and DEFAULT constraints are skipped without error in this
				// stub. SQL Server creates and enforces them.
				if (k.Kind != "PRIMARY KEY" && k.Kind != "UNIQUE") continue;
				string iname = ti.Name + "." + (k.Name ?? (k.Kind == "PRIMARY KEY" ? "PK_" : "UQ_") + ti.Name);
				RawExec("CREATE UNIQUE INDEX " + ti.Schema + "." + Translator.Q(iname) + " ON " + Translator.Q(ti.Name) + " (" + string.Join(", ", k.Columns.Select(Translator.Q)) + ")");
				_s.Engine.SchemaChanged();
			}
		}

		void DropIndexesOn(TableInfo ti, string column)
		{
			var names = new List<string>();
			using (var cmd = new SqliteCommand("SELECT name FROM " + ti.Schema + ".sqlite_master WHERE type = 'index' AND tbl_name = @t AND sql IS NOT NULL", _s.Connection().Cn))
			{
				cmd.Parameters.AddWithValue("@t", ti.Name);
				using (var r = cmd.ExecuteReader()) while (r.Read()) names.Add(r.GetString(0));
			}
			foreach (var n in names)
			{
				bool uses = false;
				using (var cmd = new SqliteCommand("PRAGMA " + ti.Schema + ".index_info(" + Translator.Q(n) + ")", _s.Connection().Cn))
				using (var r = cmd.ExecuteReader()) while (r.Read()) if (string.Equals(Convert.ToString(r["name"]), column, StringComparison.OrdinalIgnoreCase)) uses = true;
				if (uses) RawExec("DROP INDEX " + ti.Schema + "." + Translator.Q(n));
			}
		}

		/// <summary>Rebuilds a table with a column added or changed (what SQLite's ALTER TABLE cannot do).</summary>
		void RebuildWith(TableInfo ti, ColumnDef add, ColumnDef change)
		{
			var def = new TableDef();
			foreach (var c in ti.Columns)
			{
				var cd = change != null && c.Name.Equals(change.Name, StringComparison.OrdinalIgnoreCase) ? change
					: new ColumnDef { Name = c.Name, Type = c.Type, Nullable = !c.NotNull, Identity = c.Identity };
				if (c.PrimaryKey && !c.Identity) cd.PrimaryKey = def.Columns.Count(x => x.PrimaryKey) == 0 && ti.Columns.Count(x => x.PrimaryKey) == 1;
				def.Columns.Add(cd);
			}
			var pks = ti.Columns.Where(c => c.PrimaryKey && !c.Identity).ToList();
			if (pks.Count > 1) def.Constraints.Add(new TableConstraint { Kind = "PRIMARY KEY", Columns = pks.Select(c => c.Name).ToList() });
			// the defaults of the old columns are kept from the schema text
			string oldSql = Convert.ToString(RawScalar("SELECT sql FROM " + ti.Schema + ".sqlite_master WHERE type = 'table' AND name = @p0", ti.Name));
			if (add != null) def.Columns.Add(add);
			string tmp = ti.Name + "__old";
			var indexes = new List<string>();
			using (var cmd = new SqliteCommand("SELECT sql FROM " + ti.Schema + ".sqlite_master WHERE type = 'index' AND tbl_name = @t AND sql IS NOT NULL", _s.Connection().Cn))
			{
				cmd.Parameters.AddWithValue("@t", ti.Name);
				using (var r = cmd.ExecuteReader()) while (r.Read()) indexes.Add(r.GetString(0));
			}
			RawExec("ALTER TABLE " + ti.Qualified + " RENAME TO " + Translator.Q(tmp));
			string create = CreateTableSql(ti.Schema, ti.Name, def);
			foreach (var c in ti.Columns)
			{
				// carry the old DEFAULT clauses over
				var m = System.Text.RegularExpressions.Regex.Match(oldSql, System.Text.RegularExpressions.Regex.Escape(Translator.Q(c.Name)) + @"[^,]*? DEFAULT (\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\))");
				if (m.Success && (change == null || !c.Name.Equals(change.Name, StringComparison.OrdinalIgnoreCase)))
				{
					string colDef = Translator.Q(c.Name) + " " + Types.ToDecl(c.Type);
					int i = create.IndexOf(colDef, StringComparison.Ordinal);
					if (i >= 0) create = create.Insert(i + colDef.Length, (c.NotNull ? " NOT NULL" : "") + " DEFAULT " + m.Groups[1].Value).Replace(colDef + (c.NotNull ? " NOT NULL" : "") + " DEFAULT " + m.Groups[1].Value + " NOT NULL", colDef + " NOT NULL DEFAULT " + m.Groups[1].Value);
				}
			}
			RawExec(create);
			var names = string.Join(", ", ti.Columns.Select(c => Translator.Q(c.Name)));
			RawExec("INSERT INTO " + ti.Qualified + " (" + names + ") SELECT " + names + " FROM " + ti.Schema + "." + Translator.Q(tmp));
			RawExec("DROP TABLE " + ti.Schema + "." + Translator.Q(tmp));
			foreach (var ix in indexes) RawExec(ix);
			_s.Engine.SchemaChanged();
		}

		void Drop(DropStmt dr, Frame f)
		{
			foreach (var n in dr.Names)
			{
				switch (dr.Kind)
				{
					case "TABLE":
						{
							var ti = _s.FindTable(n.Name);
							if (ti == null)
							{
								if (dr.IfExists) continue;
								throw new SqlServerException(3701, "Cannot drop the table '" + n.Name + "', because it does not exist or you do not have permission.");
							}
							RawExec("DROP TABLE " + ti.Qualified);
							_s.Engine.SchemaChanged();
							break;
						}
					case "PROCEDURE": case "TRIGGER":
						if (!ProcExists(n.Name))
						{
							if (dr.IfExists) continue;
							throw new SqlServerException(3701, "Cannot drop the " + dr.Kind.ToLowerInvariant() + " '" + n.Name + "', because it does not exist or you do not have permission.");
						}
						RawExec("DELETE FROM __nx_procs WHERE name = " + Translator.Lit(n.Name));
						_s.Engine.SchemaChanged();
						break;
					case "INDEX":
						{
							// DROP INDEX table.index or index ON table: Schema holds the table here
							var ti = n.Schema != null ? _s.FindTable(n.Schema) : null;
							string iname = ti != null ? ti.Name + "." + n.Name : n.Name;
							string schema = ti != null ? ti.Schema : "main";
							if (RawScalar("SELECT 1 FROM " + schema + ".sqlite_master WHERE type = 'index' AND name = @p0 COLLATE NOCASE", iname) == null)
							{
								if (dr.IfExists) continue;
								throw new SqlServerException(3701, "Cannot drop the index '" + (n.Schema != null ? n.Schema + "." : "") + n.Name + "', because it does not exist or you do not have permission.");
							}
							RawExec("DROP INDEX " + schema + "." + Translator.Q(iname));
							_s.Engine.SchemaChanged();
							break;
						}
					case "DATABASE":
						// This stub always raises the in-use error. SQL Server raises it only when
						// the database is actually in use.
						throw new SqlServerException(3702, "Cannot drop database \"" + n.Name + "\" because it is currently in use.");
					case "LOGIN": case "USER": case "ROLE": case "SCHEMA":
						// These statements do nothing in this stub, even when the object does not
						// exist. SQL Server drops the object or raises an error.
						break;
					default:
						if (dr.IfExists) continue;
						throw new SqlServerException(3701, "Cannot drop the " + dr.Kind.ToLowerInvariant() + " '" + n.Name + "', because it does not exist or you do not have permission.");
				}
			}
		}
		#endregion

		#region EXEC and procedures
		void ExecExec(ExecStmt ex, Frame f, IResultSink sink)
		{
			var interp = sink == _sink ? this : new Interpreter(_s, sink);
			if (ex.Dynamic != null)
			{
				SqlType t;
				var sql = Convert.ToString(Eval(ex.Dynamic, f, out t));
				var frame = new Frame { Depth = f.Depth, InProc = f.InProc, ProcName = f.ProcName };
				try { interp.Run(Parser.ParseBatch(sql), frame); }
				finally { interp.DropTableVars(frame); }
				return;
			}
			string name = ex.Proc;
			if (IgnoredSystemProcs.Contains(name)) { SetReturn(ex, f, 0); return; }
			var args = new List<Arg>();
			foreach (var a in ex.Args)
			{
				var arg = new Arg { Name = a.Name, Output = a.Output };
				if (a.Default) { arg.Value = null; arg.Type = null; arg.Name = arg.Name ?? ""; }
				else
				{
					SqlType t;
					arg.Value = Eval(a.Value, f, out t);
					arg.Type = t;
				}
				if (a.Output)
				{
					var v = a.Value as VarExpr;
					if (v == null) throw new SqlServerException(179, "Cannot use the OUTPUT option when passing a constant to a stored procedure.");
					arg.TargetVar = v.Name;
				}
				if (a.Default) arg.Value = DefaultMarker;
				args.Add(arg);
			}
			int status;
			if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) status = interp.ExecuteSql(args, f);
			else if (name.Equals("sp_rename", StringComparison.OrdinalIgnoreCase)) status = Rename(args);
			else status = interp.CallProcedure(name, args, f.Depth + 1);
			foreach (var a in args)
				if (a.TargetVar != null) Assign(f.Get(a.TargetVar), a.Value);
			SetReturn(ex, f, status);
		}

		static readonly object DefaultMarker = new object();

		void SetReturn(ExecStmt ex, Frame f, int status)
		{
			if (ex.ReturnVar != null) Assign(f.Get(ex.ReturnVar), status);
		}

		int ExecuteSql(List<Arg> args, Frame caller)
		{
			if (args.Count == 0) throw new SqlServerException(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
			string sql = Convert.ToString(args[0].Value);
			var frame = new Frame { Depth = caller.Depth, InProc = caller.InProc, ProcName = caller.ProcName };
			var decls = new List<ProcParam>();
			if (args.Count > 1 && !(args[1].Value is DBNull) && !string.IsNullOrWhiteSpace(Convert.ToString(args[1].Value)))
				decls = ((CreateProcStmt)Parser.ParseBatch("CREATE PROCEDURE __p " + Convert.ToString(args[1].Value) + " AS RETURN")[0]).Params;
			var rest = args.Skip(2).ToList();
			for (int i = 0; i < decls.Count; i++)
			{
				var d = decls[i];
				var a = rest.FirstOrDefault(x => x.Name != null && x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase)) ?? (i < rest.Count && rest[i].Name == null ? rest[i] : null);
				frame.Declare(d.Name, d.Type, a != null ? a.Value : DBNull.Value);
			}
			try { Run(Parser.ParseBatch(sql), frame); }
			finally { DropTableVars(frame); }
			for (int i = 0; i < decls.Count; i++)
			{
				var a = rest.FirstOrDefault(x => x.Name != null && x.Name.Equals(decls[i].Name, StringComparison.OrdinalIgnoreCase)) ?? (i < rest.Count && rest[i].Name == null ? rest[i] : null);
				if (a != null && a.Output) a.Value = frame.Get(decls[i].Name).Value;
			}
			return 0;
		}

		int Rename(List<Arg> args)
		{
			string from = Convert.ToString(args[0].Value), to = Convert.ToString(args[1].Value);
			string kind = args.Count > 2 ? Convert.ToString(args[2].Value).ToUpperInvariant() : "OBJECT";
			var parts = from.Split('.').Select(p => p.Trim('[', ']')).ToArray();
			// Only COLUMN is handled specially in this stub. Any other object type, such as INDEX,
			// is treated as a table name, unlike SQL Server's sp_rename.
			if (kind == "COLUMN")
			{
				var ti = _s.FindTable(parts[parts.Length - 2]);
				if (ti == null) throw new SqlServerException(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.");
				RawExec("ALTER TABLE " + ti.Qualified + " RENAME COLUMN " + Translator.Q(parts[parts.Length - 1]) + " TO " + Translator.Q(to));
			}
			else
			{
				var ti = _s.FindTable(parts[parts.Length - 1]);
				if (ti == null) throw new SqlServerException(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (OBJECT) is wrong.");
				RawExec("ALTER TABLE " + ti.Qualified + " RENAME TO " + Translator.Q(to));
			}
			_s.Engine.SchemaChanged();
			return 0;
		}

		CreateProcStmt LoadProcedure(string name)
		{
			var text = RawScalar("SELECT text FROM __nx_procs WHERE name = @p0", name) as string;
			var p = text == null ? null : Parsed(text);
			if (p == null || p.TriggerTable != null) throw new SqlServerException(2812, "Could not find stored procedure '" + name + "'.");
			return p;
		}

		static CreateProcStmt Parsed(string text)
		{
			lock (ProcCache)
			{
				CreateProcStmt p;
				if (ProcCache.TryGetValue(text, out p)) return p;
				p = (CreateProcStmt)Parser.ParseBatch(text)[0];
				ProcCache[text] = p;
				return p;
			}
		}

		/// <summary>
		/// Runs an INSERT/UPDATE/DELETE on a table and then its AFTER triggers, once, with the statement's rows
		/// in inserted/deleted (temp tables filled by SQLite temp triggers). Triggers do not fire from a trigger.
		/// </summary>
		void Fire(TableInfo ti, string verb, Action run)
		{
			var c = _s.Connection();
			if (c.TriggerVersion != _s.Engine.SchemaVersion)
			{
				var all = new List<CreateProcStmt>();
				using (var cmd = new SqliteCommand("SELECT text FROM __nx_procs WHERE text LIKE '%TRIGGER%'", c.Cn))
				using (var r = cmd.ExecuteReader())
					while (r.Read()) all.Add(Parsed(r.GetString(0)));
				c.Triggers = all.Where(p => p.TriggerTable != null).ToLookup(p => p.TriggerTable, StringComparer.OrdinalIgnoreCase);
				c.TriggerVersion = _s.Engine.SchemaVersion;
			}
			var triggers = ti.Schema == "main" && _s.TriggerTables == null ? c.Triggers[ti.Name].Where(p => p.Events.Contains(verb)).ToList() : null;
			if (triggers == null || triggers.Count == 0) { run(); return; }
			var def = new TableDef();
			foreach (var col in ti.Columns) def.Columns.Add(new ColumnDef { Name = col.Name, Type = col.Type, Nullable = true });
			string ins = _s.NewTempName("__inserted"), del = _s.NewTempName("__deleted"), tg = _s.NewTempName("__trigger");
			Func<string, string, string> copy = (to, row) => "INSERT INTO " + Translator.Q(to) + " VALUES (" + string.Join(", ", ti.Columns.Select(x => row + "." + Translator.Q(x.Name))) + ");";
			try
			{
				RawExec(CreateTableSql("temp", ins, def));
				RawExec(CreateTableSql("temp", del, def));
				RawExec("CREATE TEMP TRIGGER " + Translator.Q(tg) + " AFTER " + verb + " ON " + ti.Qualified + " BEGIN "
					+ (verb != "DELETE" ? copy(ins, "new") : "") + (verb != "INSERT" ? copy(del, "old") : "") + " END");
				try { run(); }
				finally { RawExec("DROP TRIGGER temp." + Translator.Q(tg)); }
				int rowCount = _s.RowCount; object identity = _s.ScopeIdentity; bool noCount = _s.NoCount;
				_s.TriggerTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "inserted", ins }, { "deleted", del } };
				try
				{
					foreach (var p in triggers)
					{
						var frame = new Frame { InProc = true, ProcName = p.Name, Depth = 1 };
						var body = new Interpreter(_s, new CaptureSink());
						try { body.Run(p.Body, frame); } finally { body.DropTableVars(frame); }
					}
				}
				finally { _s.TriggerTables = null; _s.RowCount = rowCount; _s.ScopeIdentity = identity; _s.NoCount = noCount; }
			}
			finally
			{
				RawExec("DROP TABLE IF EXISTS temp." + Translator.Q(ins));
				RawExec("DROP TABLE IF EXISTS temp." + Translator.Q(del));
			}
		}

		/// <summary>Runs a stored procedure; OUTPUT values are written back into the arguments.</summary>
		public int CallProcedure(string name, List<Arg> args, int depth)
		{
			if (depth > 32) throw new SqlServerException(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
			var p = LoadProcedure(name);
			var frame = new Frame { InProc = true, ProcName = p.Name, Depth = depth };
			var bound = new Arg[p.Params.Count];
			int pos = 0;
			foreach (var a in args)
			{
				int idx;
				if (!string.IsNullOrEmpty(a.Name))
				{
					idx = p.Params.FindIndex(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
					if (idx < 0) throw new SqlServerException(8145, a.Name + " is not a parameter for procedure " + p.Name + ".");
				}
				else
				{
					idx = pos++;
					if (idx >= p.Params.Count) throw new SqlServerException(8144, "Procedure or function " + p.Name + " has too many arguments specified.");
				}
				bound[idx] = a;
			}
			for (int i = 0; i < p.Params.Count; i++)
			{
				var pp = p.Params[i];
				var a = bound[i];
				object value;
				if (a == null || a.Value == DefaultMarker)
				{
					if (pp.Default == null)
					{
						if (pp.Output && a != null) value = DBNull.Value;
						else throw new SqlServerException(201, "Procedure or function '" + p.Name + "' expects parameter '" + pp.Name + "', which was not supplied.");
					}
					else { SqlType t; value = Eval(pp.Default, frame, out t); }
				}
				else value = a.Value;
				frame.Declare(pp.Name, pp.Type, value);
			}
			bool noCount = _s.NoCount;
			try { Run(p.Body, frame); }
			finally
			{
				_s.NoCount = noCount;
				DropTableVars(frame);
			}
			for (int i = 0; i < p.Params.Count; i++)
				if (bound[i] != null && bound[i].Output && p.Params[i].Output) bound[i].Value = frame.Get(p.Params[i].Name).Value;
			return frame.ReturnStatus;
		}
		#endregion
	}
}
