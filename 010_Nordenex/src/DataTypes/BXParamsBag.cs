/*
 * Provides a string-keyed dictionary with forgiving typed reads and its own text and XML forms.
 * Each typed reader looks the key up in the base dictionary and treats a missing key or a null
 * value as failure. The numeric, date and bool readers then convert with System.Convert and turn
 * any conversion exception into false. The Get wrappers map false to a caller default. Add
 * overwrites rather than throws, and Assign, Override and the converters all go through it;
 * ReadXml writes through the indexer. ToString and FromString delegate to BXSerializer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Nordenex.Services;


namespace Nordenex.DataTypes
{
    [Serializable]
    public class BXParamsBag<T> : Dictionary<string, T>, ISerializable, IXmlSerializable
    {
        #region Public constants
        
        /// <summary>
        /// Maps one entry, given its key and value, to a result of type R; ToList and both
        /// ToParamsBag overloads use it.
        /// </summary>
        public delegate R ItemConverter<R>(string key, T value);
        
        #endregion


        #region Constructors

        /// <summary>
        /// Keys are matched with BXInvariantComparer; the IDictionary copy constructor passes the
        /// same comparer.
        /// </summary>
        public BXParamsBag()
            : base(new BXInvariantComparer())
        {
        }

        /// <summary>
        /// Builds a bag from BXSerializer text; null or empty input gives an empty bag.
        /// </summary>
        public BXParamsBag(string input)
            : this()
        {
            if (string.IsNullOrEmpty(input))
                return;

            IDictionary deserialized = null;
            // Any deserialization failure is swallowed and leaves the bag empty, including text
            // that does not yield an IDictionary, since that cast is inside the try; FromString
            // throws instead.
            try
            {
                deserialized = (IDictionary)BXSerializer.Deserialize(input);
            }
            catch
            {
            }

            if (deserialized != null)
            {
                Clear();

                // The key and value casts sit outside the try, so an entry whose key is not a
                // string or whose value is not a T throws here; keys that repeat under the
                // comparer overwrite through Add.
                foreach (DictionaryEntry kv in deserialized)
                {
                    Add((string)kv.Key, (T)kv.Value);
                }
            }
        }

        public BXParamsBag(IDictionary<string, T> source)
            : base(source, new BXInvariantComparer())
        {
        }

        /// <summary>
        /// Used by binary serialization through ISerializable; the base Dictionary restores the
        /// entries from info.
        /// </summary>
        protected BXParamsBag(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion Constructors
       

        #region Public methods

        public T Get(string key)
        {
            return Get(key, default(T));
        }

        /// <summary>
        /// Uses ContainsKey and then the indexer, so a key stored with a null value returns null
        /// rather than defaultValue; GetString, by contrast, treats a stored null as missing.
        /// </summary>
        public T Get(string key, T defaultValue)
        {
            if (ContainsKey(key))
                return this[key];
            else
                return defaultValue;
        }

        public R Get<R>(string key)
        {
            return this.Get<R>(key, default(R));
        }

        /// <summary>
        /// Routes through TryGetValue&lt;R&gt;, so defaultValue comes back whenever either the
        /// lookup or the conversion fails.
        /// </summary>
        public R Get<R>(string key, R defaultValue)
        {
            R ret;
            if(this.TryGetValue(key, out ret) == false)
                return defaultValue;

            return ret;
        }

        /// <summary>
        /// Picks a path by R. For bool it reuses TryGetBool, so "Y" and "N" are accepted. For
        /// string it reuses TryGetString, so any non-null value succeeds. Every other R is looked
        /// up in the base dictionary and converted here.
        /// </summary>
        public bool TryGetValue<R>(string key, out R value)
        {
            if (typeof(R) == typeof(bool))
            {
                bool result;
                if (!TryGetBool(key, out result))
                {
                    value = default(R);
                    return false;
                }
                else
                {
                    value = (R)(object)result;
                    return true;
                }
            }
            else if (typeof(R) == typeof(string))
            {
                string result;
                if (!TryGetString(key, out result))
                {
                    value = default(R);
                    return false;
                }
                else
                {
                    value = (R)(object)result;
                    return true;
                }
            }
            else
            {
                T t;
                if (!base.TryGetValue(key, out t))
                {
                    value = default(R);
                    return false;
                }

                // A stored value that is already of type R is returned as it is, without
                // conversion.
                if (t is R)
                {
                    value = (R)(object)t;
                    return true;
                }

                // An empty string counts as absent: with R = int, a stored "" returns false with
                // value 0.
                var s = t as string;
                if (s != null && s.Length == 0)
                {
                    value = default(R);
                    return false;
                }

                // Convert.ChangeType handles the rest: with T = object holding "42" and R = int,
                // the result is 42. A value that does not parse or is not IConvertible lands in
                // the catch and returns false.
                try
                {
                    value = (R)Convert.ChangeType(t, typeof(R));
                    return true;
                }
                catch { }

                value = default(R);
                return false;
            }


        }

        public bool GetBool(string key)
        {
            return GetBool(key, false);
        }

        public bool GetBool(string key, bool defaultValue)
        {
            bool ret;
            if (!TryGetBool(key, out ret))
                return defaultValue;

            return ret;
        }

        /// <summary>
        /// Tries Convert.ToBoolean first, which accepts real booleans, numbers (non-zero is true)
        /// and the strings "True" and "False" in any case.
        /// </summary>
        public bool TryGetBool(string key, out bool value)
        {
            T v;
            if (!base.TryGetValue(key, out v) || v == null)
            {
                value = false;
                return false;
            }

            bool ret;
            try
            {
                ret = Convert.ToBoolean(v);
            }
            catch
            {
                // This fallback handles strings that Convert rejects: "Y" or "y" gives true, and
                // "N" or "n" gives false. Anything else fails with value false, for example the
                // string "1".
                string vs = v.ToString();
                if (string.Equals(vs, "Y", StringComparison.OrdinalIgnoreCase))
                    ret = true;
                else if (string.Equals(vs, "N", StringComparison.OrdinalIgnoreCase))
                    ret = false;
                else
                {
                    value = false;
                    return false;
                }
            }

            value = ret;
            return true;
        }

        public int GetInt(string key)
        {
            return GetInt(key, 0);
        }

        public int GetInt(string key, int defaultValue)
        {
            int ret;
            if(!TryGetInt(key, out ret))
                return defaultValue;
            return ret;
        }

        /// <summary>
        /// Convert.ToInt32 parses strings with the current culture and rounds fractions to even, so
        /// 2.5 gives 2. Out-of-range input such as 3000000000 throws OverflowException, which is
        /// caught and returns false.
        /// </summary>
        public bool TryGetInt(string key, out int value)
        {
            T v;
            if(!base.TryGetValue(key, out v) || v == null)
            {
                value = 0;
                return false;
            }

            int ret;
            try
            {
                ret = Convert.ToInt32(v);
            }
            catch
            {
                value = 0;
                return false;
            }

            value = ret;
            return true;
        }

        public long GetLong(string key)
        {
            return GetLong(key, 0);
        }
        
        public long GetLong(string key, long defaultValue)
        {
            long ret;
            if(!TryGetLong(key, out ret))
                return defaultValue;
            return ret;
        }

        /// <summary>
        /// Follows the same rules as TryGetInt but uses Convert.ToInt64, so only values beyond the
        /// long range overflow.
        /// </summary>
        public bool TryGetLong(string key, out long value)
        {
            T v;
            if(!base.TryGetValue(key, out v) || v == null)
            {
                value = 0;
                return false;
            }

            long ret;
            try
            {
                ret = Convert.ToInt64(v);
            }
            catch
            {
                value = 0;
                return false;
            }

            value = ret;
            return true;
        }

        public double GetDouble(string key)
        {
            return GetDouble(key, 0);
        }

        public double GetDouble(string key, double defaultValue)
        {
            double ret;
            if(!TryGetDouble(key, out ret))
                return defaultValue;
            return ret;
        }

        /// <summary>
        /// Strings are parsed with the current culture, so the accepted decimal separator depends
        /// on the thread's culture.
        /// </summary>
        public bool TryGetDouble(string key, out double value)
        {
            T v;
            if(!base.TryGetValue(key, out v) || v == null)
            {
                value = 0;
                return false;
            }

            double ret;
            try
            {
                ret = Convert.ToDouble(v);
            }
            catch
            {
                value = 0;
                return false;
            }

            value = ret;
            return true;
        }

        /// <summary>
        /// Has no Get wrapper; on failure, value is left at DateTime.MinValue.
        /// </summary>
        public bool TryGetDateTime(string key, out DateTime value)
        {
            T v;
            if (!base.TryGetValue(key, out v) || v == null)
            {
                value = default(DateTime);
                return false;
            }

            DateTime ret;
            try
            {
                ret = Convert.ToDateTime(v);
            }
            catch
            {
                value = default(DateTime);
                return false;
            }

            value = ret;
            return true;
        }

        /// <summary>
        /// Works like TryGetDouble but goes through Convert.ToDecimal; it has no Get wrapper
        /// either.
        /// </summary>
        public bool TryGetDecimal(string key, out decimal value)
        {
            T v;
            if (!base.TryGetValue(key, out v) || v == null)
            {
                value = 0;
                return false;
            }

            decimal ret;
            try
            {
                ret = Convert.ToDecimal(v);
            }
            catch
            {
                value = 0;
                return false;
            }

            value = ret;
            return true;
        }

        public float GetFloat(string key)
        {
            return GetFloat(key, 0);
        }

        public float GetFloat(string key, float defaultValue)
        {
            float ret;
            if(!TryGetFloat(key, out ret))
                return defaultValue;
            return ret;
        }

        public bool TryGetFloat(string key, out float value)
        {
            T v;
            if(!base.TryGetValue(key, out v) || v == null)
            {
                value = 0;
                return false;
            }

            float ret;
            try
            {
                ret = Convert.ToSingle(v);
            }
            catch
            {
                value = 0;
                return false;
            }

            value = ret;
            return true;
        }

        public string GetString(string key)
        {
            return GetString(key, null);
        }

        public string GetString(string key, string defaultValue)
        {
            string ret;
            if(!TryGetString(key, out ret))
                return defaultValue;
            return ret;
        }

        /// <summary>
        /// Succeeds for any non-null value by calling its ToString, so a stored int 5 reads as "5";
        /// only a missing key or a null value fails.
        /// </summary>
        public bool TryGetString(string key, out string value)
        {
            T v;
            if(!base.TryGetValue(key, out v) || v == null)
            {
                value = null;
                return false;
            }

            value = v.ToString();
            return true;
        }

        /// <summary>
        /// Produces the text that the string constructor and FromString read back.
        /// </summary>
        public override string ToString()
        {
            return BXSerializer.Serialize(this);
        }

        /// <summary>
        /// Unlike the string constructor, this wraps deserialization errors in
        /// SerializationException. The final cast is outside the try, so text that yields another
        /// type throws InvalidCastException.
        /// </summary>
        public static BXParamsBag<T> FromString(string serialized)
        {
            object result;
            try
            {
                result = BXSerializer.Deserialize(serialized);
            }
            catch (Exception e)
            {
                throw new SerializationException("Error during deserialization of BXParamsBag", e);
            }
            return (BXParamsBag<T>)result;
        }

        /// <summary>
        /// Hides Dictionary.Add: writing through the indexer means a duplicate key replaces the old
        /// value instead of throwing. Calls made through a Dictionary or IDictionary reference
        /// still reach the base Add.
        /// </summary>
        public void Add(string key, T value)
        {
            this[key] = value;
        }

        /// <summary>
        /// Results follow the dictionary's enumeration order, with one converter call per entry.
        /// </summary>
        public List<R> ToList<R>(ItemConverter<R> converter)
        {
            List<R> result = new List<R>();
            foreach (var pair in this)
            {
                result.Add(converter(pair.Key, pair.Value));
            }
            return result;
        }

        /// <summary>
        /// The converter may change keys; if two entries map to the same key, the later one in
        /// enumeration order wins, since Add overwrites.
        /// </summary>
        public BXParamsBag<R> ToParamsBag<R>(ItemConverter<KeyValuePair<string, R>> converter)
        {
            BXParamsBag<R> result = new BXParamsBag<R>();
            foreach (var pair in this)
            {
                KeyValuePair<string, R> kv = converter(pair.Key, pair.Value);
                result.Add(kv.Key, kv.Value);
            }
            return result;
        }

        /// <summary>
        /// Keeps each key and replaces only its value.
        /// </summary>
        public BXParamsBag<R> ToParamsBag<R>(ItemConverter<R> converter)
        {
            BXParamsBag<R> result = new BXParamsBag<R>();
            foreach (var pair in this)
            {
                R value = converter(pair.Key, pair.Value);
                result.Add(pair.Key, value);
            }
            return result;
        }

        /// <summary>
        /// Replaces the contents with those of source. The self check must come before Clear, or
        /// clearing this would also empty the source being copied. A null source leaves the bag
        /// empty.
        /// </summary>
        public void Assign(IDictionary<string, T> source)
        {
            if (ReferenceEquals(this, source))
                return;

            Clear();

            if (source == null)
                return;

            foreach (var pair in source)
            {
                Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Merges source into this bag: source values win on shared keys and all other keys stay. A
        /// null source or this same bag changes nothing.
        /// </summary>
        public void Override(IDictionary<string, T> source)
        {
            if (source == null)
                return;

            if (ReferenceEquals(this, source))
                return;

            foreach (var pair in source)
            {
                this.Add(pair.Key, pair.Value);
            }
        }
        #endregion Public methods


        #region Implementation of IXmlSerializable

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the shape that WriteXml writes: a wrapper element holding zero or more value
        /// elements with a key attribute and an optional type attribute. An empty wrapper is passed
        /// with one Read. Entries already in the bag are kept, and entries with the same key are
        /// overwritten.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            // Steps past the wrapper start tag and any whitespace to reach its first child.
            do
            {
                reader.Read();
            } while (reader.NodeType == XmlNodeType.Whitespace);

            if (reader.NodeType == XmlNodeType.Element && reader.Name == "value")
            {

                Type commonValueType = typeof(T);
                // Holds one XmlSerializer per value type, reused for every entry in this call.
                Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();


                do
                {
                    string key = reader.GetAttribute("key");
                    string type = reader.GetAttribute("type");

                    T value;
                    if(!reader.IsEmptyElement)
                    {
                        reader.ReadStartElement();
                        while (reader.NodeType == XmlNodeType.Whitespace)
                            reader.Read();
                        
                        // With no type attribute the value is read as a T. A named type must
                        // resolve and be assignable to T; otherwise reading stops with an
                        // XmlException.
                        Type valueType = string.IsNullOrEmpty(type) ? commonValueType : Type.GetType(type, false);
                        if (valueType == null || !commonValueType.IsAssignableFrom(valueType))
                            throw new XmlException("Unsupported value type in BXParamsBag: " + type);
                        XmlSerializer serializer;
                        if (!serializers.TryGetValue(valueType, out serializer))
                            serializers[valueType] = serializer = new XmlSerializer(valueType);

                        value = (T)serializer.Deserialize(reader);
                        
                        while (reader.NodeType == XmlNodeType.Whitespace)
                            reader.Read();
                        
                        reader.ReadEndElement();
                        while (reader.NodeType == XmlNodeType.Whitespace)
                            reader.Read();
                    }
                    else
                    {
                        // An empty value element, which WriteXml produces for a null value, reads
                        // back as default(T).
                        do
                        {
                            reader.Read();
                        } while (reader.NodeType == XmlNodeType.Whitespace);
                        value = default(T);
                    }

                    this[key] = value;
                } while (reader.NodeType == XmlNodeType.Element && reader.Name == "value");

                while (reader.NodeType == XmlNodeType.Whitespace)
                    reader.Read();
            }
            // Consumes the wrapper's end tag, which leaves the reader past the bag.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes one value element per entry, carrying its key; an empty bag writes nothing.
        /// </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            if (this.Count == 0)
                return;

            Type commonValueType = typeof(T);
            Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();
            
            foreach (var pair in this)
            {
                writer.WriteStartElement("value");
                writer.WriteAttributeString("key", pair.Key);

                // A null value yields an element with only the key attribute.
                if (pair.Value != null)
                {
                    Type type = pair.Value.GetType();

                    // The type attribute is written only when the runtime type is not exactly T,
                    // such as a subclass of T, so that ReadXml can choose the matching serializer.
                    if(ReferenceEquals(type, commonValueType) == false)
                        writer.WriteAttributeString("type", type.AssemblyQualifiedName);

                    XmlSerializer serializer;
                    if (!serializers.TryGetValue(type, out serializer))
                        serializers[type] = serializer = new XmlSerializer(type);

                    serializer.Serialize(writer, pair.Value);
                }

                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
