// Stand-in for SQL Server (not the real product): the syntax tree of T-SQL batches.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	#region Expressions
	abstract class Expr { }
	sealed class LiteralExpr : Expr { public object Value; public SqlType Type; }
	sealed class ColumnExpr : Expr { public string[] Parts; public string Name { get { return Parts[Parts.Length - 1]; } } }
	sealed class StarExpr : Expr { public string Qualifier; }
	sealed class VarExpr : Expr { public string Name; }
	sealed class UnaryExpr : Expr { public string Op; public Expr Operand; }
	sealed class BinaryExpr : Expr { public string Op; public Expr Left, Right; }
	sealed class FuncExpr : Expr { public string Name; public List<Expr> Args = new List<Expr>(); public bool Distinct, Star; public WindowSpec Over; }
	sealed class WindowSpec { public List<Expr> PartitionBy = new List<Expr>(); public List<OrderItem> OrderBy = new List<OrderItem>(); }
	sealed class CaseExpr : Expr { public Expr Operand; public List<Expr[]> Whens = new List<Expr[]>(); public Expr Else; }
	sealed class CastExpr : Expr { public SqlType Type; public Expr Operand; public Expr Style; }
	sealed class SubqueryExpr : Expr { public SelectStmt Query; }
	sealed class ExistsExpr : Expr { public SelectStmt Query; }
	sealed class InExpr : Expr { public Expr Operand; public List<Expr> List; public SelectStmt Query; public bool Not; }
	sealed class BetweenExpr : Expr { public Expr Operand, Low, High; public bool Not; }
	sealed class LikeExpr : Expr { public Expr Operand, Pattern, Escape; public bool Not; }
	sealed class IsNullExpr : Expr { public Expr Operand; public bool Not; }
	/// <summary>An xml type method: x.value(path, type), x.exist(path), x.query(path).</summary>
	sealed class MethodExpr : Expr { public Expr Target; public string Method; public List<Expr> Args = new List<Expr>(); }
	#endregion

	#region Queries
	sealed class SelectStmt
	{
		public List<Cte> With;
		public QueryExpr Body;
		public List<OrderItem> OrderBy;
		public Expr Offset, Fetch;
		public ForXml ForXml;
	}
	sealed class Cte { public string Name; public List<string> Columns; public SelectStmt Query; }
	abstract class QueryExpr { }
	sealed class SelectCore : QueryExpr
	{
		public bool Distinct;
		public Expr Top; public bool TopPercent;
		public List<SelectItem> Items = new List<SelectItem>();
		public NamedTable Into;
		public List<TableSource> From = new List<TableSource>();
		public Expr Where;
		public List<Expr> GroupBy;
		public Expr Having;
	}
	sealed class SetOpQuery : QueryExpr { public string Op; public QueryExpr Left, Right; }
	sealed class SelectItem { public Expr Expr; public string Alias; public string AssignVar; public string AssignOp; }
	sealed class OrderItem { public Expr Expr; public bool Desc; }
	sealed class ForXml { public string Mode; public string ElementName; public bool Type, Elements; public string Root; }

	abstract class TableSource { public string Alias; }
	sealed class NamedTable : TableSource { public string Name; public string Schema; }
	sealed class VarTable : TableSource { public string Var; }
	sealed class DerivedTable : TableSource { public SelectStmt Query; public List<string> Columns; }
	sealed class NodesTable : TableSource { public Expr Target; public string Path; public string Column; }
	sealed class ValuesTable : TableSource { public List<List<Expr>> Rows; public List<string> Columns; }
	sealed class JoinSource : TableSource { public string Kind; public TableSource Left, Right; public Expr On; }
	#endregion

	#region Statements
	abstract class Stmt { public int Line; }
	sealed class SelectStatement : Stmt { public SelectStmt Query; }
	sealed class OutputClause { public List<SelectItem> Items = new List<SelectItem>(); public TableSource Into; public List<string> IntoColumns; }
	sealed class InsertStmt : Stmt
	{
		public List<Cte> With;
		public TableSource Target;
		public List<string> Columns;
		public List<List<Expr>> Values;
		public SelectStmt Select;
		public ExecStmt Exec;
		public bool DefaultValues;
		public OutputClause Output;
	}
	sealed class SetClause { public string[] Column; public string Var; public string Op; public Expr Value; }
	sealed class UpdateStmt : Stmt
	{
		public List<Cte> With;
		public TableSource Target; public Expr Top;
		public List<SetClause> Sets = new List<SetClause>();
		public List<TableSource> From; public Expr Where;
		public OutputClause Output;
	}
	sealed class DeleteStmt : Stmt
	{
		public List<Cte> With;
		public TableSource Target; public Expr Top;
		public List<TableSource> From; public Expr Where;
		public OutputClause Output;
	}
	sealed class ColumnDef
	{
		/// <summary>
		/// An identity column's Seed is 1 unless set, as in SQL Server, where IDENTITY with no
		/// arguments starts at 1. This node keeps no increment, which SQL Server takes as the
		/// second argument of IDENTITY(seed, increment).
		/// </summary>
		public string Name; public SqlType Type; public bool? Nullable; public bool Identity; public long Seed = 1;
		public Expr Default; public bool PrimaryKey, Unique; public string Collate;
	}
	sealed class TableConstraint { public string Name; public string Kind; public List<string> Columns = new List<string>(); }
	sealed class TableDef { public List<ColumnDef> Columns = new List<ColumnDef>(); public List<TableConstraint> Constraints = new List<TableConstraint>(); }
	sealed class VarDecl { public string Name; public SqlType Type; public Expr Init; public TableDef Table; }
	sealed class DeclareStmt : Stmt { public List<VarDecl> Vars = new List<VarDecl>(); }
	sealed class SetVarStmt : Stmt { public string Var; public string Op; public Expr Value; }
	sealed class NoopStmt : Stmt { public string What; }
	sealed class IfStmt : Stmt { public Expr Cond; public Stmt Then, Else; }
	sealed class WhileStmt : Stmt { public Expr Cond; public Stmt Body; }
	sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
	sealed class BreakStmt : Stmt { }
	sealed class ContinueStmt : Stmt { }
	sealed class ReturnStmt : Stmt { public Expr Value; }
	sealed class ExecArg { public string Name; public Expr Value; public bool Output, Default; }
	sealed class ExecStmt : Stmt { public string ReturnVar; public string Proc; public List<ExecArg> Args = new List<ExecArg>(); public Expr Dynamic; }
	sealed class PrintStmt : Stmt { public Expr Value; }
	sealed class RaiserrorStmt : Stmt { public List<Expr> Args = new List<Expr>(); public bool Throw; }
	sealed class TranStmt : Stmt { public string Kind; public string Name; }
	sealed class ProcParam { public string Name; public SqlType Type; public Expr Default; public bool Output; }
	sealed class CreateProcStmt : Stmt
	{
		public string Name; public bool Alter; public List<ProcParam> Params = new List<ProcParam>(); public List<Stmt> Body; public string Text;
		public string TriggerTable; public List<string> Events;   // a trigger: its table and INSERT/UPDATE/DELETE
	}
	sealed class CreateTableStmt : Stmt { public NamedTable Table; public TableDef Def; }
	sealed class AlterTableStmt : Stmt
	{
		public NamedTable Table; public List<ColumnDef> Add = new List<ColumnDef>(); public List<string> DropColumns = new List<string>();
		public List<TableConstraint> AddConstraints = new List<TableConstraint>(); public ColumnDef AlterColumn;
	}
	sealed class DropStmt : Stmt { public string Kind; public List<NamedTable> Names = new List<NamedTable>(); public bool IfExists; }
	sealed class CreateIndexStmt : Stmt { public string Name; public NamedTable Table; public bool Unique; public List<OrderItem> Columns = new List<OrderItem>(); }
	sealed class TruncateStmt : Stmt { public NamedTable Table; }
	sealed class UseStmt : Stmt { public string Database; }
	sealed class CreateDatabaseStmt : Stmt { public string Name; public bool Drop; }
	#endregion
}
