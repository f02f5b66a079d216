// Stand-in for SQL Server (not the real product): the T-SQL engine over SQLite.
// SKELETON: signatures fixed by the contract with TdsServer; the engine helper fills them in.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	/// <summary>The databases of one server: one SQLite file per catalog in the data folder.</summary>
	public sealed class Engine : IDisposable
	{
		public Engine(string dataFolder) { DataFolder = dataFolder; }

		public string DataFolder { get; private set; }

		/// <summary>A session for one client connection; database null or empty means "master".</summary>
		public Session OpenSession(string database) { return new Session(this, database); }

		public void Dispose() { }
	}

	/// <summary>
	/// One client connection's state: current database, open transaction, table variables. All SMP
	/// streams of a MARS connection share one session; the TDS side calls it one request at a time.
	/// Errors are thrown as SqlServerException (what was sent to the sink before stays sent).
	/// </summary>
	public sealed class Session : IDisposable
	{
		internal Session(Engine engine, string database) { }

		/// <summary>The current catalog (changed by USE; the TDS side reports a change with ENVCHANGE).</summary>
		public string Database { get; private set; }

		/// <summary>A SQL batch, or sp_executesql's statement with its typed parameters.</summary>
		public void ExecuteBatch(string sql, IList<Parameter> parameters, IResultSink sink) { throw new NotImplementedException(); }

		/// <summary>A stored procedure called by RPC; return status and OUTPUT values go to the sink.</summary>
		public void ExecuteProcedure(string name, IList<Parameter> parameters, IResultSink sink) { throw new NotImplementedException(); }

		/// <summary>The open transaction's descriptor, 0 when none (the TDS side sends ENVCHANGE when it changes).</summary>
		public long TransactionDescriptor { get; private set; }

		/// <summary>Transaction-manager requests.</summary>
		public void BeginTransaction() { throw new NotImplementedException(); }
		public void CommitTransaction() { throw new NotImplementedException(); }
		public void RollbackTransaction() { throw new NotImplementedException(); }

		public void Dispose() { }
	}
}
