// Stand-in for SQL Server (not the real product): the TDS 7.x server (PRELOGIN, LOGIN7, SMP for MARS,
// SQL batches, RPC, transaction-manager requests, attention) that hands requests to the engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>Listens on 127.0.0.1 and serves each connection on its own thread; owns one Engine.</summary>
	public sealed class TdsServer : IDisposable
	{
		readonly TcpListener listener;
		readonly List<TdsConnection> connections = new List<TdsConnection>();
		volatile bool stopped;
		int nextSpid = 51;

		internal readonly Engine Engine;

		public TdsServer(string dataFolder, int port)
		{
			Directory.CreateDirectory(dataFolder);
			Engine = new Engine(dataFolder);
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		/// <summary>The port listened on (the free port chosen for 0, once started).</summary>
		public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

		public void Start()
		{
			listener.Start();
			var thread = new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" };
			thread.Start();
		}

		void AcceptLoop()
		{
			while (!stopped)
			{
				Socket socket;
				try
				{
					socket = listener.AcceptSocket();
				}
				catch (Exception)
				{
					if (stopped)
						return;
					continue;
				}
				socket.NoDelay = true;
				var connection = new TdsConnection(this, socket, Interlocked.Increment(ref nextSpid));
				lock (connections)
					connections.Add(connection);
				var thread = new Thread(connection.Run) { IsBackground = true, Name = "tds-conn" };
				thread.Start();
			}
		}

		internal void Remove(TdsConnection connection)
		{
			lock (connections)
				connections.Remove(connection);
		}

		public void Dispose()
		{
			if (stopped)
				return;
			stopped = true;
			try { listener.Stop(); } catch (Exception) { }
			TdsConnection[] open;
			lock (connections)
				open = connections.ToArray();
			foreach (var connection in open)
				connection.Close();
			Engine.Dispose();
		}
	}

	/// <summary>
	/// One client connection: reads packets (in SMP frames once MARS is on), hands requests to channels,
	/// writes replies. All channels share one engine Session, one request at a time.
	/// </summary>
	sealed class TdsConnection
	{
		const byte SmpSyn = 0x01, SmpAck = 0x02, SmpFin = 0x04, SmpData = 0x08;

		readonly TdsServer server;
		readonly Socket socket;
		readonly NetworkStream stream;
		readonly object writeLock = new object();
		readonly Dictionary<ushort, TdsChannel> channels = new Dictionary<ushort, TdsChannel>();
		bool mars;

		/// <summary>STANDIN_TDS_TRACE=1 in the environment: say on stderr why connections end.</summary>
		internal static readonly bool Trace = Environment.GetEnvironmentVariable("STANDIN_TDS_TRACE") == "1";

		internal readonly int Spid;
		internal readonly object EngineLock = new object();
		internal Session Session;
		internal string LoginDatabase;
		internal string ReportedDatabase;
		internal long ReportedTransaction;
		internal int PacketSize = 4096;

		internal TdsConnection(TdsServer server, Socket socket, int spid)
		{
			this.server = server;
			this.socket = socket;
			Spid = spid;
			stream = new NetworkStream(socket, true);
		}

		internal Engine Engine { get { return server.Engine; } }

		internal void Run()
		{
			try
			{
				byte[] header = new byte[8];
				if (!ReadFully(header, 8))
					return;
				byte[] body = new byte[ReadBigEndian16(header, 2) - 8];
				if (!ReadFully(body, body.Length))
					return;
				if (header[0] != 0x12)
					return;
				// PRELOGIN: one packet (no encryption, so no TLS handshake follows).
				bool marsAsked = TdsLogin.AnswerPrelogin(this, body);
				// LOGIN7 comes as plain TDS; the client starts SMP after the login's reply.
				var first = new TdsChannel(this, 0);
				lock (channels)
					channels[0] = first;
				var login = new MemoryStream();
				do
				{
					if (!ReadFully(header, 8))
						return;
					body = new byte[ReadBigEndian16(header, 2) - 8];
					if (!ReadFully(body, body.Length))
						return;
					login.Write(body, 0, body.Length);
				}
				while ((header[1] & 0x01) == 0);
				if (header[0] != 0x10)
					return;
				var response = new TdsResponse(first);
				TdsLogin.Login(this, login.ToArray(), response);
				if (Session == null)
				{
					// Refused: let the client read the error and close first.
					socket.Shutdown(SocketShutdown.Send);
					socket.ReceiveTimeout = 10000;
					while (stream.Read(header, 0, header.Length) > 0) { }
					return;
				}
				if (marsAsked)
				{
					lock (channels)
						channels.Clear();
					first.Close();
					mars = true;
					SmpLoop();
				}
				else
					PlainLoop(first);
			}
			catch (Exception e) when (Trace)
			{
				Console.Error.WriteLine("tds: connection ended: " + e);
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }
			catch (SocketException) { }
			catch (Exception e)
			{
				Console.Error.WriteLine("tds: connection failed: " + e);
			}
			finally
			{
				Close();
			}
		}

		void PlainLoop(TdsChannel channel)
		{
			byte[] header = new byte[8];
			while (ReadFully(header, 8))
			{
				byte[] body = new byte[ReadBigEndian16(header, 2) - 8];
				if (!ReadFully(body, body.Length))
					return;
				channel.OnPacket(header[0], header[1], body, 0, body.Length);
			}
		}

		void SmpLoop()
		{
			byte[] header = new byte[16];
			while (ReadFully(header, 16))
			{
				if (header[0] != 0x53)
					throw new IOException("bad SMP header");
				byte flags = header[1];
				ushort sid = BitConverter.ToUInt16(header, 2);
				int length = BitConverter.ToInt32(header, 4);
				uint seq = BitConverter.ToUInt32(header, 8);
				byte[] payload = new byte[length - 16];
				if (!ReadFully(payload, payload.Length))
					return;
				TdsChannel channel;
				lock (channels)
					channels.TryGetValue(sid, out channel);
				if (flags == SmpSyn)
				{
					channel?.Close();
					lock (channels)
						channels[sid] = new TdsChannel(this, sid);
				}
				else if (flags == SmpFin)
				{
					// The client has forgotten the session: nothing more may be sent on it.
					lock (channels)
						channels.Remove(sid);
					channel?.Close();
				}
				else if (flags == SmpData && channel != null)
				{
					channel.ReceiveHighwater = seq + 4;
					bool complete = false;
					for (int off = 0; off + 8 <= payload.Length; )
					{
						int len = ReadBigEndian16(payload, off + 2);
						complete = channel.OnPacket(payload[off], payload[off + 1], payload, off + 8, len - 8);
						off += len;
					}
					// A request larger than the window: open the window so the client sends the rest.
					if (!complete)
						SendSmp(channel, SmpAck, null, 0);
				}
				// ACK: the client's window is not enforced on what is sent to it.
			}
		}

		bool ReadFully(byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(buffer, read, count - read);
				if (n <= 0)
					return false;
				read += n;
			}
			return true;
		}

		static int ReadBigEndian16(byte[] b, int off)
		{
			return (b[off] << 8) | b[off + 1];
		}

		/// <summary>Sends one TDS packet on a channel (as is, or in an SMP DATA frame).</summary>
		internal void SendPacket(TdsChannel channel, byte[] packet, int length)
		{
			if (mars)
				SendSmp(channel, SmpData, packet, length);
			else
				lock (writeLock)
					stream.Write(packet, 0, length);
		}

		/// <summary>Writes a raw packet before SMP starts (the PRELOGIN reply).</summary>
		internal void SendRaw(byte[] packet, int length)
		{
			lock (writeLock)
				stream.Write(packet, 0, length);
		}

		void SendSmp(TdsChannel channel, byte flags, byte[] data, int length)
		{
			byte[] frame = new byte[16 + length];
			lock (writeLock)
			{
				if (channel.Closed)
					return;
				frame[0] = 0x53;
				frame[1] = flags;
				BitConverter.GetBytes(channel.Sid).CopyTo(frame, 2);
				BitConverter.GetBytes(16 + length).CopyTo(frame, 4);
				uint seq = flags == SmpData ? ++channel.SendSequence : channel.SendSequence;
				BitConverter.GetBytes(seq).CopyTo(frame, 8);
				BitConverter.GetBytes(channel.ReceiveHighwater).CopyTo(frame, 12);
				if (length > 0)
					Buffer.BlockCopy(data, 0, frame, 16, length);
				stream.Write(frame, 0, frame.Length);
			}
		}

		bool closed;

		internal void Close()
		{
			lock (this)
			{
				if (closed)
					return;
				closed = true;
			}
			server.Remove(this);
			try { socket.Close(); } catch (Exception) { }
			TdsChannel[] open;
			lock (channels)
			{
				open = new TdsChannel[channels.Count];
				channels.Values.CopyTo(open, 0);
				channels.Clear();
			}
			foreach (var channel in open)
				channel.Close();
			lock (EngineLock)
			{
				try { Session?.Dispose(); } catch (Exception) { }
				Session = null;
			}
		}
	}

	/// <summary>
	/// One request stream: the connection itself without MARS, one SMP session with it. Assembles the
	/// client's messages and runs them in order on its own thread; an attention cancels the running one.
	/// </summary>
	sealed class TdsChannel
	{
		sealed class Message
		{
			public byte Type;
			public byte Status;
			public byte[] Data;
		}

		readonly BlockingCollection<Message> queue = new BlockingCollection<Message>();
		readonly MemoryStream assembling = new MemoryStream();
		byte assemblingType, assemblingStatus;
		bool assemblingStarted;

		internal readonly TdsConnection Connection;
		internal readonly ushort Sid;
		internal uint SendSequence;
		internal uint ReceiveHighwater = 4;
		internal volatile bool Closed;
		/// <summary>Set by an attention; checked by the running request's sink.</summary>
		internal volatile bool Cancel;
		bool attentionAnswered;

		internal TdsChannel(TdsConnection connection, ushort sid)
		{
			Connection = connection;
			Sid = sid;
			var thread = new Thread(Work) { IsBackground = true, Name = "tds-session" };
			thread.Start();
		}

		/// <summary>One TDS packet of the client; true when it ended a message.</summary>
		internal bool OnPacket(byte type, byte status, byte[] data, int offset, int count)
		{
			if (!assemblingStarted)
			{
				assemblingStarted = true;
				assemblingType = type;
				assemblingStatus = status;
			}
			assembling.Write(data, offset, count);
			if ((status & 0x01) == 0)
				return false;
			var message = new Message { Type = assemblingType, Status = assemblingStatus, Data = assembling.ToArray() };
			assembling.SetLength(0);
			assemblingStarted = false;
			if (message.Type == 0x06)
				lock (this)
					Cancel = true;
			try { queue.Add(message); } catch (InvalidOperationException) { }
			return true;
		}

		internal void Close()
		{
			Closed = true;
			Cancel = true;
			queue.CompleteAdding();
		}

		void Work()
		{
			try
			{
				foreach (var message in queue.GetConsumingEnumerable())
				{
					if (Closed)
						return;
					if (message.Type == 0x06)
					{
						lock (this)
						{
							if (!attentionAnswered)
							{
								var reply = new TdsResponse(this);
								reply.WriteDone(0xFD, TdsResponse.DoneAttention, 0, 0);
								reply.Flush(true);
							}
							attentionAnswered = false;
							Cancel = false;
						}
						continue;
					}
					var response = new TdsResponse(this);
					try
					{
						if (!Cancel)
							TdsRequests.Run(this, message.Type, message.Status, message.Data, response);
					}
					catch (TdsResponse.CancelledException) { }
					catch (IOException) { return; }
					catch (ObjectDisposedException) { return; }
					lock (this)
					{
						if (Cancel)
						{
							// The request's reply ends with the attention's acknowledgement.
							response.Cancelled();
							attentionAnswered = true;
						}
						response.Flush(true);
					}
				}
			}
			catch (ThreadAbortException) { }
			catch (Exception e)
			{
				if (!Closed)
				{
					Console.Error.WriteLine("tds: session failed: " + e);
					Connection.Close();
				}
			}
		}

		internal void Send(byte[] packet, int length)
		{
			if (!Closed)
				Connection.SendPacket(this, packet, length);
		}
	}
}
