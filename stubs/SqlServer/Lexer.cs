// Stand-in for SQL Server (not the real product): the T-SQL tokenizer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
	enum TokenKind { Ident, QuotedIdent, String, Number, Variable, Symbol, End }

	sealed class Token
	{
		public TokenKind Kind;
		public string Text;    // identifier/variable name (without brackets), string value, number text, symbol
		public bool Unicode;   // N'...'
		public int Pos;        // offset in the source
		public int Line;

		public bool Is(string word) { return (Kind == TokenKind.Ident) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
		public bool IsSymbol(string s) { return Kind == TokenKind.Symbol && Text == s; }
		public bool IsName { get { return Kind == TokenKind.Ident || Kind == TokenKind.QuotedIdent; } }
		public override string ToString() { return Text; }
	}

	static class Lexer
	{
		/// <summary>
		/// Only these two-character operators are joined; the compound assignments %=, &amp;=, ^=
		/// and |=, which SQL Server accepts, come out as two separate symbols, and the parser's SET
		/// checks then reject them.
		/// </summary>
		static readonly string[] Symbols = { "<>", "!=", "<=", ">=", "!<", "!>", "+=", "-=", "*=", "/=", "::" };

		public static List<Token> Tokenize(string sql)
		{
			var list = new List<Token>();
			int i = 0, n = sql.Length, line = 1;
			while (true)
			{
				// whitespace and comments
				while (i < n)
				{
					char c = sql[i];
					if (c == '\n') { line++; i++; }
					else if (char.IsWhiteSpace(c)) i++;
					else if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; }
					else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
					{
						int depth = 1; i += 2;
						while (i < n && depth > 0)
						{
							if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
							else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; }
							else { if (sql[i] == '\n') line++; i++; }
						}
					}
					else break;
				}
				var t = new Token { Pos = i, Line = line };
				if (i >= n) { t.Kind = TokenKind.End; t.Text = ""; list.Add(t); return list; }
				char ch = sql[i];
				if ((ch == 'N' || ch == 'n') && i + 1 < n && sql[i + 1] == '\'')
				{
					i++;
					t.Kind = TokenKind.String; t.Unicode = true; t.Text = ReadQuoted(sql, ref i, '\'', '\'', ref line);
				}
				else if (ch == '\'')
				{
					t.Kind = TokenKind.String; t.Text = ReadQuoted(sql, ref i, '\'', '\'', ref line);
				}
				else if (ch == '[')
				{
					t.Kind = TokenKind.QuotedIdent; t.Text = ReadQuoted(sql, ref i, '[', ']', ref line);
				}
				else if (ch == '"')
				{
					// Double-quoted text always becomes a quoted identifier here, while SQL Server
					// reads it as a string literal when QUOTED_IDENTIFIER is OFF.
					t.Kind = TokenKind.QuotedIdent; t.Text = ReadQuoted(sql, ref i, '"', '"', ref line);
				}
				else if (ch == '@')
				{
					int s = i; i++;
					if (i < n && sql[i] == '@') i++;
					while (i < n && IsIdentChar(sql[i])) i++;
					t.Kind = TokenKind.Variable; t.Text = sql.Substring(s, i - s);
				}
				else if (char.IsDigit(ch) || (ch == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
				{
					int s = i;
					if (ch == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
					{
						i += 2; while (i < n && Uri.IsHexDigit(sql[i])) i++;
					}
					else
					{
						while (i < n && char.IsDigit(sql[i])) i++;
						if (i < n && sql[i] == '.') { i++; while (i < n && char.IsDigit(sql[i])) i++; }
						if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || ((sql[i + 1] == '-' || sql[i + 1] == '+') && i + 2 < n && char.IsDigit(sql[i + 2]))))
						{
							i += 2; while (i < n && char.IsDigit(sql[i])) i++;
						}
					}
					t.Kind = TokenKind.Number; t.Text = sql.Substring(s, i - s);
				}
				else if (IsIdentStart(ch))
				{
					int s = i;
					while (i < n && IsIdentChar(sql[i])) i++;
					t.Kind = TokenKind.Ident; t.Text = sql.Substring(s, i - s);
				}
				else
				{
					t.Kind = TokenKind.Symbol;
					string two = i + 1 < n ? sql.Substring(i, 2) : null;
					if (two != null && Array.IndexOf(Symbols, two) >= 0) { t.Text = two; i += 2; }
					else { t.Text = ch.ToString(); i++; }
				}
				list.Add(t);
			}
		}

		static bool IsIdentStart(char c) { return char.IsLetter(c) || c == '_' || c == '#'; }
		static bool IsIdentChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@'; }

		static string ReadQuoted(string sql, ref int i, char open, char close, ref int line)
		{
			var sb = new StringBuilder();
			i++;
			while (true)
			{
				if (i >= sql.Length)
					throw new SqlServerException(105, "Unclosed quotation mark after the character string '" + sb + "'.");
				char c = sql[i];
				if (c == close)
				{
					if (i + 1 < sql.Length && sql[i + 1] == close) { sb.Append(close); i += 2; continue; }
					i++;
					return sb.ToString();
				}
				if (c == '\n') line++;
				sb.Append(c); i++;
			}
		}
	}
}
