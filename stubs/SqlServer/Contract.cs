// Stand-in for SQL Server (not the real product): the contract between the TDS protocol side
// (TdsServer) and the T-SQL engine over SQLite (Engine, Session).
using System;
using System.Collections.Generic;
using System.Data;

namespace SqlServerStandIn
{
	/// <summary>A SQL Server type: SqlDbType, with length (characters or bytes, -1 for max), precision and scale.</summary>
	public sealed class SqlType
	{
		public SqlDbType DbType;
		public int Length;
		public byte Precision;
		public byte Scale;

		public SqlType(SqlDbType dbType, int length = 0, byte precision = 0, byte scale = 0)
		{
			DbType = dbType;
			Length = length;
			Precision = precision;
			Scale = scale;
		}
	}

	/// <summary>A column of a result set, typed as SQL Server would type it.</summary>
	public sealed class ResultColumn
	{
		public string Name;
		public SqlType Type;
		public bool Nullable = true;
	}

	/// <summary>
	/// A parameter of sp_executesql or of a procedure call. Name keeps its '@' (null for a positional
	/// procedure argument). Value is a CLR value of the type (int, long, short, byte, bool, string,
	/// DateTime, double, float, decimal, byte[], Guid) or DBNull.Value.
	/// </summary>
	public sealed class Parameter
	{
		public string Name;
		public SqlType Type;
		public object Value;
		public bool IsOutput;
	}

	/// <summary>An error as SQL Server reports it: number, severity class, state and message.</summary>
	public class SqlServerException : Exception
	{
		public int Number;
		public byte Class;
		public byte State;
		public string Procedure;
		public int LineNumber;

		public SqlServerException(int number, string message, byte @class = 16, byte state = 1)
			: base(message)
		{
			Number = number;
			Class = @class;
			State = state;
		}
	}

	/// <summary>
	/// Where the engine sends what a request yields, in order; the TDS side turns each call into tokens.
	/// </summary>
	public interface IResultSink
	{
		/// <summary>Starts a result set (COLMETADATA).</summary>
		void Columns(IList<ResultColumn> columns);
		/// <summary>One row of the current result set, values in column order.</summary>
		void Row(object[] values);
		/// <summary>Ends a statement: a result set (rowCount = its rows) or a DML statement (rows affected); null when no count applies.</summary>
		void Done(long? rowCount, bool inProcedure);
		/// <summary>An informational message (PRINT, severity up to 10).</summary>
		void Info(int number, string message);
		/// <summary>The return status of a procedure called by RPC.</summary>
		void ReturnStatus(int value);
		/// <summary>The value of an OUTPUT parameter of a procedure called by RPC, after ReturnStatus.</summary>
		void ReturnValue(Parameter parameter);
	}
}
