// Stand-in for SQL Server (not the real product): reads the client's TDS messages (ALL_HEADERS, RPC
// parameters with their TYPE_INFO and values) into the engine's Parameter and CLR values.
using System;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>
	/// Decodes a client's request buffer by advancing the shared Position cursor. ReadParameter
	/// reads a name and status byte, ReadTypeInfo maps the type byte and its trailing length,
	/// precision, scale or collation bytes to a SqlType, and ReadValue uses that TypeInfo to pick
	/// PLP chunks or a 4-, 2-, 1-byte or fixed length before Decode, Fixed or Variant build the CLR
	/// value. Null length markers give DBNull.Value.
	/// </summary>
	sealed class TdsReader
	{
		static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

		readonly byte[] data;
		public int Position;

		public TdsReader(byte[] data, int position = 0)
		{
			this.data = data;
			Position = position;
		}

		public bool AtEnd { get { return Position >= data.Length; } }
		public byte Peek() { return data[Position]; }

		public byte Byte()
		{
			if (Position >= data.Length)
				throw new EndOfStreamException();
			return data[Position++];
		}
		public ushort UShort() { Need(2); ushort v = BitConverter.ToUInt16(data, Position); Position += 2; return v; }
		public int Int() { Need(4); int v = BitConverter.ToInt32(data, Position); Position += 4; return v; }
		public long Long() { Need(8); long v = BitConverter.ToInt64(data, Position); Position += 8; return v; }
		public byte[] Bytes(int n) { Need(n); byte[] b = new byte[n]; Buffer.BlockCopy(data, Position, b, 0, n); Position += n; return b; }
		public string Unicode(int chars) { Need(chars * 2); string s = Encoding.Unicode.GetString(data, Position, chars * 2); Position += chars * 2; return s; }
		public string BVarChar() { return Unicode(Byte()); }
		public string UsVarChar() { return Unicode(UShort()); }

		void Need(int n)
		{
			if (n < 0 || Position + n > data.Length)
				throw new EndOfStreamException();
		}

		/// <summary>Skips ALL_HEADERS, keeping nothing: all requests of a connection run on its one session.</summary>
		public void SkipAllHeaders()
		{
			// SQL Server reads the transaction descriptor in these headers to tie a request to a
			// transaction open on the connection; this stub drops that header with the rest.
			int total = BitConverter.ToInt32(data, Position);
			if (total >= 4 && Position + total <= data.Length)
				Position += total;
		}

		#region Parameters
		/// <summary>What TYPE_INFO says about a value: the TDS type byte and the SQL type.</summary>
		public sealed class TypeInfo
		{
			public byte Tds;
			public SqlType Type;
			public bool Plp;
			public bool LongLen;
		}

		public TypeInfo ReadTypeInfo()
		{
			var info = new TypeInfo { Tds = Byte() };
			switch (info.Tds)
			{
				case 0x26: info.Type = new SqlType(IntType(Byte())); break;
				case 0x30: info.Type = new SqlType(SqlDbType.TinyInt); break;
				case 0x34: info.Type = new SqlType(SqlDbType.SmallInt); break;
				case 0x38: info.Type = new SqlType(SqlDbType.Int); break;
				case 0x7F: info.Type = new SqlType(SqlDbType.BigInt); break;
				case 0x32: case 0x68: if (info.Tds == 0x68) Byte(); info.Type = new SqlType(SqlDbType.Bit); break;
				case 0x3E: info.Type = new SqlType(SqlDbType.Float); break;
				case 0x3B: info.Type = new SqlType(SqlDbType.Real); break;
				case 0x6D: info.Type = new SqlType(Byte() == 4 ? SqlDbType.Real : SqlDbType.Float); break;
				case 0x3D: info.Type = new SqlType(SqlDbType.DateTime); break;
				case 0x3A: info.Type = new SqlType(SqlDbType.SmallDateTime); break;
				case 0x6F: info.Type = new SqlType(Byte() == 4 ? SqlDbType.SmallDateTime : SqlDbType.DateTime); break;
				case 0x3C: info.Type = new SqlType(SqlDbType.Money); break;
				case 0x7A: info.Type = new SqlType(SqlDbType.SmallMoney); break;
				case 0x6E: info.Type = new SqlType(Byte() == 4 ? SqlDbType.SmallMoney : SqlDbType.Money); break;
				case 0x6A: case 0x6C: case 0x37: case 0x3F:
				{
					if (info.Tds == 0x6A || info.Tds == 0x6C)
						Byte();
					byte precision = Byte();
					byte scale = Byte();
					info.Type = new SqlType(SqlDbType.Decimal, 0, precision, scale);
					break;
				}
				case 0x24: Byte(); info.Type = new SqlType(SqlDbType.UniqueIdentifier); break;
				case 0x28: info.Type = new SqlType(SqlDbType.Date); break;
				case 0x29: info.Type = new SqlType(SqlDbType.Time, 0, 0, Byte()); break;
				case 0x2A: info.Type = new SqlType(SqlDbType.DateTime2, 0, 0, Byte()); break;
				case 0x2B: info.Type = new SqlType(SqlDbType.DateTimeOffset, 0, 0, Byte()); break;
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
				{
					int max = UShort();
					bool unicode = info.Tds == 0xE7 || info.Tds == 0xEF;
					if (info.Tds != 0xA5 && info.Tds != 0xAD)
						Bytes(5);
					info.Plp = max == 0xFFFF;
					SqlDbType type = info.Tds == 0xE7 ? SqlDbType.NVarChar : info.Tds == 0xEF ? SqlDbType.NChar : info.Tds == 0xA7 ? SqlDbType.VarChar
						: info.Tds == 0xAF ? SqlDbType.Char : info.Tds == 0xA5 ? SqlDbType.VarBinary : SqlDbType.Binary;
					info.Type = new SqlType(type, info.Plp ? -1 : unicode ? max / 2 : max);
					break;
				}
				case 0x63: case 0x23: case 0x22:
					Int();
					if (info.Tds != 0x22)
						Bytes(5);
					info.LongLen = true;
					info.Type = new SqlType(info.Tds == 0x63 ? SqlDbType.NText : info.Tds == 0x23 ? SqlDbType.Text : SqlDbType.Image, -1);
					break;
				case 0xF1:
					if (Byte() != 0)
					{
						// SQL Server validates typed XML against the named schema collection; this
						// stub reads the database, owner and collection names, then drops them and
						// keeps the value as plain text.
						BVarChar();
						BVarChar();
						UsVarChar();
					}
					info.Plp = true;
					info.Type = new SqlType(SqlDbType.Xml, -1);
					break;
				case 0x62:
					Int();
					info.Type = new SqlType(SqlDbType.Variant);
					break;
				default:
					// SQL Server also accepts parameter types this switch rejects, such as
					// table-valued and CLR user-defined types; here they end the request with
					// error 8016.
					throw new SqlServerException(8016, string.Format("The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{0:X2} is not supported by the stand-in.", info.Tds));
			}
			return info;
		}

		static SqlDbType IntType(int length)
		{
			return length == 1 ? SqlDbType.TinyInt : length == 2 ? SqlDbType.SmallInt : length == 8 ? SqlDbType.BigInt : SqlDbType.Int;
		}

		/// <summary>A value after its TYPE_INFO, as the CLR value the engine takes (or DBNull.Value).</summary>
		public object ReadValue(TypeInfo info)
		{
			if (info.Plp)
			{
				long total = Long();
				if (total == -1)
					return DBNull.Value;
				var ms = new MemoryStream();
				for (int chunk = Int(); chunk != 0; chunk = Int())
					ms.Write(Bytes(chunk), 0, chunk);
				return Decode(info.Type.DbType, ms.ToArray());
			}
			if (info.LongLen)
			{
				int length = Int();
				if (length == -1)
					return DBNull.Value;
				return Decode(info.Type.DbType, Bytes(length));
			}
			switch (info.Tds)
			{
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
				{
					int length = UShort();
					if (length == 0xFFFF)
						return DBNull.Value;
					return Decode(info.Type.DbType, Bytes(length));
				}
				case 0x62:
				{
					int length = Int();
					if (length <= 0)
						return DBNull.Value;
					return Variant(length);
				}
			}
			int fixedLength = FixedLength(info.Tds);
			int len = fixedLength >= 0 ? fixedLength : Byte();
			if (len == 0)
				return DBNull.Value;
			return Fixed(info.Type, len);
		}

		static int FixedLength(byte tds)
		{
			switch (tds)
			{
				case 0x30: case 0x32: return 1;
				case 0x34: return 2;
				case 0x38: case 0x3B: case 0x3A: case 0x7A: return 4;
				case 0x7F: case 0x3E: case 0x3D: case 0x3C: return 8;
			}
			return -1;
		}

		static object Decode(SqlDbType type, byte[] bytes)
		{
			switch (type)
			{
				case SqlDbType.NVarChar: case SqlDbType.NChar: case SqlDbType.NText: case SqlDbType.Xml:
				{
					string s = Encoding.Unicode.GetString(bytes);
					return type == SqlDbType.Xml && s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
				}
				case SqlDbType.VarChar: case SqlDbType.Char: case SqlDbType.Text:
					return TdsResponse.Ansi.GetString(bytes);
			}
			return bytes;
		}

		/// <summary>A fixed-size value of len bytes (INTN, BITN, FLTN, DATETIMN, MONEYN, DECIMALN, GUID, dates).</summary>
		object Fixed(SqlType type, int len)
		{
			switch (type.DbType)
			{
				case SqlDbType.TinyInt: return Byte();
				case SqlDbType.SmallInt: return (short)UShort();
				case SqlDbType.Int: return Int();
				case SqlDbType.BigInt: return Long();
				case SqlDbType.Bit: return Byte() != 0;
				case SqlDbType.Real: return BitConverter.ToSingle(Bytes(4), 0);
				case SqlDbType.Float: return BitConverter.Int64BitsToDouble(Long());
				case SqlDbType.DateTime:
				{
					int days = Int();
					uint ticks = (uint)Int();
					return Epoch1900.AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300.0 / 10000.0) * 10000);
				}
				case SqlDbType.SmallDateTime:
				{
					int days = UShort();
					int minutes = UShort();
					return Epoch1900.AddDays(days).AddMinutes(minutes);
				}
				case SqlDbType.Money:
				{
					long high = Int();
					long low = (uint)Int();
					return ((high << 32) | low) / 10000m;
				}
				case SqlDbType.SmallMoney: return Int() / 10000m;
				case SqlDbType.Decimal:
				{
					bool positive = Byte() == 1;
					int[] parts = new int[4];
					for (int i = 0; i < (len - 1) / 4; i++)
						parts[i] = Int();
					return new SqlDecimal(type.Precision == 0 ? (byte)38 : type.Precision, type.Scale, positive, parts).Value;
				}
				case SqlDbType.UniqueIdentifier: return new Guid(Bytes(16));
				case SqlDbType.Date: return DateOf(Bytes(3), 0);
				case SqlDbType.Time: return TimeOf(Bytes(len), 0, len, type.Scale);
				case SqlDbType.DateTime2:
				{
					byte[] b = Bytes(len);
					return DateOf(b, len - 3).Add(TimeOf(b, 0, len - 3, type.Scale));
				}
				case SqlDbType.DateTimeOffset:
				{
					byte[] b = Bytes(len);
					DateTime utc = DateOf(b, len - 5).Add(TimeOf(b, 0, len - 5, type.Scale));
					var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(b, len - 2));
					return new DateTimeOffset(utc.Add(offset), offset);
				}
			}
			Bytes(len);
			return DBNull.Value;
		}

		static DateTime DateOf(byte[] b, int at)
		{
			return DateTime.MinValue.AddDays(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16));
		}

		static TimeSpan TimeOf(byte[] b, int at, int len, byte scale)
		{
			long units = 0;
			for (int i = len - 1; i >= 0; i--)
				units = (units << 8) | b[at + i];
			for (int s = scale; s < 7; s++)
				units *= 10;
			return new TimeSpan(units);
		}

		/// <summary>sql_variant: base type, property bytes, data.</summary>
		object Variant(int length)
		{
			int end = Position + length;
			byte baseType = Byte();
			int propLength = Byte();
			byte[] props = Bytes(propLength);
			int dataLength = end - Position;
			object value;
			switch (baseType)
			{
				case 0xE7: case 0xEF: value = Encoding.Unicode.GetString(Bytes(dataLength)); break;
				case 0xA7: case 0xAF: value = TdsResponse.Ansi.GetString(Bytes(dataLength)); break;
				case 0xA5: case 0xAD: value = Bytes(dataLength); break;
				case 0x6A: case 0x6C: case 0x37: case 0x3F:
					value = Fixed(new SqlType(SqlDbType.Decimal, 0, props[0], props[1]), dataLength);
					break;
				default:
				{
					var info = new TypeInfo { Tds = baseType, Type = BaseType(baseType, dataLength, props) };
					value = Fixed(info.Type, dataLength);
					break;
				}
			}
			Position = end;
			return value;
		}

		static SqlType BaseType(byte tds, int length, byte[] props)
		{
			switch (tds)
			{
				case 0x30: return new SqlType(SqlDbType.TinyInt);
				case 0x34: return new SqlType(SqlDbType.SmallInt);
				case 0x38: return new SqlType(SqlDbType.Int);
				case 0x7F: return new SqlType(SqlDbType.BigInt);
				case 0x32: return new SqlType(SqlDbType.Bit);
				case 0x3E: return new SqlType(SqlDbType.Float);
				case 0x3B: return new SqlType(SqlDbType.Real);
				case 0x3D: return new SqlType(SqlDbType.DateTime);
				case 0x3A: return new SqlType(SqlDbType.SmallDateTime);
				case 0x3C: return new SqlType(SqlDbType.Money);
				case 0x7A: return new SqlType(SqlDbType.SmallMoney);
				case 0x24: return new SqlType(SqlDbType.UniqueIdentifier);
				case 0x28: return new SqlType(SqlDbType.Date);
				case 0x29: return new SqlType(SqlDbType.Time, 0, 0, props.Length > 0 ? props[0] : (byte)7);
				case 0x2A: return new SqlType(SqlDbType.DateTime2, 0, 0, props.Length > 0 ? props[0] : (byte)7);
				case 0x2B: return new SqlType(SqlDbType.DateTimeOffset, 0, 0, props.Length > 0 ? props[0] : (byte)7);
			}
			throw new SqlServerException(8016, string.Format("The sql_variant base type 0x{0:X2} is not supported by the stand-in.", tds));
		}

		/// <summary>One RPC parameter: name, status flags, TYPE_INFO and value.</summary>
		public Parameter ReadParameter()
		{
			string name = BVarChar();
			byte status = Byte();
			TypeInfo info = ReadTypeInfo();
			object value = ReadValue(info);
			return new Parameter { Name = name.Length == 0 ? null : name, Type = info.Type, Value = value, IsOutput = (status & 0x01) != 0 };
		}
		#endregion
	}
}
