/*
 * Wraps a SqlDataReader so the data layer reads rows through one class that HTML-encodes text by
 * default. GetString, GetSqlString and Value<T> pass string values through
 * BXStringUtility.HtmlEncodeEx, while the Raw variants, GetValue, the indexers and the SqlXxx
 * getters other than GetSqlString return text unencoded. Null handling is reshaped too: GetValue,
 * GetValues and Value<T> turn DBNull into null or default(T), and the GetNullable methods
 * substitute null, DateTime.MinValue or 0. The other members forward to the wrapped reader until
 * Close drops it.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Threading;
using Nordenex.Services.Text;

namespace Nordenex.DataLayer
{
    /// <summary>
    /// Обертка над <see cref="SqlDataReader"/>. Строковые значения по умолчанию возвращаются HTML-кодированными.
    /// </summary>
    public class BXSqlDataReader : BXDataReader, IDataReader, IDisposable, IDataRecord
    {
        /// <summary>
        /// Every public member forwards to this reader; Close sets it to null, so any call after
        /// Close, other than Close and IsClosed, throws NullReferenceException instead of the
        /// usual closed-reader error.
        /// </summary>
        protected SqlDataReader _reader;
        /// <summary>
        /// Shared by all instances and incremented atomically, so readers built on different
        /// threads still get distinct ObjectID values.
        /// </summary>
        private static int _objectTypeCount;
        internal readonly int ObjectID;

        public BXSqlDataReader(SqlDataReader reader)
        {
            // The ID is taken before the null check so the exception message can name it; a failed
            // construction still uses up a number.
            ObjectID = Interlocked.Increment(ref _objectTypeCount);
            _reader = reader;
            if (_reader == null)
            {
                throw new InvalidOperationException("Reader is null in SqlDataReader, ObjectID = " + ObjectID);
            }
        }

        /// <summary>
        /// A second Close, such as the Dispose at the end of a using block, does nothing.
        /// </summary>
        public override void Close()
        {
            if (_reader != null)
                _reader.Close();
            _reader = null;
        }

        public override bool GetBoolean(int i)
        {
            return _reader.GetBoolean(i);
        }

        public override byte GetByte(int i)
        {
            return _reader.GetByte(i);
        }

        public override long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            return _reader.GetBytes(i, dataIndex, buffer, bufferIndex, length);
        }

        public override char GetChar(int i)
        {
            // Throws for every column, while GetChars still forwards to the wrapped reader.
            throw new InvalidOperationException();
        }

        public override long GetChars(int i, long dataIndex, char[] buffer, int bufferIndex, int length)
        {
            return _reader.GetChars(i, dataIndex, buffer, bufferIndex, length);
        }

        public override string GetDataTypeName(int i)
        {
            return _reader.GetDataTypeName(i);
        }

        public override DateTime GetDateTime(int i)
        {
            return _reader.GetDateTime(i);
        }

        public override decimal GetDecimal(int i)
        {
            return _reader.GetDecimal(i);
        }

        public override double GetDouble(int i)
        {
            return _reader.GetDouble(i);
        }

        public override IEnumerator GetEnumerator()
        {
            return _reader.GetEnumerator();
        }

        public override Type GetFieldType(int i)
        {
            return _reader.GetFieldType(i);
        }

        public override float GetFloat(int i)
        {
            return _reader.GetFloat(i);
        }

        public override Guid GetGuid(int i)
        {
            return _reader.GetGuid(i);
        }

        public override short GetInt16(int i)
        {
            return _reader.GetInt16(i);
        }

        public override int GetInt32(int i)
        {
            return _reader.GetInt32(i);
        }

        public override long GetInt64(int i)
        {
            return _reader.GetInt64(i);
        }

        public virtual string GetNullableString(int i)
        {
            if (!_reader.IsDBNull(i))
            {
                // Unlike GetString, the text comes back without HTML encoding.
                return _reader.GetString(i);
            }
            return null;
        }

        public virtual DateTime GetNullableDateTime(int i)
        {
            if (!_reader.IsDBNull(i))
            {
                return _reader.GetDateTime(i);
            }
            // A NULL column and a stored DateTime.MinValue both come back as DateTime.MinValue, so
            // the caller cannot tell them apart from this result.
            return DateTime.MinValue;
        }

        public virtual int GetNullableInt(int i)
        {
            if (!_reader.IsDBNull(i))
            {
                return _reader.GetInt32(i);
            }
            // A NULL column and a stored 0 both come back as 0.
            return 0;
        }

        public override string GetName(int i)
        {
            return _reader.GetName(i);
        }

        public override int GetOrdinal(string name)
        {
            return _reader.GetOrdinal(name);
        }

        public override Type GetProviderSpecificFieldType(int i)
        {
            return _reader.GetProviderSpecificFieldType(i);
        }

        public override object GetProviderSpecificValue(int i)
        {
            return _reader.GetProviderSpecificValue(i);
        }

        public override int GetProviderSpecificValues(object[] values)
        {
            return _reader.GetProviderSpecificValues(values);
        }

        public override DataTable GetSchemaTable()
        {
            return _reader.GetSchemaTable();
        }

        public virtual SqlBinary GetSqlBinary(int i)
        {
            return _reader.GetSqlBinary(i);
        }

        public virtual SqlBoolean GetSqlBoolean(int i)
        {
            return _reader.GetSqlBoolean(i);
        }

        public virtual SqlByte GetSqlByte(int i)
        {
            return _reader.GetSqlByte(i);
        }

        public virtual SqlBytes GetSqlBytes(int i)
        {
            return _reader.GetSqlBytes(i);
        }

        public virtual SqlChars GetSqlChars(int i)
        {
            return _reader.GetSqlChars(i);
        }

        public virtual SqlDateTime GetSqlDateTime(int i)
        {
            return _reader.GetSqlDateTime(i);
        }

        public virtual SqlDecimal GetSqlDecimal(int i)
        {
            return _reader.GetSqlDecimal(i);
        }

        public virtual SqlDouble GetSqlDouble(int i)
        {
            return _reader.GetSqlDouble(i);
        }

        public virtual SqlGuid GetSqlGuid(int i)
        {
            return _reader.GetSqlGuid(i);
        }

        public virtual SqlInt16 GetSqlInt16(int i)
        {
            return _reader.GetSqlInt16(i);
        }

        public virtual SqlInt32 GetSqlInt32(int i)
        {
            return _reader.GetSqlInt32(i);
        }

        public virtual SqlInt64 GetSqlInt64(int i)
        {
            return _reader.GetSqlInt64(i);
        }

        public virtual SqlMoney GetSqlMoney(int i)
        {
            return _reader.GetSqlMoney(i);
        }

        public virtual SqlSingle GetSqlSingle(int i)
        {
            return _reader.GetSqlSingle(i);
        }

        public virtual SqlString GetSqlString(int i)
        {
            // Reading Value on a NULL SqlString throws, so a NULL column is returned as it is.
            SqlString raw = _reader.GetSqlString(i);
            if (raw.IsNull)
                return raw;
            return new SqlString(BXStringUtility.HtmlEncodeEx(raw.Value), raw.LCID, raw.SqlCompareOptions);
        }

        public virtual SqlString GetSqlStringRaw(int i)
        {
            return _reader.GetSqlString(i);
        }

        public virtual object GetSqlValue(int i)
        {
            // Text columns come back as unencoded SqlString values here and in GetSqlValues,
            // unlike GetSqlString.
            return _reader.GetSqlValue(i);
        }

        public virtual int GetSqlValues(object[] values)
        {
            return _reader.GetSqlValues(values);
        }

        public virtual SqlXml GetSqlXml(int i)
        {
            return _reader.GetSqlXml(i);
        }

        public override string GetString(int i)
        {
            // SqlDataReader.GetString throws on a NULL column, so a nullable column needs an
            // IsDBNull check first, or GetNullableString, which returns the text unencoded.
            return BXStringUtility.HtmlEncodeEx(_reader.GetString(i));
        }

        public override string GetStringRaw(int i)
        {
            return _reader.GetString(i);
        }

        public override object GetValue(int i)
        {
            // Returns null rather than DBNull.Value and leaves strings unencoded; Value<T> and
            // ValueRaw<T> rely on this for their cast.
            if (IsDBNull(i))
            {
                return null;
            }
            return _reader.GetValue(i);
        }

        public override int GetValues(object[] values)
        {
            // The wrapped reader fills NULL columns with DBNull.Value and the loop below
            // overwrites those slots with null; the returned count is the wrapped reader's number
            // of filled slots.
            int count = _reader.GetValues(values);
            if (values != null)
            {
                for (int index = 0; index < _reader.FieldCount; index++)
                {
                    if (IsDBNull(index))
                    {
                        values[index] = null;
                    }
                }
            }
            return count;
        }

        public override bool IsDBNull(int i)
        {
            return _reader.IsDBNull(i);
        }

        public override bool NextResult()
        {
            return _reader.NextResult();
        }

        public override bool Read()
        {
            return _reader.Read();
        }

        public T Value<T>(int i)
        {
            T result;
            // The DBNull check is needed because GetValue gives null, and casting null to a value
            // type would throw; an int column that is NULL yields 0 here instead.
            if (IsDBNull(i))
            {
                result = default(T);
            }
            else
            {
                // This is an unboxing cast, so T must match the column's CLR type exactly: an int
                // column read as Value<long> throws InvalidCastException.
                result = (T)GetValue(i);
            }
            // Testing through object lets both Value<string> and Value<object> encode text
            // columns; for any other value the as-cast gives null and the value passes through
            // unchanged.
            string text = (object)result as string;
            if (text != null)
            {
                object encoded = BXStringUtility.HtmlEncodeEx(text);
                result = (T)encoded;
            }
            return result;
        }

        /// <summary>
        /// Same steps as Value&lt;T&gt; without the encoding, so strings come back as stored.
        /// </summary>
        public T ValueRaw<T>(int i)
        {
            T result;
            if (IsDBNull(i))
            {
                result = default(T);
            }
            else
            {
                result = (T)GetValue(i);
            }
            return result;
        }

        public T Value<T>(string name)
        {
            // GetOrdinal throws IndexOutOfRangeException when no column has this name.
            return Value<T>(GetOrdinal(name));
        }

        public T ValueRaw<T>(string name)
        {
            return ValueRaw<T>(GetOrdinal(name));
        }

        public override int Depth
        {
            get { return _reader.Depth; }
        }

        public override int FieldCount
        {
            get { return _reader.FieldCount; }
        }

        public override bool HasRows
        {
            get { return _reader.HasRows; }
        }

        public override bool IsClosed
        {
            // After Close _reader is null, so this reports closed without touching it.
            get { return _reader == null || _reader.IsClosed; }
        }

        public override object this[int i]
        {
            // The indexers forward unchanged: NULL columns come back as DBNull.Value and strings
            // unencoded, unlike GetValue and GetString.
            get { return _reader[i]; }
        }

        public override object this[string name]
        {
            get { return _reader[name]; }
        }

        public override int RecordsAffected
        {
            get { return _reader.RecordsAffected; }
        }

        public override int VisibleFieldCount
        {
            get { return _reader.VisibleFieldCount; }
        }
    }
}
