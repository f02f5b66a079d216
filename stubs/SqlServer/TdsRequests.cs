// Stand-in for SQL Server (not the real product): the TDS requests (PRELOGIN, LOGIN7, SQL batch, RPC,
// transaction manager) and how each is handed to the engine's Session.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>
	/// Answers the PRELOGIN, LOGIN7 and request messages of TDS clients and hands each request to
	/// the connection's engine session. Unlike SQL Server, this stub always refuses encryption and
	/// checks no login name or password. It accepts only SQL batches, RPC and transaction-manager
	/// requests, so bulk load and any other request type get error 4002.
	/// </summary>
	static class TdsLogin
	{
		/// <summary>Answers PRELOGIN: no encryption, MARS as the client asks. Returns whether MARS is on.</summary>
		public static bool AnswerPrelogin(TdsConnection connection, byte[] body)
		{
			byte mars = 0;
			for (int i = 0; i + 5 <= body.Length && body[i] != 0xFF; i += 5)
			{
				int offset = (body[i + 1] << 8) | body[i + 2];
				int length = (body[i + 3] << 8) | body[i + 4];
				if (body[i] == 0x04 && length > 0 && offset < body.Length)
					mars = body[offset];
			}
			var options = new List<KeyValuePair<byte, byte[]>>
			{
				new KeyValuePair<byte, byte[]>(0x00, new byte[] { 14, 0, 0x03, 0xE8, 0, 0 }),
				new KeyValuePair<byte, byte[]>(0x01, new byte[] { 0x02 }),
				new KeyValuePair<byte, byte[]>(0x02, new byte[] { 0x00 }),
				new KeyValuePair<byte, byte[]>(0x03, new byte[0]),
				new KeyValuePair<byte, byte[]>(0x04, new byte[] { mars }),
			};
			int headerLength = options.Count * 5 + 1;
			int total = headerLength;
			foreach (var option in options)
				total += option.Value.Length;
			byte[] packet = new byte[8 + total];
			packet[0] = 0x04;
			packet[1] = 0x01;
			packet[2] = (byte)(packet.Length >> 8);
			packet[3] = (byte)packet.Length;
			packet[6] = 1;
			int at = 8, data = headerLength;
			foreach (var option in options)
			{
				packet[at] = option.Key;
				packet[at + 1] = (byte)(data >> 8);
				packet[at + 2] = (byte)data;
				packet[at + 3] = (byte)(option.Value.Length >> 8);
				packet[at + 4] = (byte)option.Value.Length;
				Buffer.BlockCopy(option.Value, 0, packet, 8 + data, option.Value.Length);
				at += 5;
				data += option.Value.Length;
			}
			packet[at] = 0xFF;
			connection.SendRaw(packet, packet.Length);
			return mars != 0;
		}

		static string Field(byte[] data, int at)
		{
			int offset = BitConverter.ToUInt16(data, at);
			int chars = BitConverter.ToUInt16(data, at + 2);
			if (chars == 0 || offset + chars * 2 > data.Length)
				return "";
			return Encoding.Unicode.GetString(data, offset, chars * 2);
		}

		/// <summary>LOGIN7: any SQL login is accepted; the catalog named opens the connection's session.</summary>
		public static void Login(TdsConnection connection, byte[] data, TdsResponse response)
		{
			uint version = BitConverter.ToUInt32(data, 4);
			int packetSize = BitConverter.ToInt32(data, 8);
			if (version != 0x72090002 && version != 0x730A0003 && version != 0x730B0003 && version != 0x74000004)
				version = 0x74000004;
			if (packetSize < 512 || packetSize > 32767)
				packetSize = 4096;
			string database = Field(data, 68);
			if (database.Length == 0)
				database = "master";
			lock (connection.EngineLock)
			{
				try
				{
					connection.Session = connection.Engine.OpenSession(database);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("tds: login to " + database + " refused: " + e.Message);
					response.Error(e as SqlServerException ?? new SqlServerException(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11));
					response.Flush(true);
					return;
				}
				connection.LoginDatabase = database;
				connection.ReportedDatabase = connection.Session.Database ?? database;
				connection.ReportedTransaction = connection.Session.TransactionDescriptor;
			}
			response.EnvChange(1, () => { response.BVarChar(connection.ReportedDatabase); response.BVarChar("master"); });
			response.EnvChange(7, () => { response.BVarByte(TdsResponse.Collation); response.Byte(0); });
			response.EnvChange(2, () => { response.BVarChar("us_english"); response.Byte(0); });
			response.Token(0xAD, () =>
			{
				response.Byte(1);
				response.Byte((int)(version >> 24));
				response.Byte((int)(version >> 16));
				response.Byte((int)(version >> 8));
				response.Byte((int)version);
				response.BVarChar("SQL Server stand-in");
				response.Byte(14);
				response.Byte(0);
				response.Byte(0x03);
				response.Byte(0xE8);
			});
			response.EnvChange(4, () => { response.BVarChar(packetSize.ToString()); response.BVarChar("4096"); });
			response.Finish();
			response.Flush(true);
			connection.PacketSize = packetSize;
		}
	}

	static class TdsRequests
	{
		const byte Batch = 0x01, Rpc = 0x03, TransactionManager = 0x0E;

		public static void Run(TdsChannel channel, byte type, byte status, byte[] data, TdsResponse response)
		{
			TdsConnection connection = channel.Connection;
			if (type != Batch && type != Rpc && type != TransactionManager)
			{
				response.Error(new SqlServerException(4002, "The incoming tabular data stream (TDS) protocol stream is incorrect: request type " + type + " is not supported by the stand-in."));
				return;
			}
			lock (connection.EngineLock)
			{
				if (connection.Session == null)
					throw new System.IO.IOException("no session");
				if (channel.Cancel)
					throw new TdsResponse.CancelledException();
				bool rollback = false;
				try
				{
					if ((status & 0x18) != 0)
						rollback = Reset(connection, (status & 0x10) != 0, response);
					var reader = new TdsReader(data);
					reader.SkipAllHeaders();
					if (type == Batch)
					{
						string sql = reader.Unicode((data.Length - reader.Position) / 2);
						connection.Session.ExecuteBatch(sql, new List<Parameter>(), response);
						ReportChanges(connection, response, rollback);
						response.Finish();
					}
					else if (type == Rpc)
						RunRpc(connection, reader, response, rollback);
					else
					{
						rollback |= RunTransactionRequest(connection, reader);
						ReportChanges(connection, response, rollback);
						response.Finish();
					}
				}
				catch (TdsResponse.CancelledException)
				{
					throw;
				}
				catch (SqlServerException e)
				{
					ReportChanges(connection, response, true);
					response.Error(e);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("tds: request failed: " + e);
					ReportChanges(connection, response, true);
					response.Error(new SqlServerException(50000, e.Message));
				}
			}
		}

		/// <summary>sp_reset_connection (a pooled connection reused): a fresh session on the login's catalog.</summary>
		static bool Reset(TdsConnection connection, bool keepTransaction, TdsResponse response)
		{
			bool rollback = false;
			if (!keepTransaction)
			{
				Session old = connection.Session;
				if (old.TransactionDescriptor != 0)
				{
					old.RollbackTransaction();
					rollback = true;
				}
				connection.Session = connection.Engine.OpenSession(connection.LoginDatabase);
				old.Dispose();
				connection.ReportedDatabase = connection.Session.Database ?? connection.LoginDatabase;
			}
			response.EnvChange(18, () => { response.Byte(0); response.Byte(0); });
			return rollback;
		}

		static void RunRpc(TdsConnection connection, TdsReader reader, TdsResponse response, bool rollback)
		{
			response.IsProcedure = true;
			while (!reader.AtEnd)
			{
				string name;
				int nameLength = reader.UShort();
				if (nameLength == 0xFFFF)
				{
					int id = reader.UShort();
					// Procedure ids other than sp_executesql's give error 2812 here. SQL Server
					// also runs other system procedures by id, such as sp_prepare and sp_execute.
					if (id != 10)
						throw new SqlServerException(2812, "Could not find stored procedure with id " + id + " (the stand-in runs sp_executesql and procedures called by name).");
					name = "sp_executesql";
				}
				else
					name = reader.Unicode(nameLength);
				reader.UShort();
				var parameters = new List<Parameter>();
				while (!reader.AtEnd && reader.Peek() != 0x80 && reader.Peek() < 0xFE)
					parameters.Add(reader.ReadParameter());
				if (!reader.AtEnd)
					reader.Byte();

				response.ReturnValueSent = false;
				if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "sys.sp_executesql", StringComparison.OrdinalIgnoreCase))
				{
					if (parameters.Count == 0 || !(parameters[0].Value is string))
						throw new SqlServerException(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
					string sql = (string)parameters[0].Value;
					var values = parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(0, parameters.Count - 2));
					connection.Session.ExecuteBatch(sql, values, response);
					if (!response.ReturnValueSent)
						foreach (var parameter in values)
							if (parameter.IsOutput)
								response.ReturnValue(parameter);
				}
				else
					connection.Session.ExecuteProcedure(name, parameters, response);
				ReportChanges(connection, response, rollback);
				response.Finish();
			}
		}

		/// <summary>BEGIN / COMMIT / ROLLBACK / SAVE of SqlTransaction. True when it rolled back.</summary>
		static bool RunTransactionRequest(TdsConnection connection, TdsReader reader)
		{
			Session session = connection.Session;
			int request = reader.UShort();
			switch (request)
			{
				case 5:
					// The isolation level byte of the begin request is read and ignored here,
					// where SQL Server applies it to the new transaction.
					reader.Byte();
					TransactionName(reader);
					session.BeginTransaction();
					return false;
				case 7:
				case 8:
				{
					string name = TransactionName(reader);
					bool begin = !reader.AtEnd && reader.Byte() != 0;
					if (request == 7)
						session.CommitTransaction();
					else if (name.Length > 0)
						session.ExecuteBatch("ROLLBACK TRANSACTION [" + name.Replace("]", "]]") + "]", new List<Parameter>(), new NullSink());
					else
						session.RollbackTransaction();
					if (begin)
						session.BeginTransaction();
					return request == 8 && name.Length == 0;
				}
				case 9:
					session.ExecuteBatch("SAVE TRANSACTION [" + TransactionName(reader).Replace("]", "]]") + "]", new List<Parameter>(), new NullSink());
					return false;
			}
			// Only begin, commit, rollback and save requests are handled. SQL Server also takes
			// distributed-transaction requests, which get error 4002 here.
			throw new SqlServerException(4002, "Transaction manager request " + request + " is not supported by the stand-in.");
		}

		/// <summary>A transaction name: the client gives its length in bytes.</summary>
		static string TransactionName(TdsReader reader)
		{
			return reader.AtEnd ? "" : reader.Unicode(reader.Byte() / 2);
		}

		/// <summary>ENVCHANGE for what a request changed: the transaction descriptor and the current catalog.</summary>
		public static void ReportChanges(TdsConnection connection, TdsResponse response, bool rollback = false)
		{
			Session session = connection.Session;
			if (session == null)
				return;
			long now = session.TransactionDescriptor;
			long before = connection.ReportedTransaction;
			if (now != before)
			{
				if (before != 0)
					response.EnvChange(rollback ? (byte)10 : (byte)9, () => { response.Byte(0); response.BVarByte(BitConverter.GetBytes(before)); });
				if (now != 0)
					response.EnvChange(8, () => { response.BVarByte(BitConverter.GetBytes(now)); response.Byte(0); });
				connection.ReportedTransaction = now;
			}
			string database = session.Database;
			if (database != null && !string.Equals(database, connection.ReportedDatabase, StringComparison.OrdinalIgnoreCase))
			{
				string old = connection.ReportedDatabase;
				response.EnvChange(1, () => { response.BVarChar(database); response.BVarChar(old); });
				connection.ReportedDatabase = database;
			}
		}

		/// <summary>Swallows what a request made on the client's behalf yields.</summary>
		sealed class NullSink : IResultSink
		{
			public void Columns(IList<ResultColumn> columns) { }
			public void Row(object[] values) { }
			public void Done(long? rowCount, bool inProcedure) { }
			public void Info(int number, string message) { }
			public void ReturnStatus(int value) { }
			public void ReturnValue(Parameter parameter) { }
		}
	}
}
