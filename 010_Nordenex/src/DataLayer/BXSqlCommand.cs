/*
 * Wraps a SqlClient SqlCommand as a DbCommand, forwarding text, timeout, type, parameters and
 * execution to the inner command while tracking its own BXSqlConnection and BXSqlTransaction
 * wrappers. Before each execution, CheckConnectionReady attaches the connection and transaction to
 * the inner command, creating a connection if there is none. A connection created here, or found
 * closed, is flagged as opened for a single operation. That flag lets a transaction requested
 * through InTransaction(iso, name) start lazily, and it makes Dispose release the connection and
 * transaction. When BXSqlManager.PropagateCurrentTransaction is on, most constructors join
 * BXSqlTransaction.Current automatically. SqlExceptions are logged with the SQL text and parameter
 * values, then rethrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Класс расширяет SqlCommand
	/// </summary>
	public class BXSqlCommand : DbCommand, ICloneable
	{
        /// <summary>
        /// Set to null by Dispose. All execution and most properties forward to this object.
        /// </summary>
        private SqlCommand _sqlCommand;
        
        public SqlCommand Command
        {
            get { return _sqlCommand; }
        }

        public const UpdateRowSource DefaultUpdateRowSource = UpdateRowSource.Both;
        
        /// <summary>
        /// Переменная используется для генерирования ObjectID
        /// </summary>
        static private int _objectTypeCount;
        /// <summary>
        /// True only while the transaction was attached automatically from
        /// BXSqlTransaction.Current. Any assignment through the Transaction property clears it.
        /// </summary>
        private bool autoTransaction = false;

        /// <summary>
        /// Taken from a counter shared by all instances and incremented atomically, so the first
        /// command gets 1, the next 2, and so on; clones get their own value too.
        /// </summary>
        internal readonly int ObjectID;

        private BXSqlConnection _connection;

        /// <summary>
        /// Соединение, используемое для данной команды.
        /// </summary>
        /// <value>Используемое соединение</value>
        public BXSqlConnection Connection
        {
            get 
            {
                return _connection; 
            }
            set
            {
                // A transaction joined automatically is dropped when the command is moved to a
                // different non-null connection; a transaction set explicitly is kept. This setter
                // does not touch the inner SqlCommand, which gets the connection in
                // WantConnectionNow or through the DbConnection setter.
                if (this.autoTransaction &&
                    ( value != null && this.Transaction != null && !object.ReferenceEquals(this.Transaction.Connection, value)))
                {
                    this.Transaction = null;
                }
                _connection = value;
            }
        }

        private BXSqlTransaction _transaction;
        /// <summary>
        /// Транзакция, в которой выполняется команда.
        /// </summary>
        /// <value>Текущая транзакция.</value>
        public BXSqlTransaction Transaction
        {
            get 
            {
                return _transaction; 
            }
            set
            {
                // Every assignment, including the internal ones, clears autoTransaction. Code that
                // wants the auto flag must set it after assigning, as the constructors do.
                this.autoTransaction = false;
                _transaction = value;
            }
        }

        /// <summary>
        /// These three fields hold a transaction request recorded by InTransaction(iso, name) until
        /// CheckConnectionReady consumes it.
        /// </summary>
        private IsolationLevel _transIsoLevel = IsolationLevel.Unspecified;
        private string _transName = string.Empty;
        private bool _wantStartInTransaction;

        /// <summary>
        /// When setTransaction is true and propagation is enabled, the command joins the current
        /// transaction and takes its connection. Constructors that receive a connection pass false
        /// and decide about joining themselves.
        /// </summary>
        private BXSqlCommand(bool setTransaction)
        {
            this.ObjectID = Interlocked.Increment(ref _objectTypeCount);

            _sqlCommand = new SqlCommand();
            _sqlCommand.CommandTimeout = BXSqlManager.DefaultCommandTimeout;
            _sqlCommand.UpdatedRowSource = UpdateRowSource.Both;

            //Automatically set InTransaction settings according to BXSqlTransaction properties
            if (BXSqlManager.PropagateCurrentTransaction)
            {
                if (setTransaction && BXSqlTransaction.Current != null)
                {
                    this.InTransaction(BXSqlTransaction.Current);
                    // Set after InTransaction, because the Transaction setter called inside it
                    // resets this flag.
                    this.autoTransaction = true;
                }
            }
            
        }

        public BXSqlCommand()
            : this(true)
        {
        }

        /// <summary>
        /// Used by Clone. Connection and Transaction are shared by reference, not duplicated. The
        /// clone starts with the single-operation flag and the pending transaction request cleared,
        /// and autoTransaction is false because Transaction is assigned explicitly.
        /// </summary>
        private BXSqlCommand(BXSqlCommand from)
        {
            this.ObjectID = Interlocked.Increment(ref _objectTypeCount);
  
            _sqlCommand = new SqlCommand();
            _sqlCommand.CommandTimeout = BXSqlManager.DefaultCommandTimeout;
            _sqlCommand.UpdatedRowSource = UpdateRowSource.Both;


            this.Connection = from.Connection;
            this.Transaction = from.Transaction;
            _sqlCommand.CommandText = from.CommandText;
            _sqlCommand.CommandTimeout = from.CommandTimeout;
            _sqlCommand.CommandType = from.CommandType;
            // The inner connection and transaction are set directly because the Connection and
            // Transaction setters do not update the inner SqlCommand.
            if (from.Connection != null) _sqlCommand.Connection = from.Connection.Connection;
            _sqlCommand.DesignTimeVisible = from.DesignTimeVisible;
            if (from.Transaction != null) _sqlCommand.Transaction = from.Transaction.Transaction;
            _sqlCommand.UpdatedRowSource = from.UpdatedRowSource;
            SqlParameterCollection parameters = _sqlCommand.Parameters;
            foreach (object prmObject in from.Parameters)
            {
                ICloneable prm = prmObject as ICloneable;
                // Parameters that implement ICloneable are copied. Any other parameter object is
                // added as the same instance the source uses.
                parameters.Add(prm != null ? prm.Clone() : prmObject);
            }
        }
       
        public BXSqlCommand(string cmdText)
            : this()
        {
            this.CommandText = cmdText;
        }

        public BXSqlCommand(string cmdText, BXSqlConnection connection)
            : this(false)
        {
            this.CommandText = cmdText;
            this.Connection = connection;
            // The current transaction is joined only when it runs on this exact connection object.
            if (BXSqlManager.PropagateCurrentTransaction && BXSqlTransaction.Current != null && ReferenceEquals(BXSqlTransaction.Current.Connection, connection))
            {
                this.Transaction = BXSqlTransaction.Current;
                this.autoTransaction = true;
            }
        }

        public BXSqlCommand(string cmdText, CommandType commandType)
            : this()
        {
            this.CommandText = cmdText;
            this.CommandType = commandType;
        }

        public BXSqlCommand(string cmdText, BXSqlConnection connection, BXSqlTransaction transaction)
            : this(false)
        {
            this.CommandText = cmdText;
            this.Connection = connection;
            // Explicit assignment, so autoTransaction stays false.
            this.Transaction = transaction;
        }

        public BXSqlCommand SqlFormat(object arg0)
        {
            this.SqlFormat(new object[] { arg0 });
            return this;
        }

        public BXSqlCommand SqlFormat(object arg0, object arg1)
        {
            this.SqlFormat(new object[] { arg0, arg1 });
            return this;
        }

        public BXSqlCommand SqlFormat(object arg0, object arg1, object arg2)
        {
            this.SqlFormat(new object[] { arg0, arg1, arg2 });
            return this;
        }

        /// <summary>
        /// Fills the {n} placeholders in CommandText with string.Format, first doubling single
        /// quotes in each non-null argument's ToString. For example, text "WHERE Name = '{0}'" with
        /// argument O'Brien becomes "WHERE Name = 'O''Brien'". The args array is rewritten in
        /// place. Null arguments format as empty text. Literal braces in the command text must be
        /// written as {{ and }}. If CommandText is null or empty, nothing is changed.
        /// </summary>
        public BXSqlCommand SqlFormat(params object[] args)
        {
            if (_sqlCommand != null && !string.IsNullOrEmpty(CommandText))
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] != null)
                    {
                        string arg = args[i].ToString();
                        if (arg != null)
                            args[i] = arg.Replace("'", "''");
                    }
                }
                this.CommandText = string.Format(CommandText, args);
            }            
            return this;
        }

        public BXSqlCommand InTransaction()
        {
            return this.InTransaction(IsolationLevel.Unspecified, null);
        }

        public BXSqlCommand InTransaction(IsolationLevel iso)
        {
            return this.InTransaction(iso, null);
        }

        public BXSqlCommand InTransaction(string transactionName)
        {
            return this.InTransaction(IsolationLevel.Unspecified, transactionName);
        }

        /// <summary>
        /// Only records the request. CheckConnectionReady starts the transaction, and only when
        /// this command opened the connection for a single operation; with a connection that was
        /// already open, the request has no effect.
        /// </summary>
        public BXSqlCommand InTransaction(IsolationLevel iso, string transactionName)
        {
            _wantStartInTransaction = true;
            _transName = transactionName;
            _transIsoLevel = iso;

            return this;
        }

        /// <summary>
        /// A null transaction is a no-op. Otherwise the command adopts the transaction and its
        /// connection. A connection this command had opened for a single operation is disposed
        /// first, and any pending InTransaction request is discarded. The inner SqlCommand picks up
        /// the new connection in WantConnectionNow.
        /// </summary>
        public BXSqlCommand InTransaction(BXSqlTransaction tran)
        {
            if (tran == null)
            {
                return this;
            }

            this.Transaction = tran;

            if (_connection != null && _openedForSingleOperation)
            {
                _connection.Dispose();
            }
            _openedForSingleOperation = false;
            _wantStartInTransaction = false;
            _connection = tran.connection;

            return this;
        }

        private bool _openedForSingleOperation;

        private bool OpenedForSingleOperation
        {
            get { return _openedForSingleOperation; }
            set { _openedForSingleOperation = value; }
        }

        /// <summary>
        /// Creates a BXSqlConnection when there is none and marks it as owned for this operation. A
        /// closed existing connection is marked the same way, so Dispose will release it. The
        /// method then copies the wrapped connection and transaction into the inner SqlCommand; it
        /// does not open the connection itself.
        /// </summary>
        public virtual void WantConnectionNow()
        {
            if (this.Connection == null)
            {
                this.Connection = new BXSqlConnection();
                _openedForSingleOperation = true;
            }
            else if (this.Connection.State == ConnectionState.Closed)
            {
                _openedForSingleOperation = true;
            }

            _sqlCommand.Connection = this.Connection.Connection;

            if (Transaction != null)
            {
                _sqlCommand.Transaction = this.Transaction.Transaction;
            }
        }

        /// <summary>
        /// With stateCheck false, this only attaches the connection and reports ready.
        /// </summary>
        protected virtual bool CheckConnectionReady(bool stateCheck)
        {
            this.WantConnectionNow();

            if (!stateCheck)
                return true;

            bool result = this.Connection.CheckConnectionReady();
            // A requested transaction is begun here only on a connection this command owns, using
            // the isolation level and name stored by InTransaction. The request is then cleared so
            // that it is not started twice.
            if (result && this._openedForSingleOperation && this._wantStartInTransaction)
            {
                this.Transaction = this.Connection.BeginTransaction(this._transIsoLevel, this._transName);
                _sqlCommand.Transaction = this.Transaction.Transaction;
                this._wantStartInTransaction = false;
            }
            return result;
        }

        #region Implementation of DbCommand

        public override void Cancel()
        {
            _sqlCommand.Cancel();
        }

        public override string CommandText
        {
            get
            {
                return _sqlCommand.CommandText;
            }
            set
            {
                _sqlCommand.CommandText = value;
            }
        }

        public override int CommandTimeout
        {
            get
            {
                return _sqlCommand.CommandTimeout; 
            }
            set
            {
                _sqlCommand.CommandTimeout = value;
            }
        }

        public override CommandType CommandType
        {
            get
            {
                return _sqlCommand.CommandType; 
            }
            set
            {
                _sqlCommand.CommandType = value;
            }
        }

        /// <summary>
        /// Routes DbCommand.CreateParameter to the SqlParameter factory below, so the generic API
        /// also yields SqlParameter objects.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            return this.CreateParameter();
        }

        public virtual SqlParameter CreateParameter()
        {
            return new SqlParameter();
        }

        protected override DbConnection DbConnection
        {
            get
            {
                return this.Connection;
            }
            set
            {
                // A connection that is not a BXSqlConnection causes an InvalidCastException.
                // Unlike the Connection property, this setter also updates the inner command, but
                // only for a non-null connection.
                this.Connection = (BXSqlConnection)value;
                if (this.Connection != null)
                {
                    _sqlCommand.Connection = this.Connection.Connection;
                }
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get
            {
                return _sqlCommand.Parameters;
            }
        }

        public SqlParameterCollection Parameters
        {
            get 
            {
                return _sqlCommand.Parameters; 
            } 
        }

        /// <summary>
        /// Создает SqlParameter с указанными параметрами
        /// </summary>
        /// <param name="paramName">Имя параметра</param>
        /// <param name="dbType">Тип параметра</param>
        /// <param name="objValue">Значение (Может быть NULL)</param>
        /// <returns></returns>
        public static SqlParameter CreateInputParam(string paramName, SqlDbType dbType, object objValue)
        {
            // A null value is stored as DBNull.Value and the parameter is marked nullable; for
            // example, ("@Name", SqlDbType.NVarChar, null) sends SQL NULL. Any other value,
            // including DBNull.Value itself, is stored as given.
            SqlParameter prm = new SqlParameter(paramName, dbType);
            if (objValue == null)
            {
                prm.IsNullable = true;
                prm.Value = DBNull.Value;
                return prm;
            }
            prm.Value = objValue;

            return prm;
        }

        /// <summary>
        /// Добавляет параметр к параметрам комманды
        /// </summary>
        /// <param name="paramName">Имя параметра</param>
        /// <param name="dbType">Тип параметра</param>
        /// <param name="objValue">Значение (Может быть NULL)</param>
        public BXSqlCommand AddParameter(string paramName, SqlDbType dbType, object objValue)
        {
            this.Parameters.Add(BXSqlCommand.CreateInputParam(paramName, dbType, objValue));

            return this;
        }

        /// <summary>
        /// Behaves the same as AddParameter and returns this command for chaining.
        /// </summary>
        public BXSqlCommand PushParam(string paramName, SqlDbType dbType, object objValue)
        {
            this.Parameters.Add(BXSqlCommand.CreateInputParam(paramName, dbType, objValue));

            return this;
        }

        protected override DbTransaction DbTransaction
        {
            get
            {
                return this.Transaction;
            }
            set
            {
                // The cast rejects any transaction that is not a BXSqlTransaction. Assigning
                // through Transaction clears autoTransaction, and the inner transaction is updated
                // only for a non-null value.
                this.Transaction = (BXSqlTransaction)value;
                if (Transaction != null)
                {
                    _sqlCommand.Transaction = this.Transaction.Transaction;
                }
            }
        }

        /// <summary>
        /// Stored inverted so that the default false means visible.
        /// </summary>
        private bool _designTimeInvisible;
        public override bool DesignTimeVisible
        {
            get
            {
                return !_designTimeInvisible;
            }
            set 
            {
                _designTimeInvisible = !value;
                // TypeDescriptor.Refresh is called so that designers re-read this object's
                // properties after the change.
                TypeDescriptor.Refresh(this);
            }
        }

        private void __LogSqlQueryData(string type)
        {
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // Returns null instead of a reader when the connection is not ready. The call below
            // runs the readiness check a second time.
            if (!this.CheckConnectionReady(true))
            {
                return null;
            }

            DbDataReader dataReader = this.ExecuteReader(behavior);

            return dataReader;
        }

        public BXSqlDataReader ExecuteReader()
        {
            if (!this.CheckConnectionReady(true))
            {
                return null;
            }
            __LogSqlQueryData("ExecuteReader");

            // When SQL statistics mode is on, Begin and End bracket the call; End is in finally,
            // so it also runs when the query fails.
            bool isHitMode = BXConfigurationUtility.IsSqlStatisticsMode;

            SqlDataReader reader;
            try
            {
                if(isHitMode) BXSqlStatisticsContainer.Current.Begin(this);
                reader = _sqlCommand.ExecuteReader();
            }
            catch (SqlException e)
            {
                LogException(this._sqlCommand, e.Message);
                // A bare throw keeps the original stack trace. Only SqlException is logged here;
                // other exceptions pass through unlogged.
                throw;
            }
            finally
            {
                if (isHitMode) BXSqlStatisticsContainer.Current.End(this);
            }

            return new BXSqlDataReader(reader);
        }

        public BXSqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            if (!this.CheckConnectionReady(true))
            {
                return null;
            }
            __LogSqlQueryData("ExecuteReader");
            bool isHitMode = BXConfigurationUtility.IsSqlStatisticsMode;
            SqlDataReader reader;
            try
            {
                if (isHitMode) BXSqlStatisticsContainer.Current.Begin(this);
                reader = _sqlCommand.ExecuteReader(behavior);
            }
            catch (SqlException e)
            {
                LogException(this._sqlCommand, e.Message);
                throw;
            }
            finally
            {
                if (isHitMode) BXSqlStatisticsContainer.Current.End(this);
            }

            return new BXSqlDataReader(reader);
        }

        public override int ExecuteNonQuery()
        {
            // Returning 0 here cannot be told apart from a statement that affected no rows.
            if (!this.CheckConnectionReady(true))
            {
                return 0;
            }
            __LogSqlQueryData("ExecuteNonQuery"); 
            int result = 0;
            bool isHitMode = BXConfigurationUtility.IsSqlStatisticsMode;
            try
            {
                if (isHitMode) BXSqlStatisticsContainer.Current.Begin(this);
                result = _sqlCommand.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                LogException(this._sqlCommand, e.Message);
                throw;
            }
            finally
            {
                if (isHitMode) BXSqlStatisticsContainer.Current.End(this);
            }
            return result;
        }

        public override object ExecuteScalar()
        {
            if (!this.CheckConnectionReady(true))
            {
                // A null result here cannot be told apart from a query that returned no value.
                return null;
            }
            __LogSqlQueryData("ExecuteScalar"); 
            object result;
            bool isHitMode = BXConfigurationUtility.IsSqlStatisticsMode;
            try
            {
                if (isHitMode) BXSqlStatisticsContainer.Current.Begin(this);
                result = _sqlCommand.ExecuteScalar();
            }
            catch (SqlException e)
            {
                LogException(this._sqlCommand, e.Message);
                throw;
            }
            finally
            {
                if (isHitMode) BXSqlStatisticsContainer.Current.End(this);
            }
            return result;
        }

        private static void LogException(SqlCommand cmd, string title)
        {
            string body;
            if (cmd.CommandType == CommandType.StoredProcedure)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (SqlParameter prm in cmd.Parameters)
                {
                    sb.Append(prm);
                    sb.Append(" = ");
                    sb.AppendLine(BXDatabaseHelper.GetSqlString(prm.Value));
                }
                sb.Append(cmd.CommandText);
                body = sb.ToString();
                sb.Length = 0;
            }
            else
            {
                body = cmd.CommandText;
                foreach (SqlParameter prm in cmd.Parameters)
                    body = body.Replace(prm.ParameterName, BXDatabaseHelper.GetSqlString(prm.Value, prm.SqlDbType));
            }

            BXLogMessage message = new BXLogMessage(0, title, body, BXLogMessageType.Error, "SQL Query");
            // Each log target has its own try block, so a failure in one does not skip the other
            // and does not hide the SqlException the caller rethrows.
            try
            {
                BXLogService.LogAll(message);
            }
            catch { }
            try
            {
                BXLogService.Providers["BXErrorLog"].LogMessage(message);
            }
            catch { }
        }

        public override void Prepare()
        {
            _sqlCommand.Prepare();
        }

        /// <summary>
        /// Очищаем память. 
        /// Если соединение и транзакция устанавливались при вызове CheckConnectionReady, то они закрываются
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Only a connection and transaction marked as opened for a single operation are
            // disposed, and only if the inner command still refers to them. A connection supplied
            // by the caller that was closed when the command ran is marked this way too, so it is
            // disposed here. The connection is disposed before the transaction.
            if (disposing)
            {
                if (_sqlCommand != null)
                {
                    if (this._openedForSingleOperation)
                    {
                        if (this._connection != null && this._sqlCommand.Connection != null)
                        {
                            this._connection.Dispose();
                        }
                        if (this._transaction != null && this._sqlCommand.Transaction != null)
                        {
                            this._transaction.Dispose();
                        }
                        _sqlCommand.Connection = null;
                        _sqlCommand.Transaction = null;
                        _connection = null;
                        _transaction = null;
                    }
                    _sqlCommand.Dispose();
                    // After this, the command cannot be used again, because members forward to the
                    // cleared inner command.
                    _sqlCommand = null;
                }
            }
            base.Dispose (disposing);
        }

        public override UpdateRowSource UpdatedRowSource 
        {
            get
            {
                return _sqlCommand.UpdatedRowSource; 
            }
            set
            {
                _sqlCommand.UpdatedRowSource = value;
            }
        }
        #endregion

        /// <summary>
        /// Implemented explicitly, so Clone is reachable only through ICloneable and yields a new
        /// command.
        /// </summary>
        object ICloneable.Clone()
        {
            return new BXSqlCommand(this);
        }
    }
}
