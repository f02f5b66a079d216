// Stand-in for SQL Server (not the real product): the T-SQL parser (batches, statements, expressions).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SqlServerStandIn
{
	sealed class Parser
	{
		readonly List<Token> _t;
		readonly string _sql;
		int _p;

		static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "BEGIN", "BETWEEN", "BREAK", "BY", "CASE", "CHECK", "CLOSE", "COLLATE", "COMMIT",
			"CONSTRAINT", "CONTINUE", "CREATE", "CROSS", "CURSOR", "DECLARE", "DEFAULT", "DELETE", "DESC", "DISTINCT", "DROP", "ELSE", "END", "ESCAPE",
			"EXCEPT", "EXEC", "EXECUTE", "EXISTS", "FETCH", "FOR", "FOREIGN", "FROM", "FULL", "GO", "GOTO", "GRANT", "GROUP", "HAVING", "IF", "IN", "INNER",
			"INSERT", "INTERSECT", "INTO", "IS", "JOIN", "KEY", "LEFT", "LIKE", "NOT", "NULL", "OF", "OFF", "ON", "OPEN", "OPTION", "OR", "ORDER", "OUTER",
			"OVER", "PRIMARY", "PRINT", "PROC", "PROCEDURE", "RAISERROR", "REFERENCES", "RETURN", "RIGHT", "ROLLBACK", "SAVE", "SELECT", "SET", "TABLE",
			"THEN", "TO", "TOP", "TRAN", "TRANSACTION", "TRUNCATE", "UNION", "UNIQUE", "UPDATE", "USE", "VALUES", "WHEN", "WHERE", "WHILE", "WITH",
			"OUTPUT", "THROW", "APPLY", "MERGE", "PIVOT", "UNPIVOT", "OFFSET" };

		Parser(string sql) { _sql = sql; _t = Lexer.Tokenize(sql); }

		public static List<Stmt> ParseBatch(string sql)
		{
			var p = new Parser(sql);
			var list = new List<Stmt>();
			p.SkipSemis();
			// a batch that starts with a bare procedure name is an EXEC
			if (p.Cur.IsName && !IsStatementStart(p.Cur) && !p.Peek(1).IsSymbol("="))
				list.Add(p.ParseExecBody(p.Cur.Line));
			while (p.Cur.Kind != TokenKind.End)
			{
				list.Add(p.ParseStatement());
				p.SkipSemis();
			}
			return list;
		}

		/// <summary>Parses one expression (used for procedure parameter defaults given as text).</summary>
		public static Expr ParseExpression(string sql) { var p = new Parser(sql); return p.ParseExpr(); }

		#region Token helpers
		Token Cur { get { return _t[_p]; } }
		Token Peek(int k) { return _t[Math.Min(_p + k, _t.Count - 1)]; }
		Token Next() { var t = _t[_p]; if (_p < _t.Count - 1) _p++; return t; }
		bool Accept(string word) { if (Cur.Is(word)) { _p++; return true; } return false; }
		bool AcceptSym(string s) { if (Cur.IsSymbol(s)) { _p++; return true; } return false; }
		void Expect(string word) { if (!Accept(word)) throw Error(); }
		void ExpectSym(string s) { if (!AcceptSym(s)) throw Error(); }
		void SkipSemis() { while (AcceptSym(";")) { } }

		SqlServerException Error()
		{
			var t = Cur;
			string near = t.Kind == TokenKind.End ? "end of batch" : (t.Kind == TokenKind.String ? t.Text : t.Text);
			if (t.Kind == TokenKind.End)
				return new SqlServerException(102, "Incorrect syntax near '" + (_p > 0 ? _t[_p - 1].Text : "") + "'.") { LineNumber = t.Line };
			return new SqlServerException(102, "Incorrect syntax near '" + near + "'.") { LineNumber = t.Line };
		}

		string Name()
		{
			if (!Cur.IsName) throw Error();
			return Next().Text;
		}

		/// <summary>A possibly qualified object name: [db].[schema].[name]; returns the parts.</summary>
		List<string> MultiName()
		{
			var parts = new List<string> { Name() };
			while (Cur.IsSymbol(".")) { _p++; parts.Add(Cur.IsSymbol(".") ? "" : Name()); }
			return parts;
		}

		NamedTable TableName()
		{
			var parts = MultiName();
			return new NamedTable { Name = parts[parts.Count - 1], Schema = parts.Count > 1 ? parts[parts.Count - 2] : null };
		}

		static bool IsStatementStart(Token t)
		{
			if (t.Kind != TokenKind.Ident) return false;
			switch (t.Text.ToUpperInvariant())
			{
				case "SELECT": case "INSERT": case "UPDATE": case "DELETE": case "DECLARE": case "SET": case "IF": case "WHILE": case "BEGIN": case "RETURN":
				case "BREAK": case "CONTINUE": case "EXEC": case "EXECUTE": case "PRINT": case "RAISERROR": case "THROW": case "CREATE": case "ALTER": case "DROP":
				case "TRUNCATE": case "USE": case "WITH": case "COMMIT": case "ROLLBACK": case "SAVE": case "GRANT": case "DENY": case "REVOKE": case "CHECKPOINT":
				case "DBCC": case "END": case "GO": case "MERGE": case "OPEN": case "CLOSE": case "FETCH": case "DEALLOCATE": case "WAITFOR":
					return true;
			}
			return false;
		}
		#endregion

		#region Statements
		Stmt ParseStatement()
		{
			var t = Cur;
			int line = t.Line;
			Stmt s = ParseStatementCore();
			s.Line = line;
			return s;
		}

		Stmt ParseStatementCore()
		{
			var t = Cur;
			if (t.IsSymbol("(")) return new SelectStatement { Query = ParseSelect() };
			if (t.Kind != TokenKind.Ident) throw Error();
			switch (t.Text.ToUpperInvariant())
			{
				case "SELECT": return new SelectStatement { Query = ParseSelect() };
				case "WITH": return ParseWith();
				case "INSERT": return ParseInsert(null);
				case "UPDATE": return ParseUpdate(null);
				case "DELETE": return ParseDelete(null);
				case "DECLARE": return ParseDeclare();
				case "SET": return ParseSet();
				case "IF":
					{
						Next();
						var s = new IfStmt { Cond = ParseExpr() };
						SkipSemis();
						s.Then = ParseStatement();
						SkipSemis();
						if (Accept("ELSE")) { SkipSemis(); s.Else = ParseStatement(); }
						return s;
					}
				case "WHILE":
					{
						Next();
						var s = new WhileStmt { Cond = ParseExpr() };
						SkipSemis();
						s.Body = ParseStatement();
						return s;
					}
				case "BEGIN":
					{
						Next();
						if (Cur.Is("TRAN") || Cur.Is("TRANSACTION") || Cur.Is("DISTRIBUTED"))
						{
							Accept("DISTRIBUTED"); Next();
							var ts = new TranStmt { Kind = "BEGIN" };
							if (Cur.Kind == TokenKind.Variable || (Cur.IsName && !IsStatementStart(Cur) && !Reserved.Contains(Cur.Text))) ts.Name = Next().Text;
							return ts;
						}
						if (Accept("TRY")) throw new SqlServerException(102, "Incorrect syntax near 'TRY'.");
						var b = new BlockStmt();
						SkipSemis();
						while (!Cur.Is("END"))
						{
							if (Cur.Kind == TokenKind.End) throw Error();
							b.Body.Add(ParseStatement());
							SkipSemis();
						}
						Next();
						return b;
					}
				case "BREAK": Next(); return new BreakStmt();
				case "CONTINUE": Next(); return new ContinueStmt();
				case "RETURN":
					{
						Next();
						var r = new ReturnStmt();
						if (!Cur.IsSymbol(";") && Cur.Kind != TokenKind.End && !Cur.Is("END") && !(Cur.Kind == TokenKind.Ident && IsStatementStart(Cur)) && !Cur.Is("ELSE"))
							r.Value = ParseExpr();
						return r;
					}
				case "EXEC": case "EXECUTE": Next(); return ParseExecBody(t.Line);
				case "PRINT": Next(); return new PrintStmt { Value = ParseExpr() };
				case "RAISERROR":
					{
						Next();
						var r = new RaiserrorStmt();
						ExpectSym("(");
						r.Args.Add(ParseExpr());
						while (AcceptSym(",")) r.Args.Add(ParseExpr());
						ExpectSym(")");
						// RAISERROR options such as NOWAIT, LOG or SETERROR are read as names and
						// dropped without being recorded, unlike SQL Server, which acts on them.
						if (Accept("WITH")) { Name(); while (AcceptSym(",")) Name(); }
						return r;
					}
				case "THROW":
					{
						Next();
						var r = new RaiserrorStmt { Throw = true };
						if (!Cur.IsSymbol(";") && Cur.Kind != TokenKind.End && !Cur.Is("END"))
						{
							r.Args.Add(ParseExpr()); ExpectSym(","); r.Args.Add(ParseExpr()); ExpectSym(","); r.Args.Add(ParseExpr());
						}
						return r;
					}
				case "COMMIT": case "ROLLBACK": case "SAVE":
					{
						Next();
						var ts = new TranStmt { Kind = t.Text.ToUpperInvariant() };
						if (Accept("TRAN") || Accept("TRANSACTION") || Accept("WORK"))
						{
							if (Cur.Kind == TokenKind.Variable || (Cur.IsName && !IsStatementStart(Cur) && !Cur.Is("ELSE"))) ts.Name = Next().Text;
						}
						return ts;
					}
				case "CREATE": return ParseCreate();
				case "ALTER": return ParseAlter();
				case "DROP": return ParseDrop();
				case "TRUNCATE": Next(); Expect("TABLE"); return new TruncateStmt { Table = TableName() };
				case "USE": Next(); return new UseStmt { Database = Name() };
				case "GRANT": case "DENY": case "REVOKE": case "CHECKPOINT": case "DBCC": case "WAITFOR":
					// The tokens of GRANT, DENY, REVOKE, CHECKPOINT, DBCC and WAITFOR are skipped,
					// and only the keyword is kept in a NoopStmt, whereas SQL Server carries these
					// statements out.
					return SkipToStatementEnd(t.Text);
				case "GO": Next(); return new NoopStmt { What = "GO" };
			}
			throw Error();
		}

		/// <summary>Skips an ignored statement up to ';' or the next statement keyword.</summary>
		Stmt SkipToStatementEnd(string what)
		{
			Next();
			int depth = 0;
			while (Cur.Kind != TokenKind.End)
			{
				if (Cur.IsSymbol("(")) depth++;
				else if (Cur.IsSymbol(")")) depth--;
				else if (depth == 0 && (Cur.IsSymbol(";") || IsStatementStart(Cur))) break;
				Next();
			}
			return new NoopStmt { What = what };
		}

		Stmt ParseWith()
		{
			var ctes = ParseCtes();
			if (Cur.Is("SELECT") || Cur.IsSymbol("("))
			{
				var q = ParseSelect();
				q.With = ctes;
				return new SelectStatement { Query = q };
			}
			if (Cur.Is("INSERT")) return ParseInsert(ctes);
			if (Cur.Is("UPDATE")) return ParseUpdate(ctes);
			if (Cur.Is("DELETE")) return ParseDelete(ctes);
			throw Error();
		}

		List<Cte> ParseCtes()
		{
			Expect("WITH");
			var list = new List<Cte>();
			do
			{
				var c = new Cte { Name = Name() };
				if (AcceptSym("("))
				{
					c.Columns = new List<string> { Name() };
					while (AcceptSym(",")) c.Columns.Add(Name());
					ExpectSym(")");
				}
				Expect("AS");
				ExpectSym("(");
				c.Query = ParseSelect();
				ExpectSym(")");
				list.Add(c);
			}
			while (AcceptSym(","));
			return list;
		}

		Stmt ParseExecBody(int line)
		{
			var e = new ExecStmt { Line = line };
			if (Cur.IsSymbol("("))
			{
				Next();
				e.Dynamic = ParseExpr();
				ExpectSym(")");
				return e;
			}
			if (Cur.Kind == TokenKind.Variable && Peek(1).IsSymbol("="))
			{
				e.ReturnVar = Next().Text; Next();
			}
			if (Cur.Kind == TokenKind.Variable) { e.Dynamic = new VarExpr { Name = Next().Text }; return e; }
			var parts = MultiName();
			e.Proc = parts[parts.Count - 1];
			if (Cur.Kind == TokenKind.End || Cur.IsSymbol(";") || (IsStatementStart(Cur) && !Peek(1).IsSymbol("=")) || Cur.Is("ELSE"))
				return e;
			do
			{
				var a = new ExecArg();
				if (Cur.Kind == TokenKind.Variable && Peek(1).IsSymbol("="))
				{
					a.Name = Next().Text; Next();
				}
				if (Cur.Is("DEFAULT")) { Next(); a.Default = true; }
				else a.Value = ParseExpr();
				if (Accept("OUTPUT") || Accept("OUT")) a.Output = true;
				e.Args.Add(a);
			}
			while (AcceptSym(","));
			return e;
		}

		Stmt ParseDeclare()
		{
			Expect("DECLARE");
			var d = new DeclareStmt();
			do
			{
				if (Cur.Kind != TokenKind.Variable) throw Error();
				var v = new VarDecl { Name = Next().Text };
				Accept("AS");
				if (Accept("TABLE"))
				{
					v.Table = ParseTableDef();
				}
				else if (Cur.Is("CURSOR")) throw new SqlServerException(102, "Incorrect syntax near 'CURSOR'.");
				else
				{
					v.Type = ParseType();
					if (AcceptSym("=")) v.Init = ParseExpr();
				}
				d.Vars.Add(v);
			}
			while (AcceptSym(","));
			return d;
		}

		Stmt ParseSet()
		{
			Expect("SET");
			if (Cur.Kind == TokenKind.Variable)
			{
				var s = new SetVarStmt { Var = Next().Text };
				var op = Next();
				if (op.Kind != TokenKind.Symbol || !(op.Text == "=" || op.Text == "+=" || op.Text == "-=" || op.Text == "*=" || op.Text == "/=")) throw Error();
				s.Op = op.Text;
				s.Value = ParseExpr();
				return s;
			}
			// SET options: NOCOUNT, XACT_ABORT, ANSI_NULLS, QUOTED_IDENTIFIER, IDENTITY_INSERT t ON, TRANSACTION ISOLATION LEVEL ..., DATEFORMAT ...
			var what = Name();
			var noop = new NoopStmt { What = "SET " + what.ToUpperInvariant() };
			if (what.Equals("TRANSACTION", StringComparison.OrdinalIgnoreCase))
			{
				while (Cur.Kind == TokenKind.Ident && !IsStatementStart(Cur)) Next();
				// The isolation level words are skipped without being recorded, so What holds only
				// SET TRANSACTION, whereas SQL Server changes the session's isolation level.
				return noop;
			}
			if (what.Equals("IDENTITY_INSERT", StringComparison.OrdinalIgnoreCase)) MultiName();
			while (AcceptSym(",")) Name();
			if (Cur.Is("ON") || Cur.Is("OFF")) noop.What += " " + Next().Text.ToUpperInvariant();
			else if (Cur.Kind != TokenKind.End && !Cur.IsSymbol(";")) Next();
			return noop;
		}

		OutputClause ParseOutput()
		{
			if (!Accept("OUTPUT")) return null;
			var o = new OutputClause();
			do o.Items.Add(ParseSelectItem()); while (AcceptSym(","));
			if (Accept("INTO"))
			{
				o.Into = Cur.Kind == TokenKind.Variable ? (TableSource)new VarTable { Var = Next().Text } : TableName();
				if (Cur.IsSymbol("(") )
				{
					Next();
					o.IntoColumns = new List<string> { Name() };
					while (AcceptSym(",")) o.IntoColumns.Add(Name());
					ExpectSym(")");
				}
			}
			return o;
		}

		TableSource DmlTarget()
		{
			if (Cur.Kind == TokenKind.Variable) return new VarTable { Var = Next().Text };
			var t = TableName();
			SkipTableHints();
			return t;
		}

		void SkipTableHints()
		{
			if (Cur.Is("WITH") && Peek(1).IsSymbol("(")) { Next(); }
			else if (!(Cur.IsSymbol("(") && Peek(1).Kind == TokenKind.Ident && (Peek(1).Is("NOLOCK") || Peek(1).Is("ROWLOCK") || Peek(1).Is("UPDLOCK") || Peek(1).Is("HOLDLOCK") || Peek(1).Is("READPAST") || Peek(1).Is("TABLOCK") || Peek(1).Is("TABLOCKX") || Peek(1).Is("XLOCK") || Peek(1).Is("READUNCOMMITTED") || Peek(1).Is("INDEX")))) return;
			ExpectSym("(");
			int depth = 1;
			while (depth > 0 && Cur.Kind != TokenKind.End)
			{
				if (Cur.IsSymbol("(")) depth++; else if (Cur.IsSymbol(")")) depth--;
				Next();
			}
		}

		Stmt ParseInsert(List<Cte> with)
		{
			Expect("INSERT");
			var s = new InsertStmt { With = with };
			Accept("INTO");
			s.Target = DmlTarget();
			if (Cur.IsSymbol("(") && !Peek(1).Is("SELECT") && !Peek(1).Is("WITH"))
			{
				Next();
				s.Columns = new List<string>();
				do { var parts = MultiName(); s.Columns.Add(parts[parts.Count - 1]); } while (AcceptSym(","));
				ExpectSym(")");
			}
			s.Output = ParseOutput();
			if (Accept("DEFAULT")) { Expect("VALUES"); s.DefaultValues = true; }
			else if (Accept("VALUES"))
			{
				s.Values = new List<List<Expr>>();
				do
				{
					ExpectSym("(");
					var row = new List<Expr>();
					do row.Add(Cur.Is("DEFAULT") && (Peek(1).IsSymbol(",") || Peek(1).IsSymbol(")")) ? new FuncExpr { Name = "__default" }.Also(Next) : ParseExpr()); while (AcceptSym(","));
					ExpectSym(")");
					s.Values.Add(row);
				}
				while (AcceptSym(","));
			}
			else if (Cur.Is("EXEC") || Cur.Is("EXECUTE"))
			{
				Next();
				s.Exec = (ExecStmt)ParseExecBody(Cur.Line);
			}
			else
			{
				s.Select = Cur.Is("WITH") ? ((SelectStatement)ParseWith()).Query : ParseSelect();
			}
			return s;
		}

		Stmt ParseUpdate(List<Cte> with)
		{
			Expect("UPDATE");
			var s = new UpdateStmt { With = with };
			// PERCENT is accepted but not stored, so TOP (n) PERCENT gives the same UpdateStmt as
			// TOP (n), whereas in SQL Server n is then a percentage of the rows.
			if (Accept("TOP")) { ExpectSym("("); s.Top = ParseExpr(); ExpectSym(")"); Accept("PERCENT"); }
			s.Target = DmlTarget();
			Expect("SET");
			do
			{
				var c = new SetClause();
				if (Cur.Kind == TokenKind.Variable)
				{
					c.Var = Next().Text;
					if (AcceptSym("=")) { c.Op = "="; if (Cur.IsName && Peek(1).IsSymbol("=")) { c.Column = MultiName().ToArray(); Next(); } }
					else c.Op = Next().Text;
				}
				else
				{
					c.Column = MultiName().ToArray();
					var op = Next();
					if (op.Kind != TokenKind.Symbol || !(op.Text == "=" || op.Text.Length == 2 && op.Text[1] == '=')) throw Error();
					c.Op = op.Text;
				}
				c.Value = Cur.Is("DEFAULT") ? new FuncExpr { Name = "__default" }.Also(Next) : ParseExpr();
				s.Sets.Add(c);
			}
			while (AcceptSym(","));
			s.Output = ParseOutput();
			if (Accept("FROM")) s.From = ParseFromList();
			if (Accept("WHERE")) s.Where = ParseExpr();
			if (Accept("OPTION")) SkipParens();
			return s;
		}

		Stmt ParseDelete(List<Cte> with)
		{
			Expect("DELETE");
			var s = new DeleteStmt { With = with };
			// As in UPDATE, PERCENT is consumed and not recorded.
			if (Accept("TOP")) { ExpectSym("("); s.Top = ParseExpr(); ExpectSym(")"); Accept("PERCENT"); }
			Accept("FROM");
			s.Target = DmlTarget();
			s.Output = ParseOutput();
			if (Accept("FROM")) s.From = ParseFromList();
			if (Accept("WHERE")) s.Where = ParseExpr();
			if (Accept("OPTION")) SkipParens();
			return s;
		}

		void SkipParens()
		{
			ExpectSym("(");
			int depth = 1;
			while (depth > 0 && Cur.Kind != TokenKind.End) { if (Cur.IsSymbol("(")) depth++; else if (Cur.IsSymbol(")")) depth--; Next(); }
		}

		Stmt ParseCreate()
		{
			int start = Cur.Pos;
			Expect("CREATE");
			if (Accept("OR")) { Expect("ALTER"); }
			if (Cur.Is("PROCEDURE") || Cur.Is("PROC")) { Next(); return ParseProcedure(start, false); }
			if (Accept("TRIGGER")) return ParseProcedure(start, false, true);
			if (Accept("TABLE"))
			{
				var s = new CreateTableStmt { Table = TableName() };
				s.Def = ParseTableDef();
				while (Accept("ON") || Accept("TEXTIMAGE_ON")) Name();
				return s;
			}
			if (Accept("DATABASE"))
			{
				var s = new CreateDatabaseStmt { Name = Name() };
				while (Cur.Kind != TokenKind.End && !Cur.IsSymbol(";") && !IsStatementStart(Cur)) Next();
				return s;
			}
			bool unique = Accept("UNIQUE");
			Accept("CLUSTERED"); Accept("NONCLUSTERED");
			if (Accept("INDEX"))
			{
				var s = new CreateIndexStmt { Unique = unique, Name = Name() };
				Expect("ON");
				s.Table = TableName();
				ExpectSym("(");
				do
				{
					var o = new OrderItem { Expr = new ColumnExpr { Parts = new[] { Name() } } };
					if (Accept("DESC")) o.Desc = true; else Accept("ASC");
					s.Columns.Add(o);
				}
				while (AcceptSym(","));
				ExpectSym(")");
				// INCLUDE columns, index options and the filegroup are skipped, so the
				// CreateIndexStmt holds only the key columns and uniqueness, unlike the index SQL
				// Server builds.
				if (Accept("INCLUDE")) SkipParens();
				if (Accept("WITH")) SkipParens();
				if (Accept("ON")) Name();
				return s;
			}
			if (Cur.Is("LOGIN") || Cur.Is("USER") || Cur.Is("ROLE") || Cur.Is("SCHEMA"))
			{
				Next();
				var n = new NoopStmt { What = "CREATE" };
				Name();
				while (Cur.Kind != TokenKind.End && !Cur.IsSymbol(";"))
				{
					if (Cur.Is("WITH") || Cur.Is("FOR") || Cur.Is("FROM")) { Next(); continue; }
					if (IsStatementStart(Cur)) break;
					Next();
				}
				return n;
			}
			throw Error();
		}

		Stmt ParseAlter()
		{
			int start = Cur.Pos;
			Expect("ALTER");
			if (Cur.Is("PROCEDURE") || Cur.Is("PROC")) { Next(); return ParseProcedure(start, true); }
			if (Accept("TRIGGER")) return ParseProcedure(start, true, true);
			if (Accept("TABLE"))
			{
				var s = new AlterTableStmt { Table = TableName() };
				if (Accept("ADD"))
				{
					do
					{
						if (Cur.Is("CONSTRAINT") || Cur.Is("PRIMARY") || Cur.Is("UNIQUE") || Cur.Is("FOREIGN") || Cur.Is("CHECK"))
							s.AddConstraints.Add(ParseTableConstraint());
						else
							s.Add.Add(ParseColumnDef());
					}
					while (AcceptSym(","));
				}
				else if (Accept("DROP"))
				{
					// The constraint name is read and discarded and a NoopStmt is returned,
					// whereas SQL Server removes the named constraint.
					if (Accept("CONSTRAINT")) { Name(); return new NoopStmt { What = "ALTER TABLE DROP CONSTRAINT" }; }
					Accept("COLUMN");
					do s.DropColumns.Add(Name()); while (AcceptSym(","));
				}
				else if (Accept("ALTER"))
				{
					Expect("COLUMN");
					s.AlterColumn = ParseColumnDef();
				}
				else return SkipToStatementEnd("ALTER TABLE");
				return s;
			}
			if (Cur.Is("DATABASE") || Cur.Is("LOGIN") || Cur.Is("USER") || Cur.Is("ROLE") || Cur.Is("AUTHORIZATION"))
			{
				var n = new NoopStmt { What = "ALTER" };
				while (Cur.Kind != TokenKind.End && !Cur.IsSymbol(";") && !(IsStatementStart(Cur) && !Cur.Is("SET") && !Cur.Is("ALTER"))) Next();
				return n;
			}
			throw Error();
		}

		Stmt ParseDrop()
		{
			Expect("DROP");
			var s = new DropStmt { Kind = Name().ToUpperInvariant() };
			if (s.Kind == "PROC") s.Kind = "PROCEDURE";
			if (Cur.Is("IF") && Peek(1).Is("EXISTS")) { Next(); Next(); s.IfExists = true; }
			do
			{
				var parts = MultiName();
				var nt = new NamedTable { Name = parts[parts.Count - 1], Schema = parts.Count > 1 ? parts[parts.Count - 2] : null };
				if (s.Kind == "INDEX" && parts.Count == 2) nt = new NamedTable { Name = parts[1], Schema = parts[0] };
				if (s.Kind == "INDEX" && Accept("ON")) { var tn = TableName(); nt.Schema = tn.Name; }
				s.Names.Add(nt);
			}
			while (AcceptSym(","));
			return s;
		}

		Stmt ParseProcedure(int start, bool alter, bool trigger = false)
		{
			var parts = MultiName();
			var s = new CreateProcStmt { Name = parts[parts.Count - 1], Alter = alter };
			if (trigger)
			{
				// CREATE TRIGGER name ON table {AFTER | FOR} INSERT, UPDATE, DELETE AS ...
				Expect("ON");
				s.TriggerTable = TableName().Name;
				if (Cur.Is("INSTEAD")) throw new SqlServerException(102, "Incorrect syntax near 'INSTEAD': the stand-in runs AFTER triggers only.");
				if (!Accept("AFTER")) Expect("FOR");
				s.Events = new List<string>();
				do s.Events.Add(Next().Text.ToUpperInvariant()); while (AcceptSym(","));
			}
			if (Cur.IsSymbol(";") && Cur.Kind == TokenKind.Number) Next();
			bool paren = AcceptSym("(");
			while (Cur.Kind == TokenKind.Variable)
			{
				var pp = new ProcParam { Name = Next().Text };
				Accept("AS");
				pp.Type = ParseType();
				if (Accept("VARYING")) { }
				if (AcceptSym("=")) pp.Default = ParseExpr();
				if (Accept("OUTPUT") || Accept("OUT")) pp.Output = true;
				Accept("READONLY");
				s.Params.Add(pp);
				if (!AcceptSym(",")) break;
			}
			if (paren) ExpectSym(")");
			// Procedure options after WITH are read as names and dropped, while SQL Server applies
			// options such as RECOMPILE.
			if (Accept("WITH")) { do Name(); while (AcceptSym(",")); }
			Expect("AS");
			s.Body = new List<Stmt>();
			SkipSemis();
			while (Cur.Kind != TokenKind.End)
			{
				s.Body.Add(ParseStatement());
				SkipSemis();
			}
			s.Text = _sql.Substring(start);
			return s;
		}

		TableDef ParseTableDef()
		{
			var d = new TableDef();
			ExpectSym("(");
			do
			{
				if (Cur.IsSymbol(")")) break;
				if (Cur.Is("CONSTRAINT") || Cur.Is("PRIMARY") || Cur.Is("UNIQUE") || Cur.Is("FOREIGN") || Cur.Is("CHECK") || Cur.Is("INDEX"))
					d.Constraints.Add(ParseTableConstraint());
				else
					d.Columns.Add(ParseColumnDef());
			}
			while (AcceptSym(","));
			ExpectSym(")");
			return d;
		}

		TableConstraint ParseTableConstraint()
		{
			var c = new TableConstraint();
			if (Accept("CONSTRAINT")) c.Name = Name();
			if (Accept("PRIMARY")) { Expect("KEY"); c.Kind = "PRIMARY KEY"; }
			else if (Accept("UNIQUE")) c.Kind = "UNIQUE";
			else if (Accept("INDEX")) { c.Name = Name(); c.Kind = "INDEX"; }
			else if (Accept("FOREIGN"))
			{
				// Only the kind is kept here: the key columns, the referenced table and its
				// columns, and the ON DELETE/UPDATE actions are all skipped, while SQL Server
				// records and enforces them.
				Expect("KEY"); c.Kind = "FOREIGN KEY"; SkipParens(); Expect("REFERENCES"); MultiName();
				if (Cur.IsSymbol("(")) SkipParens();
				SkipReferentialActions();
				return c;
			}
			else if (Accept("CHECK")) { c.Kind = "CHECK"; SkipParens(); return c; }
			else if (Accept("DEFAULT"))
			{
				// ALTER TABLE ADD CONSTRAINT x DEFAULT (v) FOR col: ignored
				c.Kind = "DEFAULT"; ParsePrimary(); Expect("FOR"); Name(); return c;
			}
			else throw Error();
			Accept("CLUSTERED"); Accept("NONCLUSTERED");
			ExpectSym("(");
			do { c.Columns.Add(Name()); if (!Accept("ASC")) Accept("DESC"); } while (AcceptSym(","));
			ExpectSym(")");
			if (Accept("WITH")) SkipParens();
			if (Accept("ON")) Name();
			return c;
		}

		void SkipReferentialActions()
		{
			while (Cur.Is("ON") && (Peek(1).Is("DELETE") || Peek(1).Is("UPDATE")))
			{
				Next(); Next();
				if (Accept("NO")) Expect("ACTION"); else if (Accept("SET")) Name(); else Name();
			}
		}

		ColumnDef ParseColumnDef()
		{
			var c = new ColumnDef { Name = Name() };
			if (Accept("AS"))
				throw new SqlServerException(102, "Incorrect syntax near 'AS': computed columns are not supported by this stand-in.");
			c.Type = ParseType();
			while (true)
			{
				if (Accept("NOT")) { Expect("NULL"); c.Nullable = false; }
				else if (Accept("NULL")) c.Nullable = true;
				else if (Accept("IDENTITY"))
				{
					c.Identity = true;
					// Only the seed is kept, and the increment is parsed and discarded, so
					// IDENTITY(1, 5) yields the same ColumnDef as IDENTITY(1, 1), while SQL Server
					// steps by 5.
					if (AcceptSym("(")) { c.Seed = (long)ParseSignedNumber(); ExpectSym(","); ParseSignedNumber(); ExpectSym(")"); }
				}
				else if (Accept("CONSTRAINT")) Name();
				else if (Accept("PRIMARY")) { Expect("KEY"); c.PrimaryKey = true; Accept("CLUSTERED"); Accept("NONCLUSTERED"); }
				else if (Accept("UNIQUE")) { c.Unique = true; Accept("CLUSTERED"); Accept("NONCLUSTERED"); }
				else if (Accept("DEFAULT")) c.Default = ParseAdditive();
				else if (Accept("COLLATE")) c.Collate = Name();
				else if (Accept("ROWGUIDCOL") || Accept("SPARSE")) { }
				else if (Accept("REFERENCES")) { MultiName(); if (Cur.IsSymbol("(")) SkipParens(); SkipReferentialActions(); }
				else if (Accept("CHECK")) SkipParens();
				else if (Accept("FOREIGN")) { Expect("KEY"); Expect("REFERENCES"); MultiName(); if (Cur.IsSymbol("(")) SkipParens(); SkipReferentialActions(); }
				else break;
			}
			return c;
		}

		double ParseSignedNumber()
		{
			bool neg = AcceptSym("-");
			if (Cur.Kind != TokenKind.Number) throw Error();
			double d = double.Parse(Next().Text, CultureInfo.InvariantCulture);
			return neg ? -d : d;
		}

		bool LastTypeHadArgs;

		/// <summary>The type of CAST / CONVERT: character types without a length have 30.</summary>
		SqlType ParseCastType()
		{
			var t = ParseType();
			if (!LastTypeHadArgs && (Types.IsString(t) && t.Length > 0 || t.DbType == System.Data.SqlDbType.VarBinary || t.DbType == System.Data.SqlDbType.Binary)) t.Length = 30;
			return t;
		}

		public SqlType ParseType()
		{
			var parts = MultiName();
			string name = parts[parts.Count - 1];
			int[] args = null;
			if (AcceptSym("("))
			{
				var l = new List<int>();
				do
				{
					if (Accept("MAX")) l.Add(-1);
					else if (Cur.Kind == TokenKind.Number) l.Add(int.Parse(Next().Text, CultureInfo.InvariantCulture));
					else throw Error();
				}
				while (AcceptSym(","));
				ExpectSym(")");
				args = l.ToArray();
			}
			if (name.Equals("double", StringComparison.OrdinalIgnoreCase) && Accept("PRECISION")) name = "float";
			var t = Types.FromName(name, args);
			LastTypeHadArgs = args != null;
			if (t == null) throw new SqlServerException(2715, "Column, parameter, or variable #1: Cannot find data type " + name + ".");
			return t;
		}
		#endregion

		#region Queries
		SelectStmt ParseSelect()
		{
			var s = new SelectStmt();
			if (Cur.Is("WITH")) s.With = ParseCtes();
			s.Body = ParseQueryExpr();
			if (Accept("ORDER"))
			{
				Expect("BY");
				s.OrderBy = ParseOrderList();
				if (Accept("OFFSET"))
				{
					s.Offset = ParseExpr(); if (!Accept("ROWS")) Accept("ROW");
					if (Accept("FETCH")) { if (!Accept("NEXT")) Expect("FIRST"); s.Fetch = ParseExpr(); if (!Accept("ROWS")) Accept("ROW"); Expect("ONLY"); }
				}
			}
			// Only FOR XML is recognized; FOR JSON, which SQL Server accepts, leaves FOR
			// unconsumed, and it ends in a syntax error from whatever parses next.
			if (Cur.Is("FOR") && Peek(1).Is("XML"))
			{
				Next(); Next();
				var x = new ForXml { Mode = Name().ToUpperInvariant() };
				if (AcceptSym("(")) { x.ElementName = Cur.Kind == TokenKind.String ? Next().Text : null; ExpectSym(")"); }
				else if (x.Mode == "PATH" || x.Mode == "RAW") x.ElementName = "row";
				while (AcceptSym(","))
				{
					if (Accept("TYPE")) x.Type = true;
					else if (Accept("ELEMENTS")) { x.Elements = true; if (!Accept("XSINIL")) Accept("ABSENT"); }
					else if (Accept("ROOT")) { x.Root = "root"; if (AcceptSym("(")) { x.Root = Next().Text; ExpectSym(")"); } }
					else if (Accept("BINARY")) Expect("BASE64");
					else throw Error();
				}
				s.ForXml = x;
			}
			if (Accept("OPTION")) SkipParens();
			return s;
		}

		QueryExpr ParseQueryExpr()
		{
			QueryExpr left = ParseQueryTerm();
			while (true)
			{
				string op;
				if (Accept("UNION")) op = Accept("ALL") ? "UNION ALL" : "UNION";
				else if (Accept("EXCEPT")) op = "EXCEPT";
				else break;
				left = new SetOpQuery { Op = op, Left = left, Right = ParseQueryTerm() };
			}
			return left;
		}

		QueryExpr ParseQueryTerm()
		{
			QueryExpr left = ParseQueryPrimary();
			while (Accept("INTERSECT"))
				left = new SetOpQuery { Op = "INTERSECT", Left = left, Right = ParseQueryPrimary() };
			return left;
		}

		QueryExpr ParseQueryPrimary()
		{
			if (AcceptSym("("))
			{
				var inner = ParseSelect();
				ExpectSym(")");
				if (inner.OrderBy == null && inner.ForXml == null && inner.With == null) return inner.Body;
				// a parenthesized query with ORDER BY: keep it as a derived table
				var core = new SelectCore();
				core.Items.Add(new SelectItem { Expr = new StarExpr() });
				core.From.Add(new DerivedTable { Query = inner, Alias = "__q" + _p });
				return core;
			}
			var c = new SelectCore();
			Expect("SELECT");
			if (Accept("DISTINCT")) c.Distinct = true; else Accept("ALL");
			if (Accept("TOP"))
			{
				if (AcceptSym("(")) { c.Top = ParseExpr(); ExpectSym(")"); }
				else c.Top = ParsePrimary();
				if (Accept("PERCENT")) c.TopPercent = true;
				// WITH TIES is accepted but no flag is set, so the extra rows tied on the last
				// ORDER BY value, which SQL Server returns, are not asked for.
				if (Accept("WITH")) Expect("TIES");
			}
			do c.Items.Add(ParseSelectItem()); while (AcceptSym(","));
			if (Accept("INTO")) c.Into = TableName();
			if (Accept("FROM")) c.From = ParseFromList();
			if (Accept("WHERE")) c.Where = ParseExpr();
			if (Accept("GROUP"))
			{
				Expect("BY");
				c.GroupBy = new List<Expr>();
				do c.GroupBy.Add(ParseExpr()); while (AcceptSym(","));
			}
			if (Accept("HAVING")) c.Having = ParseExpr();
			return c;
		}

		SelectItem ParseSelectItem()
		{
			var it = new SelectItem();
			if (Cur.Kind == TokenKind.Variable && Cur.Text[1] != '@' && Peek(1).Kind == TokenKind.Symbol && (Peek(1).Text == "=" || Peek(1).Text == "+=" || Peek(1).Text == "-="))
			{
				it.AssignVar = Next().Text; it.AssignOp = Next().Text;
				it.Expr = ParseExpr();
				return it;
			}
			if ((Cur.IsName || Cur.Kind == TokenKind.String) && Peek(1).IsSymbol("=") && !(Cur.Kind == TokenKind.Ident && Reserved.Contains(Cur.Text)))
			{
				it.Alias = Next().Text; Next();
				it.Expr = ParseExpr();
				return it;
			}
			if (Cur.IsSymbol("*")) { Next(); it.Expr = new StarExpr(); return it; }
			if (Cur.IsName && Peek(1).IsSymbol(".") && Peek(2).IsSymbol("*")) { it.Expr = new StarExpr { Qualifier = Next().Text }; Next(); Next(); return it; }
			if (Cur.IsName && Peek(1).IsSymbol(".") && Peek(2).IsName && Peek(3).IsSymbol(".") && Peek(4).IsSymbol("*")) { Next(); Next(); it.Expr = new StarExpr { Qualifier = Next().Text }; Next(); Next(); return it; }
			it.Expr = ParseExpr();
			it.Alias = ParseAlias();
			return it;
		}

		string ParseAlias()
		{
			if (Accept("AS")) { if (Cur.Kind == TokenKind.String) return Next().Text; return Name(); }
			if (Cur.Kind == TokenKind.QuotedIdent || Cur.Kind == TokenKind.String) return Next().Text;
			if (Cur.Kind == TokenKind.Ident && !Reserved.Contains(Cur.Text)) return Next().Text;
			return null;
		}

		List<OrderItem> ParseOrderList()
		{
			var list = new List<OrderItem>();
			do
			{
				var o = new OrderItem { Expr = ParseExpr() };
				if (Accept("DESC")) o.Desc = true; else Accept("ASC");
				list.Add(o);
			}
			while (AcceptSym(","));
			return list;
		}

		List<TableSource> ParseFromList()
		{
			var list = new List<TableSource>();
			do list.Add(ParseJoinedSource()); while (AcceptSym(","));
			return list;
		}

		TableSource ParseJoinedSource()
		{
			TableSource left = ParseTableSource();
			while (true)
			{
				string kind = null;
				if (Accept("JOIN")) kind = "INNER";
				else if (Cur.Is("INNER") && Peek(1).Is("JOIN")) { Next(); Next(); kind = "INNER"; }
				else if (Cur.Is("LEFT") || Cur.Is("RIGHT") || Cur.Is("FULL"))
				{
					kind = Next().Text.ToUpperInvariant(); Accept("OUTER"); Expect("JOIN");
				}
				else if (Cur.Is("CROSS") && Peek(1).Is("JOIN")) { Next(); Next(); kind = "CROSS"; }
				else if (Cur.Is("CROSS") && Peek(1).Is("APPLY")) { Next(); Next(); kind = "CROSS APPLY"; }
				else if (Cur.Is("OUTER") && Peek(1).Is("APPLY")) { Next(); Next(); kind = "OUTER APPLY"; }
				else break;
				var j = new JoinSource { Kind = kind, Left = left, Right = ParseTableSource() };
				if (kind == "INNER" || kind == "LEFT" || kind == "RIGHT" || kind == "FULL") { Expect("ON"); j.On = ParseExpr(); }
				left = j;
			}
			return left;
		}

		TableSource ParseTableSource()
		{
			TableSource s;
			if (Cur.IsSymbol("("))
			{
				if (Peek(1).Is("SELECT") || Peek(1).Is("WITH") || Peek(1).IsSymbol("("))
				{
					Next();
					var q = ParseSelect();
					ExpectSym(")");
					s = new DerivedTable { Query = q };
				}
				else if (Peek(1).Is("VALUES"))
				{
					Next(); Next();
					var v = new ValuesTable { Rows = new List<List<Expr>>() };
					do
					{
						ExpectSym("("); var row = new List<Expr>();
						do row.Add(ParseExpr()); while (AcceptSym(","));
						ExpectSym(")"); v.Rows.Add(row);
					}
					while (AcceptSym(","));
					ExpectSym(")");
					s = v;
				}
				else
				{
					Next();
					var inner = ParseJoinedSource();
					ExpectSym(")");
					return inner;
				}
			}
			else if (Cur.Kind == TokenKind.Variable)
			{
				var v = Next().Text;
				if (AcceptSym("."))
				{
					var m = Name();
					if (!m.Equals("nodes", StringComparison.OrdinalIgnoreCase)) throw Error();
					s = ParseNodes(new VarExpr { Name = v });
				}
				else s = new VarTable { Var = v };
			}
			else
			{
				var parts = MultiName();
				if (Cur.IsSymbol("(") && parts[parts.Count - 1].Equals("nodes", StringComparison.OrdinalIgnoreCase) && parts.Count > 1)
					s = ParseNodes(new ColumnExpr { Parts = parts.GetRange(0, parts.Count - 1).ToArray() });
				else if (Cur.IsSymbol("(") && parts.Count == 1 && !Peek(1).Is("NOLOCK") && !Peek(1).Is("INDEX"))
					throw new SqlServerException(208, "Invalid object name '" + parts[0] + "'.");
				else
					s = new NamedTable { Name = parts[parts.Count - 1], Schema = parts.Count > 1 ? parts[parts.Count - 2] : null };
			}
			if (s is NamedTable) SkipTableHints();
			if (!(s is NodesTable))
			{
				s.Alias = ParseAlias();
				if (s is NamedTable) SkipTableHints();
				if ((s is DerivedTable || s is ValuesTable) && Cur.IsSymbol("(") )
				{
					Next();
					var cols = new List<string> { Name() };
					while (AcceptSym(",")) cols.Add(Name());
					ExpectSym(")");
					if (s is DerivedTable) ((DerivedTable)s).Columns = cols; else ((ValuesTable)s).Columns = cols;
				}
			}
			return s;
		}

		NodesTable ParseNodes(Expr target)
		{
			ExpectSym("(");
			if (Cur.Kind != TokenKind.String) throw Error();
			var n = new NodesTable { Target = target, Path = Next().Text };
			ExpectSym(")");
			Accept("AS");
			n.Alias = Name();
			ExpectSym("(");
			n.Column = Name();
			ExpectSym(")");
			return n;
		}
		#endregion

		#region Expressions
		public Expr ParseExpr() { return ParseOr(); }

		Expr ParseOr()
		{
			var e = ParseAnd();
			while (Accept("OR")) e = new BinaryExpr { Op = "OR", Left = e, Right = ParseAnd() };
			return e;
		}

		Expr ParseAnd()
		{
			var e = ParseNot();
			while (Accept("AND")) e = new BinaryExpr { Op = "AND", Left = e, Right = ParseNot() };
			return e;
		}

		Expr ParseNot()
		{
			if (Accept("NOT")) return new UnaryExpr { Op = "NOT", Operand = ParseNot() };
			return ParsePredicate();
		}

		Expr ParsePredicate()
		{
			if (Accept("EXISTS"))
			{
				ExpectSym("(");
				var q = ParseSelect();
				ExpectSym(")");
				return new ExistsExpr { Query = q };
			}
			var e = ParseAdditive();
			while (true)
			{
				var t = Cur;
				if (t.Kind == TokenKind.Symbol && (t.Text == "=" || t.Text == "<>" || t.Text == "!=" || t.Text == "<" || t.Text == ">" || t.Text == "<=" || t.Text == ">=" || t.Text == "!<" || t.Text == "!>"))
				{
					Next();
					string op = t.Text == "!=" ? "<>" : t.Text == "!<" ? ">=" : t.Text == "!>" ? "<=" : t.Text;
					// Quantified comparisons such as > ALL (subquery) or = ANY (...) are rejected
					// here, though SQL Server supports them.
					if (Cur.Is("ALL") || Cur.Is("ANY") || Cur.Is("SOME"))
						throw new SqlServerException(102, "Incorrect syntax near '" + Cur.Text + "'.");
					e = new BinaryExpr { Op = op, Left = e, Right = ParseAdditive() };
					continue;
				}
				bool not = false;
				if (t.Is("NOT") && (Peek(1).Is("IN") || Peek(1).Is("LIKE") || Peek(1).Is("BETWEEN"))) { Next(); not = true; }
				if (Accept("IS"))
				{
					bool n = Accept("NOT");
					Expect("NULL");
					e = new IsNullExpr { Operand = e, Not = n };
				}
				else if (Accept("IN"))
				{
					ExpectSym("(");
					var ie = new InExpr { Operand = e, Not = not };
					if (Cur.Is("SELECT") || Cur.Is("WITH")) ie.Query = ParseSelect();
					else { ie.List = new List<Expr>(); do ie.List.Add(ParseExpr()); while (AcceptSym(",")); }
					ExpectSym(")");
					e = ie;
				}
				else if (Accept("LIKE"))
				{
					var le = new LikeExpr { Operand = e, Pattern = ParseAdditive(), Not = not };
					if (Accept("ESCAPE")) le.Escape = ParseAdditive();
					e = le;
				}
				else if (Accept("BETWEEN"))
				{
					var be = new BetweenExpr { Operand = e, Not = not, Low = ParseAdditive() };
					Expect("AND");
					be.High = ParseAdditive();
					e = be;
				}
				else if (not) throw Error();
				else break;
			}
			return e;
		}

		Expr ParseAdditive()
		{
			var e = ParseMultiplicative();
			while (Cur.Kind == TokenKind.Symbol && (Cur.Text == "+" || Cur.Text == "-" || Cur.Text == "&" || Cur.Text == "|" || Cur.Text == "^"))
			{
				var op = Next().Text;
				e = new BinaryExpr { Op = op, Left = e, Right = ParseMultiplicative() };
			}
			return e;
		}

		Expr ParseMultiplicative()
		{
			var e = ParseUnary();
			while (Cur.Kind == TokenKind.Symbol && (Cur.Text == "*" || Cur.Text == "/" || Cur.Text == "%"))
			{
				var op = Next().Text;
				e = new BinaryExpr { Op = op, Left = e, Right = ParseUnary() };
			}
			return e;
		}

		Expr ParseUnary()
		{
			if (Cur.IsSymbol("-"))
			{
				Next();
				var o = ParseUnary();
				var lit = o as LiteralExpr;
				if (lit != null && lit.Value is long) return new LiteralExpr { Value = -(long)lit.Value, Type = lit.Type };
				if (lit != null && lit.Value is decimal) return new LiteralExpr { Value = -(decimal)lit.Value, Type = lit.Type };
				if (lit != null && lit.Value is double) return new LiteralExpr { Value = -(double)lit.Value, Type = lit.Type };
				return new UnaryExpr { Op = "-", Operand = o };
			}
			if (Cur.IsSymbol("+")) { Next(); return ParseUnary(); }
			if (Cur.IsSymbol("~")) { Next(); return new UnaryExpr { Op = "~", Operand = ParseUnary() }; }
			var e = ParsePrimary();
			// A COLLATE clause in an expression is consumed and its collation name dropped,
			// whereas SQL Server applies that collation to comparison and sorting.
			if (Accept("COLLATE")) Name();
			return e;
		}

		Expr ParsePrimary()
		{
			var t = Cur;
			switch (t.Kind)
			{
				case TokenKind.Number:
					{
						Next();
						var ci = CultureInfo.InvariantCulture;
						if (t.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
						{
							string h = t.Text.Substring(2); if (h.Length % 2 == 1) h = "0" + h;
							var b = new byte[h.Length / 2];
							for (int i = 0; i < b.Length; i++) b[i] = byte.Parse(h.Substring(i * 2, 2), NumberStyles.HexNumber);
							return new LiteralExpr { Value = b, Type = new SqlType(System.Data.SqlDbType.VarBinary, b.Length) };
						}
						if (t.Text.IndexOfAny(new[] { 'e', 'E' }) >= 0) return new LiteralExpr { Value = double.Parse(t.Text, ci), Type = Types.Float };
						if (t.Text.IndexOf('.') >= 0)
						{
							decimal d = decimal.Parse(t.Text, ci);
							int scale = t.Text.Length - t.Text.IndexOf('.') - 1;
							return new LiteralExpr { Value = d, Type = new SqlType(System.Data.SqlDbType.Decimal, 0, (byte)Math.Max(t.Text.Length - 1, scale), (byte)scale) };
						}
						long l;
						if (long.TryParse(t.Text, NumberStyles.None, ci, out l))
							return new LiteralExpr { Value = l, Type = l <= int.MaxValue ? Types.Int : new SqlType(System.Data.SqlDbType.Decimal, 0, (byte)t.Text.Length, 0) };
						return new LiteralExpr { Value = decimal.Parse(t.Text, ci), Type = new SqlType(System.Data.SqlDbType.Decimal, 0, 38, 0) };
					}
				case TokenKind.String:
					Next();
					return new LiteralExpr { Value = t.Text, Type = new SqlType(t.Unicode ? System.Data.SqlDbType.NVarChar : System.Data.SqlDbType.VarChar, Math.Max(1, t.Text.Length)) };
				case TokenKind.Variable:
					{
						Next();
						Expr v = new VarExpr { Name = t.Text };
						if (Cur.IsSymbol(".") && Peek(1).IsName && Peek(2).IsSymbol("("))
						{
							Next();
							return ParseMethod(v, Name());
						}
						return v;
					}
				case TokenKind.Symbol:
					if (t.Text == "(")
					{
						Next();
						if (Cur.Is("SELECT") || Cur.Is("WITH"))
						{
							var q = ParseSelect();
							ExpectSym(")");
							return new SubqueryExpr { Query = q };
						}
						var e = ParseExpr();
						ExpectSym(")");
						if (Cur.IsSymbol(".") && Peek(1).IsName && Peek(2).IsSymbol("(")) { Next(); return ParseMethod(e, Name()); }
						return e;
					}
					throw Error();
				case TokenKind.Ident:
				case TokenKind.QuotedIdent:
					break;
				default:
					throw Error();
			}
			if (t.Kind == TokenKind.Ident)
			{
				string u = t.Text.ToUpperInvariant();
				if (u == "NULL") { Next(); return new LiteralExpr { Value = null, Type = null }; }
				if (u == "CASE") return ParseCase();
				if ((u == "CAST" || u == "TRY_CAST") && Peek(1).IsSymbol("("))
				{
					Next(); Next();
					var c = new CastExpr { Operand = ParseExpr() };
					Expect("AS");
					c.Type = ParseCastType();
					ExpectSym(")");
					return c;
				}
				if ((u == "CONVERT" || u == "TRY_CONVERT") && Peek(1).IsSymbol("("))
				{
					Next(); Next();
					var c = new CastExpr { Type = ParseCastType() };
					ExpectSym(",");
					c.Operand = ParseExpr();
					if (AcceptSym(",")) c.Style = ParseExpr();
					ExpectSym(")");
					return c;
				}
				if (Reserved.Contains(u) && !(Peek(1).IsSymbol("(") && (u == "LEFT" || u == "RIGHT")) && u != "DEFAULT")
					throw Error();
			}
			var parts = new List<string> { Next().Text };
			while (Cur.IsSymbol(".") && (Peek(1).IsName))
			{
				Next();
				parts.Add(Next().Text);
			}
			if (Cur.IsSymbol("("))
			{
				string last = parts[parts.Count - 1];
				string lu = last.ToLowerInvariant();
				if (parts.Count > 1 && (lu == "value" || lu == "exist" || lu == "query" || lu == "nodes"))
					return ParseMethod(new ColumnExpr { Parts = parts.GetRange(0, parts.Count - 1).ToArray() }, last);
				Next();
				var f = new FuncExpr { Name = last.ToUpperInvariant() };
				if (AcceptSym("*")) f.Star = true;
				else if (!Cur.IsSymbol(")"))
				{
					if (Accept("DISTINCT")) f.Distinct = true; else Accept("ALL");
					if (f.Name == "DATEADD" || f.Name == "DATEDIFF" || f.Name == "DATEPART" || f.Name == "DATENAME")
					{
						// the date part is a keyword
						f.Args.Add(new LiteralExpr { Value = Name().ToLowerInvariant(), Type = Types.VarChar });
						if (AcceptSym(",")) { do f.Args.Add(ParseExpr()); while (AcceptSym(",")); }
					}
					else
						do f.Args.Add(ParseExpr()); while (AcceptSym(","));
				}
				ExpectSym(")");
				if (Accept("OVER"))
				{
					ExpectSym("(");
					f.Over = new WindowSpec();
					if (Accept("PARTITION")) { Expect("BY"); do f.Over.PartitionBy.Add(ParseExpr()); while (AcceptSym(",")); }
					// The window takes only PARTITION BY and ORDER BY; a ROWS or RANGE frame,
					// valid in SQL Server, fails the closing-parenthesis check that follows.
					if (Accept("ORDER")) { Expect("BY"); f.Over.OrderBy = ParseOrderList(); }
					ExpectSym(")");
				}
				return f;
			}
			if (parts.Count == 1 && t.Kind == TokenKind.Ident)
			{
				string u = parts[0].ToUpperInvariant();
				if (u == "CURRENT_TIMESTAMP") return new FuncExpr { Name = "GETDATE" };
				if (u == "DEFAULT") return new FuncExpr { Name = "__default" };
			}
			return new ColumnExpr { Parts = parts.ToArray() };
		}

		Expr ParseMethod(Expr target, string method)
		{
			var m = new MethodExpr { Target = target, Method = method.ToLowerInvariant() };
			ExpectSym("(");
			if (!Cur.IsSymbol(")")) { do m.Args.Add(ParseExpr()); while (AcceptSym(",")); }
			ExpectSym(")");
			return m;
		}

		Expr ParseCase()
		{
			Expect("CASE");
			var c = new CaseExpr();
			if (!Cur.Is("WHEN")) c.Operand = ParseExpr();
			while (Accept("WHEN"))
			{
				var w = ParseExpr();
				Expect("THEN");
				c.Whens.Add(new[] { w, ParseExpr() });
			}
			if (Accept("ELSE")) c.Else = ParseExpr();
			Expect("END");
			return c;
		}
		#endregion
	}

	static class ParserExtensions
	{
		/// <summary>Runs an action and gives the object back (for consuming a token inside an expression).</summary>
		public static T Also<T>(this T o, Func<Token> a) { a(); return o; }
	}
}
