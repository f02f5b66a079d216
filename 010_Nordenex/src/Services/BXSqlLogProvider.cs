/*
 * Writes log messages as rows of the b_Log table, either at once or after buffering them in
 * memory. With buffering on, LogMessage queues time-stamped entries, and Flush drains the queue
 * and inserts each row; Flush runs when MessagesToFlush is reached or from the finalizer. Without
 * buffering, each message is inserted immediately under the same lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Data.OleDb;
using Nordenex;
using Nordenex.Components;
using Nordenex.Configuration;
using Nordenex.DataLayer;

namespace Nordenex.Services
{
    public class BXSqlLogProvider : BXLogProvider
	{
		private const int MaxSourceLen = 256;

		private struct BXSqlLogMessageData
        {
            public BXLogMessage message;
            public DateTime occured;
        }

        private object _Lock = new object();
        private Queue<BXSqlLogMessageData> _Messages;

		private static void WriteMessage(BXLogMessage message, DateTime occured)
		{
			using (BXSqlCommand cmd = new BXSqlCommand(
				"INSERT INTO b_Log (type, code, source, title, message, occured) VALUES (@type, @code, @source, @title, @message, @occured)"
				)
			)
			{
				string source = message.Source ?? "";

				// The suffix naming the server and domain id is always kept whole, and the
				// caller's source is shortened to fit beside it within MaxSourceLen characters.
				// For example, a 40-character stub leaves 216 characters, so a 300-character
				// source is cut to 216 and the stored value is 256 long. If the stub alone exceeds
				// the limit, the source is dropped.
				string stub = (string.IsNullOrEmpty(source) ? string.Empty : "\r\n") +
					"(ServerName: " + BXConfigurationUtility.ServerName + ", " + BXApplicationHelper.DomainUniqueId + ")";

				int safeRemainder = MaxSourceLen - stub.Length;

				if (safeRemainder < 0)
				{
					source = string.Empty;
				}
				else if (safeRemainder < source.Length)
				{
					source = source.Remove(safeRemainder);
				}

				cmd.PushParam("@type", System.Data.SqlDbType.TinyInt, (byte)message.MessageType);
				cmd.PushParam("@code", System.Data.SqlDbType.Int, message.Code);
				cmd.PushParam("@source", System.Data.SqlDbType.NVarChar, source + stub);
				cmd.PushParam("@title", System.Data.SqlDbType.NVarChar, message.Title);
				cmd.PushParam("@message", System.Data.SqlDbType.NVarChar, message.Message);
				cmd.PushParam("@occured", System.Data.SqlDbType.DateTime, occured);

				cmd.ExecuteNonQuery();
			}
		}

		~BXSqlLogProvider()
		{
			try
			{
				if (_Messages != null)
					Flush();
			}
			catch
			{
			}
		}
		
		public override void Initialize(string name, NameValueCollection config)
		{
			if (config == null)
				throw new ArgumentNullException("config");

			if (string.IsNullOrEmpty(name))
				name = "BXSqlLogProvider";

			if (string.IsNullOrEmpty(config["description"]))
			{
				config.Remove("description");
				config.Add("description", "DB.NET SQL Server 2005 Log Provider");
			}

			base.Initialize(name, config);

			// Any key still left in config after the base class has run is reported as
			// unrecognized.
			if (config.Count > 0)
			{
				throw new ProviderException(string.Format("Unrecognized attribute '{0}' for BXSqlLogProvider", config.GetKey(0)));
			}

			if (this.IsBuffered)
			{
				// The queue exists only in buffered mode; LogMessage and Flush check IsBuffered
				// before using it.
				_Messages = new Queue<BXSqlLogMessageData>();
			}
		}
		
		public override void LogMessage(BXLogMessage message)
        {
			if (this.IsBuffered)
			{
				BXSqlLogMessageData si;
				si.message = new BXLogMessage(message);
				si.occured = System.DateTime.Now;

                lock (_Lock)
                {
                    _Messages.Enqueue(si);
                }

				if (this.MessagesToFlush > 0)
                {
					if (_Messages.Count >= this.MessagesToFlush)
					{
						Flush();
					}
				}
            }
			else
			{
				lock (_Lock)
				{
					WriteMessage(message, System.DateTime.Now);
				}
			}
		}

		public override void Flush()
		{
			List<BXSqlLogMessageData> dataToFlush = null;

			if (this.IsBuffered && _Messages.Count > 0)
			{
				lock (_Lock)
				{
					if (_Messages.Count > 0)
					{
						// The queue is copied and cleared under the lock, and the rows are
						// inserted after the lock is released, so other threads can keep logging
						// during the database writes.
						dataToFlush = new List<BXSqlLogMessageData>(_Messages);
						_Messages.Clear();
					}
				}
			}

			if (dataToFlush != null)
			{
				foreach (BXSqlLogMessageData data in dataToFlush)
				{
					WriteMessage(data.message, data.occured);
				}
			}
		}
    }
}
