/*
 * Wraps a SqlTransaction and keeps, per thread, a list of open transactions so that Current can
 * return the one started most recently. The public constructors open their own connection, begin
 * the transaction on it and register. The internal constructor and the explicit conversion wrap an
 * existing SqlTransaction and register only on request. Commit, both Rollback overloads and
 * Dispose remove the transaction from the list it joined; a connection is disposed only when this
 * object opened it.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Collections.Generic;

using Nordenex;
using Nordenex.DataTypes;

namespace Nordenex.DataLayer
{
	public class BXSqlTransaction : DbTransaction
	{
		static int _objectTypeCount;
		/// <summary>
		/// Unique per instance, taken from a process-wide counter with an atomic increment.
		/// </summary>
		internal readonly int ObjectID;

		/// <summary>
		/// Each thread has its own list, created on its first registration.
		/// </summary>
		[ThreadStatic]
		static List<BXSqlTransaction> openTransactions;

		void Register()
		{
			if (null == openTransactions)
				openTransactions = new List<BXSqlTransaction>();

			openTransactions.Add(this);
			// Remembering the list lets Unregister remove the entry even when it is called on
			// another thread, whose own list would not hold it.
			this.registrationPoint = openTransactions;
		}

		void Unregister()
		{
			if (null != registrationPoint)
			{
				registrationPoint.Remove(this);
				registrationPoint = null;
			}
		}

		internal BXSqlConnection connection;
		/// <summary>
		/// True only for the public constructors; the wrapping constructor leaves the connection to
		/// its owner.
		/// </summary>
		bool ownConnection = false;

		List<BXSqlTransaction> registrationPoint;

		SqlTransaction _transaction;
		internal SqlTransaction Transaction
		{
			get { return _transaction; }
		}

		internal BXSqlTransaction(SqlTransaction trans, bool register)
		{
			ObjectID = Interlocked.Increment(ref _objectTypeCount);

			_transaction = trans;
			if (null == _transaction)
				throw new InvalidOperationException("Transaction object is null");

			connection = (BXSqlConnection)trans.Connection;

			if (register)
				this.Register();
		}

		public BXSqlTransaction()
		{
			ObjectID = Interlocked.Increment(ref _objectTypeCount);

			this.ownConnection = true;
			this.connection = new BXSqlConnection();
			if (!connection.CheckConnectionReady())
				throw new InvalidOperationException("Couldn't open connection");

			_transaction = connection.Connection.BeginTransaction(BXSqlManager.DefaultTransactionIsolationLevel);
			if (null == _transaction)
				throw new InvalidOperationException("Transaction object is null");

			this.Register();
		}

		public BXSqlTransaction(IsolationLevel iso)
		{
			ObjectID = Interlocked.Increment(ref _objectTypeCount);

			this.ownConnection = true;
			this.connection = new BXSqlConnection();
			if (!connection.CheckConnectionReady())
				throw new InvalidOperationException("Couldn't open connection");

			_transaction = connection.Connection.BeginTransaction(iso);
			if (null == _transaction)
				throw new InvalidOperationException("Transaction object is null");

			this.Register();
		}

		public static explicit operator BXSqlTransaction(SqlTransaction transaction)
		{
			// Not registered, so wrapping a transaction never changes Current.
			return new BXSqlTransaction(transaction, false);
		}

		protected override void Dispose(bool disposing)
		{
			// Runs before the disposing check, so the entry is dropped even when disposing is
			// false.
			this.Unregister();

			if (disposing)
			{
				if (null != _transaction)
				{
					_transaction.Dispose();
					_transaction = null;
				}

				if (ownConnection && null != connection)
				{
					connection.Dispose();
					connection = null;
				}
			}

			base.Dispose(disposing);
		}

		public override void Commit()
		{
			_transaction.Commit();
			this.Unregister();
		}

		protected override DbConnection DbConnection
		{
			get { return _transaction.Connection; }
		}

		public BXSqlConnection Connection
		{
			get { return connection; }
		}

		public override IsolationLevel IsolationLevel
		{
			get { return _transaction.IsolationLevel; }
		}

		public override void Rollback()
		{
			_transaction.Rollback();
			this.Unregister();
		}

		public void Rollback(string transactionName)
		{
			_transaction.Rollback(transactionName);
			this.Unregister();
		}

		public void Save(string savePointName)
		{
			// A savepoint keeps the transaction open, so it stays registered.
			_transaction.Save(savePointName);
		}

		/*<summary>Возвращает активную транзакцию</summary>*/
		public static BXSqlTransaction Current
		{
			get
			{
				// Null when this thread has no open registered transaction.
				if (null == openTransactions || 0 >= openTransactions.Count)
					return null;

				return openTransactions[openTransactions.Count - 1];
			}
		}
	}
}
