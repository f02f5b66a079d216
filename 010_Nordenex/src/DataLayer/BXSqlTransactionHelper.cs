/*
 * Holds a connection and transaction for one unit of work, borrowing a supplied or ambient
 * transaction or opening its own. CreateCommand enlists commands in it. Commit and Dispose act
 * only on a transaction this helper opened, leaving borrowed ones to their owner.
 */
using System;

namespace Nordenex.DataLayer
{
	public class BXSqlTransactionHelper : IDisposable
	{
		private bool disposed;
		private bool own;

		private BXSqlConnection conn;
		private BXSqlTransaction trans;

		public BXSqlConnection Connection
		{
			get
			{
				return this.conn;
			}
		}

		public BXSqlTransaction Transaction
		{
			get
			{
				return this.trans;
			}
		}

		public BXSqlTransactionHelper(BXSqlTransaction trans)
			: this(trans != null ? trans.Connection : null, trans, false)
		{
		}

		public BXSqlTransactionHelper(BXSqlTransaction trans, bool dontCreateOwnTransaction)
			: this(trans != null ? trans.Connection : null, trans, dontCreateOwnTransaction)
		{
		}

		public BXSqlTransactionHelper(BXSqlConnection conn, BXSqlTransaction trans)
			: this(conn, trans, false)
		{
		}

		public BXSqlTransactionHelper(BXSqlConnection conn, BXSqlTransaction trans, bool dontCreateOwnTransaction)
		{
			// A connection without a transaction, or a transaction without a connection, is
			// rejected.
			if ((conn == null && trans != null) || (conn != null && trans == null))
			{
				throw new ArgumentException(Services.BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));
			}

			if (conn == null)
			{
				// try to use entity trans
				if ((trans = BXSqlTransaction.Current) != null)
				{
					conn = trans.Connection;
				}
			}

			if (conn == null)
			{
				// own is set even when no transaction is created; commands then run outside one.
				own = true;
				if (!dontCreateOwnTransaction)
				{
					conn = new BXSqlConnection();
					trans = conn.BeginTransaction();
				}
			}

			this.conn = conn;
			this.trans = trans;
		}

		public BXSqlCommand CreateCommand(string text)
		{
			BXSqlCommand cmd = new BXSqlCommand(text);
			if (trans != null)
			{
				cmd.InTransaction(trans);
			}
			return cmd;
		}

		public void Commit()
		{
			if (own && trans != null)
			{
				trans.Commit();
			}
		}

		public void Dispose()
		{
			// Borrowed transactions are never closed here; repeat calls return early.
			if (disposed || !own)
			{
				return;
			}

			disposed = true;

			if (trans != null)
			{
				// The transaction is released before its connection is closed.
				trans.Dispose();
				trans = null;
			}

			if (conn != null)
			{
				conn.Close();
				conn = null;
			}
		}
	}
}
