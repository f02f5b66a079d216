/*
 * Wraps a SqlConnection in a DbConnection subclass, forwarding most members to the inner
 * connection while adding a readiness check, a fallback connection string and a per-instance
 * ObjectID. Open fills an empty connection string from BXSqlManager.DefaultConnectionString before
 * opening. The transaction methods and ChangeDatabase first run CheckConnectionReady, which waits
 * out a connecting state, closes a broken connection and opens a closed one; if the connection is
 * not open afterwards, they return null or do nothing. CreateCommand returns a BXSqlCommand tied
 * to this wrapper, while CreateDbCommand returns a plain command from the inner connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Threading;
using System.Collections;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Специализированный объект доступа к SQL серверу
	/// Ограничения: не реализован интерфейс ICloneable
	/// </summary>
	public class BXSqlConnection : DbConnection
	{
		/// <summary>
		/// The inner connection. Dispose sets it to null, after which members that use it throw
		/// NullReferenceException.
		/// </summary>
		private SqlConnection _connection;
		/// <summary>
		/// A counter shared by all instances. Each constructor increments it atomically, so every
		/// wrapper gets its own ObjectID, starting at 1.
		/// </summary>
		private static int _objectTypeCount; // Static objects share this variable
		internal readonly int ObjectID;
		/// <summary>
		/// Позволяет напрямую задать внутренний объект
		/// </summary>
		#region public SqlConnection Connection { get; set; }
		public SqlConnection Connection
		{
			get { return _connection; }
			set { _connection = value; }
		}
		#endregion

		/// <summary>
		/// The public constructors and the explicit cast all pass through here, so each instance
		/// gets an ObjectID and a non-null inner connection.
		/// </summary>
		private BXSqlConnection(SqlConnection conn)
		{
			if (conn == null)
				throw new ArgumentNullException("conn");

			ObjectID = Interlocked.Increment(ref _objectTypeCount);
			Connection = conn;
		}

		#region public BXSqlConnection()
		public BXSqlConnection()
			: this(new SqlConnection())
		{
		}
		#endregion
		#region public BXSqlConnection(string connectionString)
		/// <summary>
		/// Chains to the parameterless constructor first, so the inner SqlConnection exists before
		/// the string is assigned to it.
		/// </summary>
		public BXSqlConnection(string connectionString)
			: this()
		{
			Connection.ConnectionString = connectionString;
		}
		#endregion
		#region public static string DumpOpenConnections()
		public static string DumpOpenConnections()
		{
			// Returns a localized message from the "main" module looked up by key; no connections
			// are inspected.
			return Services.BXLoc.GetModuleMessage("main", "SqlConnection.Message.IsNotDebugMode");
		}
		#endregion

		#region public static explicit operator BXSqlConnection(SqlConnection connection)
		public static explicit operator BXSqlConnection(SqlConnection connection)
		{
			// Wraps the given connection itself; a null argument throws ArgumentNullException from
			// the private constructor.
			return new BXSqlConnection(connection);
		}
		#endregion

		#region public BXSqlConnection SqlFormat(object arg0)...
		public BXSqlConnection SqlFormat(object arg0)
		{
			// These short overloads pack their arguments into a new array for the params version.
			return SqlFormat(new object[] { arg0 });
		}

		public BXSqlConnection SqlFormat(object arg0, object arg1)
		{
			return SqlFormat(new object[] { arg0, arg1 });
		}

		public BXSqlConnection SqlFormat(object arg0, object arg1, object arg2)
		{
			return SqlFormat(new object[] { arg0, arg1, arg2 });
		}

		/// <summary>
		/// Treats the current connection string as a composite format string and fills in the
		/// arguments, doubling single quotes in each argument's text first: "Database={0}" with a'b
		/// becomes "Database=a''b". The args array is changed in place, so every non-null entry
		/// ends up as a string. Nothing happens when the string is empty, and the method returns
		/// this so calls can be chained.
		/// </summary>
		public BXSqlConnection SqlFormat(params object[] args)
		{
			if (Connection != null && !string.IsNullOrEmpty(ConnectionString))
			{
				for (int i = 0; i < args.Length; ++i)
				{
					if (args[i] != null)
					{
						string str = args[i].ToString();
						if (str != null)
							args[i] = str.Replace("'", "''");
					}
				}

				ConnectionString = string.Format(ConnectionString, args);
			}

			return this;
		}
		#endregion

		#region public bool CheckConnectionReady()
		public bool CheckConnectionReady()
		{
			// Polls up to 100 times at 10 ms, about one second, while the Connecting flag is set;
			// if it is still connecting, the method returns false.
			for (int i = 0; i < 100 && (State & ConnectionState.Connecting) != 0; ++i)
				Thread.Sleep(10);

			if ((State & ConnectionState.Connecting) != 0)
				return false;

			// Open requires a closed connection, so a broken one is closed first.
			if ((State & ConnectionState.Broken) != 0)
				Close();

			if ((State & ConnectionState.Open) == 0)
			{
				Open();

				for (int i = 0; i < 100 && (State & ConnectionState.Connecting) != 0; ++i)
					Thread.Sleep(10);

				if ((State & ConnectionState.Connecting) != 0)
					return false;
			}

			// Only a state of exactly Open counts as ready; any extra flag gives false.
			return (State == ConnectionState.Open);
		}
		#endregion

		#region protected virtual void CheckConnectionSettings()
		protected virtual void CheckConnectionSettings()
		{
			// Only an empty string is replaced; an explicit connection string is kept. The method
			// is virtual, so subclasses can supply another fallback.
			if (string.IsNullOrEmpty(Connection.ConnectionString))
				Connection.ConnectionString = BXSqlManager.DefaultConnectionString;
		}
		#endregion

		#region protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			// DbConnection.BeginTransaction routes here. This returns the inner SqlTransaction
			// rather than a BXSqlTransaction, or null when the connection cannot be made ready.
			if (!this.CheckConnectionReady())
				return null;

			return this.Connection.BeginTransaction(isolationLevel);
		}
		#endregion
		#region public BXSqlTransaction BeginTransaction()...
		public BXSqlTransaction BeginTransaction()
		{
			// The overload called below checks readiness again and finds the connection already
			// open.
			if (!this.CheckConnectionReady())
				return null;

			return BeginTransaction(BXSqlManager.DefaultTransactionIsolationLevel, null);
		}

		public BXSqlTransaction BeginTransaction(IsolationLevel iso)
		{
			return BeginTransaction(iso, null);
		}

		public BXSqlTransaction BeginTransaction(string transactionName)
		{
			return BeginTransaction(BXSqlManager.DefaultTransactionIsolationLevel, transactionName);
		}

		public BXSqlTransaction BeginTransaction(IsolationLevel iso, string transactionName)
		{
			if (!this.CheckConnectionReady())
				return null;

			return new BXSqlTransaction(this.Connection.BeginTransaction(iso, transactionName), true);
		}
		#endregion

		#region public override void ChangeDatabase(string databaseName)
		public override void ChangeDatabase(string databaseName)
		{
			// If the connection cannot be made ready, the database is left unchanged without an
			// error.
			if (this.CheckConnectionReady())
				Connection.ChangeDatabase(databaseName);
		}
		#endregion

		#region public override void Close()
		/// <summary>
		/// Closes the inner connection but keeps it, so this wrapper can be opened again.
		/// Calling Close twice does nothing more.
		/// </summary>
		public override void Close()
		{
			this._connection.Close();
		}
		#endregion

		#region public BXSqlCommand CreateCommand()
		public BXSqlCommand CreateCommand()
		{
			// Passes null and this wrapper to BXSqlCommand, unlike CreateDbCommand, which returns
			// a SqlCommand from the inner connection.
			return new BXSqlCommand(null, this);
		}
		#endregion

		#region public static void ChangePassword(string connectionString, string newPassword)
		public static void ChangePassword(String connectionString, String newPassword)
		{
			SqlConnection.ChangePassword(connectionString, newPassword);
		}
		#endregion
		#region public static void ClearAllPools()
		public static void ClearAllPools()
		{
			SqlConnection.ClearAllPools();
		}
		#endregion
		#region public static void ClearPool(BXSqlConnection connection)
		public static void ClearPool(BXSqlConnection connection)
		{
			// A null wrapper is ignored; otherwise the pool of its inner connection is cleared.
			if (connection != null)
				SqlConnection.ClearPool(connection.Connection);
		}
		#endregion

		#region public override DataTable GetSchema()...
		public override DataTable GetSchema()
		{
			// With no argument, the method lists the metadata collections the provider offers.
			return GetSchema(DbMetaDataCollectionNames.MetaDataCollections, null);
		}

		public override DataTable GetSchema(string collectionName)
		{
			return GetSchema(collectionName, null);
		}

		public override DataTable GetSchema(string collectionName, string[] restrictionValues)
		{
			return this.Connection.GetSchema(collectionName, restrictionValues);
		}
		#endregion

		#region public override string ConnectionString { get; set; }
		public override string ConnectionString
		{
			get
			{
				return Connection.ConnectionString;
			}
			set
			{
				Connection.ConnectionString = value;
			}
		}
		#endregion

		#region protected override DbCommand CreateDbCommand()
		protected override DbCommand CreateDbCommand()
		{
			return Connection.CreateCommand();
		}
		#endregion

		#region public IDictionary RetrieveStatistics()
		public IDictionary RetrieveStatistics()
		{
			return Connection.RetrieveStatistics();
		}
		#endregion
		#region public void ResetStatistics()
		public void ResetStatistics()
		{
			Connection.ResetStatistics();
		}
		#endregion

		#region public override string DataSource { get; }
		public override string DataSource
		{
			get
			{
				return Connection.DataSource;
			}
		}
		#endregion

		#region public override string Database { get; }
		public override string Database
		{
			get
			{
				return Connection.Database;
			}
		}
		#endregion

		#region public override void Open()
		public override void Open()
		{
			// The fallback string is set first, so a wrapper built without a connection string
			// opens with BXSqlManager's default.
			CheckConnectionSettings();
			Connection.Open();
		}
		#endregion

		#region public override string ServerVersion { get; }
		public override string ServerVersion
		{
			get
			{
				return this.Connection.ServerVersion;
			}
		}
		#endregion
		#region public override ConnectionState State { get; }
		public override ConnectionState State
		{
			get
			{
				// CheckConnectionReady reads this as a set of flags and tests Connecting, Broken
				// and Open with bit masks.
				return Connection.State;
			}
		}
		#endregion
		#region public bool StatisticsEnabled { get; set; }
		public bool StatisticsEnabled
		{
			get
			{
				return Connection.StatisticsEnabled;
			}
			set
			{
				Connection.StatisticsEnabled = value;
			}
		}
		#endregion
		#region protected override void Dispose(bool disposing)
		protected override void Dispose(bool disposing)
		{
			// The inner connection is disposed only on an explicit Dispose, not from a finalizer.
			// Clearing the field makes a second Dispose skip it.
			if (disposing && this._connection != null)
			{
				this._connection.Dispose();
				this._connection = null;
			}
			base.Dispose(disposing);
		}
		#endregion
	}
}
