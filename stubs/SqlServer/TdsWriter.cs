// Stand-in for SQL Server (not the real product): writes the TDS reply tokens of a request, split into
// packets of the negotiated size; it is also the engine's IResultSink.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>
	/// Writes each request's reply as TDS tokens, split into packets of the negotiated size, and
	/// acts as the engine's result sink. Unlike SQL Server, it sends one fixed collation for every
	/// character type and a fixed server name in every message.
	/// </summary>
	sealed class TdsResponse : IResultSink
	{
		public const ushort DoneMore = 0x01, DoneError = 0x02, DoneInTransaction = 0x04, DoneCount = 0x10, DoneAttention = 0x20;
		const ushort CmdSelect = 0xC1, CmdOther = 0xC3;

		/// <summary>Thrown by the sink when the client sent an attention, to stop the engine.</summary>
		public sealed class CancelledException : Exception { }

		/// <summary>Latin1_General_CI_AS: LCID 1033, ignore case, kana type and width; sort id 0.</summary>
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x00 };
		public static readonly Encoding Ansi = GetAnsi();
		static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

		static Encoding GetAnsi()
		{
			try { return Encoding.GetEncoding(1252); }
			catch (Exception) { return Encoding.GetEncoding(28591); }
		}

		readonly TdsChannel channel;
		readonly MemoryStream buffer = new MemoryStream();
		byte packetId = 1;
		IList<ResultColumn> columns;
		bool resultSetOpen;
		bool pendingDone;
		byte pendingToken;
		ushort pendingStatus, pendingCommand;
		long pendingCount;

		/// <summary>Set for RPC: statements end with DONEINPROC and the request with DONEPROC.</summary>
		public bool IsProcedure;
		public bool ReturnValueSent;

		public TdsResponse(TdsChannel channel)
		{
			this.channel = channel;
			buffer.SetLength(8);
			buffer.Position = 8;
		}

		#region Packets
		void Check()
		{
			if (channel.Cancel)
				throw new CancelledException();
			int size = channel.Connection.PacketSize;
			if (buffer.Length >= size)
				SendPackets(false);
		}

		void SendPackets(bool final)
		{
			int size = channel.Connection.PacketSize;
			byte[] data = buffer.GetBuffer();
			int length = (int)buffer.Length;
			int offset = 8;
			byte[] packet = new byte[size];
			while (true)
			{
				int remaining = length - offset;
				if (!final && remaining <= size - 8)
					break;
				int chunk = Math.Min(size - 8, remaining);
				bool last = final && chunk == remaining;
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((chunk + 8) >> 8);
				packet[3] = (byte)(chunk + 8);
				packet[4] = (byte)(channel.Connection.Spid >> 8);
				packet[5] = (byte)channel.Connection.Spid;
				packet[6] = packetId++;
				packet[7] = 0;
				Buffer.BlockCopy(data, offset, packet, 8, chunk);
				channel.Send(packet, chunk + 8);
				offset += chunk;
				if (last)
					break;
			}
			byte[] rest = new byte[length - offset];
			Buffer.BlockCopy(data, offset, rest, 0, rest.Length);
			buffer.SetLength(8);
			buffer.Position = 8;
			buffer.Write(rest, 0, rest.Length);
		}

		/// <summary>Sends what is written; final ends the reply message (the pending DONE goes without MORE).</summary>
		public void Flush(bool final)
		{
			if (sent)
				return;
			if (final)
			{
				if (pendingDone)
				{
					pendingDone = false;
					WriteDone(pendingToken, pendingStatus, pendingCommand, pendingCount);
				}
				else if (!attentionAnswered)
					WriteDone(IsProcedure ? (byte)0xFE : (byte)0xFD, 0, 0, 0);
			}
			SendPackets(final);
			sent = final;
		}

		bool attentionAnswered, sent;

		/// <summary>Ends the reply of a cancelled request with DONE (ATTN).</summary>
		public void Cancelled()
		{
			pendingDone = false;
			WriteDone(0xFD, DoneAttention, 0, 0);
			attentionAnswered = true;
		}
		#endregion

		#region Primitives
		public void Byte(int b) { buffer.WriteByte((byte)b); }
		public void UShort(int v) { Byte(v); Byte(v >> 8); }
		public void Int(int v) { UShort(v); UShort(v >> 16); }
		public void Long(long v) { Int((int)v); Int((int)(v >> 32)); }
		public void Bytes(byte[] b) { buffer.Write(b, 0, b.Length); }
		public void Unicode(string s) { Bytes(Encoding.Unicode.GetBytes(s)); }
		public void BVarChar(string s) { s = s ?? ""; Byte(s.Length); Unicode(s); }
		public void UsVarChar(string s) { s = s ?? ""; UShort(s.Length); Unicode(s); }
		public void BVarByte(byte[] b) { Byte(b.Length); Bytes(b); }

		/// <summary>Writes a token whose length (2 bytes) follows its type byte.</summary>
		public void Token(byte type, Action body)
		{
			Byte(type);
			long at = buffer.Position;
			UShort(0);
			body();
			long end = buffer.Position;
			buffer.Position = at;
			UShort((int)(end - at - 2));
			buffer.Position = end;
		}
		#endregion

		#region Tokens
		public void WriteDone(byte token, ushort status, ushort command, long count)
		{
			Byte(token);
			UShort(status);
			UShort(command);
			Long(count);
		}

		void QueueDone(byte token, ushort status, ushort command, long count)
		{
			if (pendingDone)
				WriteDone(pendingToken, (ushort)(pendingStatus | DoneMore), pendingCommand, pendingCount);
			pendingDone = true;
			pendingToken = token;
			pendingStatus = status;
			pendingCommand = command;
			pendingCount = count;
		}

		void FlushPendingDone()
		{
			if (pendingDone)
			{
				pendingDone = false;
				WriteDone(pendingToken, (ushort)(pendingStatus | DoneMore), pendingCommand, pendingCount);
			}
		}

		public void EnvChange(byte type, Action values)
		{
			FlushPendingDone();
			Token(0xE3, () => { Byte(type); values(); });
		}

		public void Message(bool error, int number, byte state, byte @class, string message, string procedure, int line)
		{
			FlushPendingDone();
			Token(error ? (byte)0xAA : (byte)0xAB, () =>
			{
				Int(number);
				Byte(state);
				Byte(@class);
				UsVarChar(message);
				BVarChar("127.0.0.1");
				BVarChar(procedure);
				Int(line);
			});
		}

		/// <summary>The error that ends a request: ERROR, then the final DONE/DONEPROC with the error flag.</summary>
		public void Error(SqlServerException e)
		{
			Message(true, e.Number, e.State, e.Class, e.Message, e.Procedure, e.LineNumber);
			resultSetOpen = false;
			pendingDone = true;
			pendingToken = IsProcedure ? (byte)0xFE : (byte)0xFD;
			pendingStatus = DoneError;
			pendingCommand = 0;
			pendingCount = 0;
		}

		/// <summary>Ends the request normally: the last DONE becomes the final DONE (DONEPROC for RPC).</summary>
		public void Finish()
		{
			if (resultSetOpen)
				Done(null, IsProcedure);
			byte final = IsProcedure ? (byte)0xFE : (byte)0xFD;
			if (pendingDone && !IsProcedure)
				pendingToken = final;
			else
				QueueDone(final, 0, 0, 0);
		}
		#endregion

		#region IResultSink
		public void Columns(IList<ResultColumn> columns)
		{
			Check();
			FlushPendingDone();
			if (resultSetOpen)
				Done(null, IsProcedure);
			this.columns = columns;
			resultSetOpen = true;
			Byte(0x81);
			UShort(columns.Count);
			foreach (var column in columns)
			{
				Int(0);
				UShort(column.Nullable ? 0x01 | 0x08 : 0x08);
				TypeInfo(column.Type, true);
				BVarChar(column.Name);
			}
		}

		public void Row(object[] values)
		{
			Check();
			Byte(0xD1);
			for (int i = 0; i < columns.Count; i++)
				Value(columns[i].Type, i < values.Length ? values[i] : null);
		}

		public void Done(long? rowCount, bool inProcedure)
		{
			Check();
			ushort command = resultSetOpen ? CmdSelect : CmdOther;
			resultSetOpen = false;
			ushort status = rowCount.HasValue ? DoneCount : (ushort)0;
			QueueDone(inProcedure || IsProcedure ? (byte)0xFF : (byte)0xFD, status, command, rowCount ?? 0);
			TdsRequests.ReportChanges(channel.Connection, this);
		}

		public void Info(int number, string message)
		{
			Check();
			Message(false, number, 1, 0, message, null, 1);
		}

		public void ReturnStatus(int value)
		{
			Check();
			if (resultSetOpen)
				Done(null, true);
			FlushPendingDone();
			Byte(0x79);
			Int(value);
		}

		public void ReturnValue(Parameter parameter)
		{
			Check();
			if (resultSetOpen)
				Done(null, true);
			FlushPendingDone();
			ReturnValueSent = true;
			SqlType type = parameter.Type ?? TypeOf(parameter.Value);
			Byte(0xAC);
			UShort(0);
			BVarChar(parameter.Name);
			Byte(0x01);
			Int(0);
			UShort(0x01 | 0x08);
			TypeInfo(type, false);
			Value(type, parameter.Value);
		}
		#endregion

		#region Types and values
		/// <summary>The SQL type of a CLR value, for values sent without one.</summary>
		public static SqlType TypeOf(object value)
		{
			switch (value == null ? TypeCode.DBNull : Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Int32: return new SqlType(SqlDbType.Int);
				case TypeCode.Int64: return new SqlType(SqlDbType.BigInt);
				case TypeCode.Int16: return new SqlType(SqlDbType.SmallInt);
				case TypeCode.Byte: return new SqlType(SqlDbType.TinyInt);
				case TypeCode.Boolean: return new SqlType(SqlDbType.Bit);
				case TypeCode.Double: return new SqlType(SqlDbType.Float);
				case TypeCode.Single: return new SqlType(SqlDbType.Real);
				case TypeCode.Decimal: return new SqlType(SqlDbType.Decimal, 0, 38, 10);
				case TypeCode.DateTime: return new SqlType(SqlDbType.DateTime);
				case TypeCode.String: return new SqlType(SqlDbType.NVarChar, -1);
			}
			if (value is Guid)
				return new SqlType(SqlDbType.UniqueIdentifier);
			if (value is byte[])
				return new SqlType(SqlDbType.VarBinary, -1);
			return new SqlType(SqlDbType.NVarChar, -1);
		}

		static bool IsMax(SqlType t, int limit)
		{
			return t.Length <= 0 || t.Length > limit;
		}

		/// <summary>TYPE_INFO; text, ntext and image columns carry a table name in COLMETADATA.</summary>
		public void TypeInfo(SqlType t, bool column)
		{
			switch (t.DbType)
			{
				case SqlDbType.Int: Byte(0x26); Byte(4); break;
				case SqlDbType.BigInt: Byte(0x26); Byte(8); break;
				case SqlDbType.SmallInt: Byte(0x26); Byte(2); break;
				case SqlDbType.TinyInt: Byte(0x26); Byte(1); break;
				case SqlDbType.Bit: Byte(0x68); Byte(1); break;
				case SqlDbType.Float: Byte(0x6D); Byte(8); break;
				case SqlDbType.Real: Byte(0x6D); Byte(4); break;
				case SqlDbType.DateTime: Byte(0x6F); Byte(8); break;
				case SqlDbType.SmallDateTime: Byte(0x6F); Byte(4); break;
				case SqlDbType.Date: Byte(0x28); break;
				case SqlDbType.DateTime2: Byte(0x2A); Byte(Scale7(t)); break;
				case SqlDbType.Time: Byte(0x29); Byte(Scale7(t)); break;
				case SqlDbType.DateTimeOffset: Byte(0x2B); Byte(Scale7(t)); break;
				case SqlDbType.Money: Byte(0x6E); Byte(8); break;
				case SqlDbType.SmallMoney: Byte(0x6E); Byte(4); break;
				case SqlDbType.Decimal: Byte(0x6A); Byte(17); Byte(Precision(t)); Byte(t.Scale); break;
				case SqlDbType.UniqueIdentifier: Byte(0x24); Byte(16); break;
				case SqlDbType.NVarChar: Byte(0xE7); UShort(IsMax(t, 4000) ? 0xFFFF : t.Length * 2); Bytes(Collation); break;
				case SqlDbType.NChar: Byte(0xEF); UShort(IsMax(t, 4000) ? 8000 : t.Length * 2); Bytes(Collation); break;
				case SqlDbType.VarChar: Byte(0xA7); UShort(IsMax(t, 8000) ? 0xFFFF : t.Length); Bytes(Collation); break;
				case SqlDbType.Char: Byte(0xAF); UShort(IsMax(t, 8000) ? 8000 : t.Length); Bytes(Collation); break;
				case SqlDbType.VarBinary: Byte(0xA5); UShort(IsMax(t, 8000) ? 0xFFFF : t.Length); break;
				case SqlDbType.Binary: Byte(0xAD); UShort(IsMax(t, 8000) ? 8000 : t.Length); break;
				case SqlDbType.Timestamp: Byte(0xAD); UShort(8); break;
				case SqlDbType.NText: Byte(0x63); Int(0x7FFFFFFE); Bytes(Collation); TableName(column); break;
				case SqlDbType.Text: Byte(0x23); Int(0x7FFFFFFF); Bytes(Collation); TableName(column); break;
				case SqlDbType.Image: Byte(0x22); Int(0x7FFFFFFF); TableName(column); break;
				case SqlDbType.Xml: Byte(0xF1); Byte(0); break;
				case SqlDbType.Variant: Byte(0x62); Int(8009); break;
				default: throw new SqlServerException(50000, "The stand-in cannot send the type " + t.DbType + ".");
			}
		}

		static byte Scale7(SqlType t) { return t.Scale > 7 ? (byte)7 : t.Scale; }
		static byte Precision(SqlType t) { return t.Precision == 0 ? (byte)18 : t.Precision; }

		void TableName(bool column)
		{
			if (!column)
				return;
			// Text, ntext and image columns name a fixed one-part table here, where SQL Server
			// gives the column's real table name.
			Byte(1);
			UsVarChar("t");
		}

		static bool IsPlp(SqlType t)
		{
			switch (t.DbType)
			{
				case SqlDbType.NVarChar: return IsMax(t, 4000);
				case SqlDbType.VarChar:
				case SqlDbType.VarBinary: return IsMax(t, 8000);
				case SqlDbType.Xml: return true;
			}
			return false;
		}

		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		static string Text(object v)
		{
			if (v is byte[])
				return Encoding.Unicode.GetString((byte[])v);
			if (v is bool)
				return (bool)v ? "1" : "0";
			return Convert.ToString(v, Inv);
		}

		static byte[] Binary(object v)
		{
			if (v is byte[])
				return (byte[])v;
			if (v is Guid)
				return ((Guid)v).ToByteArray();
			if (v is string)
				return Encoding.Unicode.GetBytes((string)v);
			throw new SqlServerException(257, "Implicit conversion from data type " + v.GetType().Name + " to varbinary is not allowed.");
		}

		/// <summary>A value in the format of its TYPE_INFO (null as the type's NULL).</summary>
		public void Value(SqlType t, object v)
		{
			bool isNull = v == null || v is DBNull;
			if (IsPlp(t))
			{
				if (isNull)
				{
					Long(-1);
					return;
				}
				byte[] data = t.DbType == SqlDbType.VarBinary ? Binary(v) : t.DbType == SqlDbType.VarChar ? Ansi.GetBytes(Text(v)) : Encoding.Unicode.GetBytes(Text(v));
				Long(data.Length);
				if (data.Length > 0)
				{
					Int(data.Length);
					Bytes(data);
				}
				Int(0);
				return;
			}
			switch (t.DbType)
			{
				case SqlDbType.NVarChar:
				case SqlDbType.NChar:
				case SqlDbType.VarChar:
				case SqlDbType.Char:
				case SqlDbType.VarBinary:
				case SqlDbType.Binary:
				case SqlDbType.Timestamp:
				{
					if (isNull)
					{
						UShort(0xFFFF);
						return;
					}
					byte[] data;
					string s = Text(v);
					if ((t.DbType == SqlDbType.NChar || t.DbType == SqlDbType.Char) && t.Length > s.Length)
						s = s.PadRight(t.Length);
					if (t.DbType == SqlDbType.NVarChar || t.DbType == SqlDbType.NChar)
						data = Encoding.Unicode.GetBytes(s);
					else if (t.DbType == SqlDbType.VarChar || t.DbType == SqlDbType.Char)
						data = Ansi.GetBytes(s);
					else
						data = Binary(v);
					UShort(data.Length);
					Bytes(data);
					return;
				}
				case SqlDbType.NText:
				case SqlDbType.Text:
				case SqlDbType.Image:
				{
					if (isNull)
					{
						Byte(0);
						return;
					}
					byte[] data = t.DbType == SqlDbType.NText ? Encoding.Unicode.GetBytes(Text(v)) : t.DbType == SqlDbType.Text ? Ansi.GetBytes(Text(v)) : Binary(v);
					// The text pointer and timestamp are sent as zero bytes in this stub, unlike
					// SQL Server, which sends a real text pointer and timestamp for the value.
					Byte(16);
					Bytes(new byte[16]);
					Bytes(new byte[8]);
					Int(data.Length);
					Bytes(data);
					return;
				}
				case SqlDbType.Variant:
					if (isNull)
						Int(0);
					else
						Variant(v);
					return;
			}
			if (isNull)
			{
				Byte(0);
				return;
			}
			switch (t.DbType)
			{
				case SqlDbType.Int: Byte(4); Int(Convert.ToInt32(v, Inv)); break;
				case SqlDbType.BigInt: Byte(8); Long(Convert.ToInt64(v, Inv)); break;
				case SqlDbType.SmallInt: Byte(2); UShort(Convert.ToInt16(v, Inv)); break;
				case SqlDbType.TinyInt: Byte(1); Byte(Convert.ToByte(v, Inv)); break;
				case SqlDbType.Bit: Byte(1); Byte(ToBool(v) ? 1 : 0); break;
				case SqlDbType.Float: Byte(8); Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, Inv))); break;
				case SqlDbType.Real: Byte(4); Bytes(BitConverter.GetBytes(Convert.ToSingle(v, Inv))); break;
				case SqlDbType.DateTime: Byte(8); DateTimeValue(ToDate(v)); break;
				case SqlDbType.SmallDateTime: Byte(4); SmallDateTimeValue(ToDate(v)); break;
				case SqlDbType.Date: Byte(3); DateValue(ToDate(v)); break;
				case SqlDbType.DateTime2:
				{
					DateTime d = ToDate(v);
					int len = TimeLength(Scale7(t));
					Byte(len + 3);
					TimeValue(d.TimeOfDay, Scale7(t), len);
					DateValue(d);
					break;
				}
				case SqlDbType.Time:
				{
					TimeSpan ts = v is TimeSpan ? (TimeSpan)v : ToDate(v).TimeOfDay;
					int len = TimeLength(Scale7(t));
					Byte(len);
					TimeValue(ts, Scale7(t), len);
					break;
				}
				case SqlDbType.DateTimeOffset:
				{
					DateTimeOffset o = v is DateTimeOffset ? (DateTimeOffset)v : new DateTimeOffset(ToDate(v), TimeSpan.Zero);
					int len = TimeLength(Scale7(t));
					Byte(len + 5);
					TimeValue(o.UtcDateTime.TimeOfDay, Scale7(t), len);
					DateValue(o.UtcDateTime);
					UShort((int)o.Offset.TotalMinutes);
					break;
				}
				case SqlDbType.Money:
				{
					long m = decimal.ToInt64(decimal.Round(Convert.ToDecimal(v, Inv) * 10000m));
					Byte(8);
					Int((int)(m >> 32));
					Int((int)m);
					break;
				}
				case SqlDbType.SmallMoney: Byte(4); Int(decimal.ToInt32(decimal.Round(Convert.ToDecimal(v, Inv) * 10000m))); break;
				case SqlDbType.Decimal: Byte(17); DecimalValue(Convert.ToDecimal(v, Inv), Precision(t), t.Scale); break;
				case SqlDbType.UniqueIdentifier: Byte(16); Bytes(ToGuid(v).ToByteArray()); break;
				default: throw new SqlServerException(50000, "The stand-in cannot send the type " + t.DbType + ".");
			}
		}

		static bool ToBool(object v)
		{
			var s = v as string;
			if (s != null)
				return s.Trim() != "0" && !s.Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
			return Convert.ToBoolean(v, Inv);
		}

		static DateTime ToDate(object v)
		{
			if (v is DateTime)
				return (DateTime)v;
			if (v is DateTimeOffset)
				return ((DateTimeOffset)v).DateTime;
			return Convert.ToDateTime(v, Inv);
		}

		static Guid ToGuid(object v)
		{
			if (v is Guid)
				return (Guid)v;
			if (v is byte[])
				return new Guid((byte[])v);
			return new Guid(Convert.ToString(v, Inv));
		}

		void DateTimeValue(DateTime d)
		{
			int days = (int)Math.Floor((d.Date - Epoch1900).TotalDays);
			long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
			if (ticks >= 300L * 86400)
			{
				days++;
				ticks = 0;
			}
			Int(days);
			Int((int)ticks);
		}

		void SmallDateTimeValue(DateTime d)
		{
			int minutes = (int)Math.Round(d.TimeOfDay.TotalMinutes);
			int days = (int)(d.Date - Epoch1900).TotalDays;
			if (minutes >= 1440)
			{
				days++;
				minutes = 0;
			}
			UShort(days);
			UShort(minutes);
		}

		void DateValue(DateTime d)
		{
			int days = (int)(d.Date - DateTime.MinValue).TotalDays;
			Byte(days);
			Byte(days >> 8);
			Byte(days >> 16);
		}

		static int TimeLength(byte scale) { return scale <= 2 ? 3 : scale <= 4 ? 4 : 5; }

		void TimeValue(TimeSpan ts, byte scale, int len)
		{
			long units = ts.Ticks;
			for (int s = 7; s > scale; s--)
				units /= 10;
			for (int i = 0; i < len; i++)
				Byte((int)(units >> (8 * i)));
		}

		void DecimalValue(decimal d, byte precision, byte scale)
		{
			SqlDecimal s = SqlDecimal.ConvertToPrecScale(new SqlDecimal(d), precision, scale);
			Byte(s.IsPositive ? 1 : 0);
			foreach (int part in s.Data)
				Int(part);
		}

		/// <summary>sql_variant: base type, property bytes, data.</summary>
		void Variant(object v)
		{
			long at = buffer.Position;
			Int(0);
			if (v is int) { Byte(0x38); Byte(0); Int((int)v); }
			else if (v is long) { Byte(0x7F); Byte(0); Long((long)v); }
			else if (v is short) { Byte(0x34); Byte(0); UShort((short)v); }
			else if (v is byte) { Byte(0x30); Byte(0); Byte((byte)v); }
			else if (v is bool) { Byte(0x32); Byte(0); Byte((bool)v ? 1 : 0); }
			else if (v is double) { Byte(0x3E); Byte(0); Long(BitConverter.DoubleToInt64Bits((double)v)); }
			else if (v is float) { Byte(0x3B); Byte(0); Bytes(BitConverter.GetBytes((float)v)); }
			else if (v is DateTime) { Byte(0x3D); Byte(0); DateTimeValue((DateTime)v); }
			else if (v is decimal) { Byte(0x6A); Byte(2); Byte(38); Byte(10); DecimalValue((decimal)v, 38, 10); }
			else if (v is Guid) { Byte(0x24); Byte(0); Bytes(((Guid)v).ToByteArray()); }
			else if (v is byte[]) { Byte(0xA5); Byte(2); UShort(8000); Bytes((byte[])v); }
			else
			{
				byte[] data = Encoding.Unicode.GetBytes(Text(v));
				Byte(0xE7);
				Byte(7);
				Bytes(Collation);
				UShort(8000);
				Bytes(data);
			}
			long end = buffer.Position;
			buffer.Position = at;
			Int((int)(end - at - 4));
			buffer.Position = end;
		}
		#endregion
	}
}
