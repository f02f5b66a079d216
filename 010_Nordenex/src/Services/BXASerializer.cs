/*
 * Serializes object graphs to strings with ASP.NET's ObjectStateFormatter, after rewriting values
 * that formatter is not given directly. MapData turns dictionaries, lists, arrays and
 * IBXSerializable objects into ArrayLists headed by a tag, a type id and an item count, and
 * registers each type in a MetaData table. UnMapData reverses this using the same table. The
 * MetaData instance is state shared across calls, so text can only be read back by a serializer
 * holding the metadata that wrote it. SerializationResult carries that metadata together with one
 * or more serialized strings. The IFormatter and IStateFormatter members forward to these methods.
 */
using System.Xml.Serialization;

namespace Nordenex.Services {

	// Advanced AjaxSerializer

	public class BXASerializer : System.Web.UI.IStateFormatter, System.Runtime.Serialization.IFormatter {
		private const int InitialBufferSize = 24;

		/// <summary>
		/// Tags written as the first element of a mapped ArrayList. UnMapData treats a list whose
		/// first element is one of these ints as mapped data, and any other list as a plain value.
		/// </summary>
		private const int DTM_IDic = 65360;
		private const int DTM_IList = 65365;
		private const int DTM_IArray = 65376;
		private const int DTM_ISer = 65392;

		// Get The Formatter
		protected System.Web.UI.ObjectStateFormatter Format {
			get {
				return this._formatter;
			}
		}

		// MetaData
		private BXASerializer.MetaData _metaData;

		// Get or Set The Meta-Data
		public MetaData SerializedMetaData {
			// Created on first use, so a new serializer starts with an empty type table. Every
			// Serialize call then adds to that same table.
			get {
				// If we have none, initilaze it
				if (this._metaData == null) {
					this._metaData = new BXASerializer.MetaData();
				}
				return _metaData;
			}
			// Replacing the metadata changes which type ids UnMapData can resolve. The
			// SerializationResult overloads set it from the result before they do any work.
			set {
				this._metaData = value;
				return;
			}

		}

		#region Interface

		System.Runtime.Serialization.SerializationBinder System.Runtime.Serialization.IFormatter.Binder {
			// This formatter uses no binder, and an assigned one is ignored.
			get {
				return null;
			}
			set {
			}
		}
		System.Runtime.Serialization.StreamingContext System.Runtime.Serialization.IFormatter.Context {
			// A new context covering all states is returned on every read, and the setter discards
			// its value.
			get {
				return new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.All);
			}
			set {
			}
		}

		object System.Runtime.Serialization.IFormatter.Deserialize(System.IO.Stream serializationStream) {
			return this.Deserialize(serializationStream);
		}

		void System.Runtime.Serialization.IFormatter.Serialize(System.IO.Stream serializationStream, object graph) {
			this.Serialize(serializationStream, graph);
		}

		System.Runtime.Serialization.ISurrogateSelector System.Runtime.Serialization.IFormatter.SurrogateSelector {
			get {
				return null;
			}
			set {
			}
		}

		object System.Web.UI.IStateFormatter.Deserialize(string serializedState) {
			return this.Deserialize(serializedState);
		}

		string System.Web.UI.IStateFormatter.Serialize(object state) {
			// ObjectStateFormatter yields a single string, so it is captured in a StringWriter and
			// returned whole.
			System.IO.StringWriter writer = new System.IO.StringWriter();
			this.Serialize(writer, state);
			return writer.ToString();
		}

		#endregion

		private System.Web.UI.ObjectStateFormatter _formatter;

		public BXASerializer() {
			this._formatter = new System.Web.UI.ObjectStateFormatter();
		}

		public object Deserialize(System.IO.Stream stream) {
			// The reader is not disposed, so the caller's stream stays open.
			System.IO.TextReader reader = null;

			reader = new System.IO.StreamReader(stream);

			return this.Deserialize(reader);
		}

		public object Deserialize(System.IO.TextReader input) {
			// Read All Input
			char[] buffer = new char[128];
			int read = 0;
			int offset = 0;
			int bufferSize = 24;

			while ((read = input.Read(buffer, offset, bufferSize)) != 0) {
				offset += read;
				if (offset > (buffer.Length - bufferSize)) {
					// Buffer is full, resize
					char[] buf2 = new char[buffer.Length * 2];
					System.Array.Copy(buffer, buf2, buffer.Length);
					buffer = buf2;
				}
			}
			return this.Deserialize(new string(buffer, 0, offset));
		}

		public object Deserialize(string input) {
			// The formatter restores the mapped form (plain values and tagged ArrayLists), and
			// UnMapData rebuilds the real objects from it using the current metadata.
			object mapped = this._formatter.Deserialize(input);
			object raw = this.UnMapData(mapped, this.SerializedMetaData);
			return raw;
		}

		/// <summary>
		/// Union Multiple requests into an array of objects
		/// </summary>
		/// <param name="from">The Multiple-Package of request</param>
		public object[] Deserialize(SerializationResult from) {
			return this.Deserialize<object>(from);
		}

		public T[] Deserialize<T>(SerializationResult from) {
			// The result's metadata is installed first, so the type ids in every Data string
			// resolve against the table that wrote them.
			this.SerializedMetaData = from.Meta;

			T[] result = new T[from.Data.Count];

			for (int i = 0; i < result.Length; i++) {

				// Each string in Data is one separate Serialize payload. A payload that does not
				// match T fails the cast with InvalidCastException.
				T unTrimmed = (T)this.Deserialize(from.Data[i]);
				result[i] = unTrimmed;

			}

			return result;
		}

		private static byte[] GetBytes(string s) {
			// Null or empty input gives null rather than an empty array; other strings give their
			// UTF-16 bytes.
			if (s == null || s.Length == 0)
				return null;
			return System.Text.Encoding.Unicode.GetBytes(s);
		}

		public void Serialize(System.IO.Stream stream, object value) {
			// The writer is flushed but not disposed, so the caller's stream stays open after the
			// call.
			System.IO.TextWriter writer = new System.IO.StreamWriter(stream);

			this.SerializeInternal(writer, value);
			writer.Flush();
		}

		public void Serialize(System.IO.TextWriter output, object value) {
			this.SerializeInternal(output, value);
		}

		public void Serialize(SerializationResult to, object what) {
			// The result's metadata becomes this serializer's metadata. Several values serialized
			// into one result therefore share one type table, and each value adds one string to
			// Data.
			this.SerializedMetaData = to.Meta;

			System.IO.StringWriter myWriter = new System.IO.StringWriter();
			this.Serialize(myWriter, what);

			this.AddResult(to, myWriter.ToString());

		}

		protected void AddResult(SerializationResult to, string data) {
			to.Data.Add(data);
		}

		public SerializationResult GetResult(System.IO.Stream stream) {
			System.IO.TextReader reader = new System.IO.StreamReader(stream);
			return this.GetResult(reader);
		}

		public SerializationResult GetResult(System.IO.TextReader stream) {

			// The metadata is copied, not shared, so later serialization on this instance does not
			// alter the result. The whole reader content is stored unparsed as a single Data
			// entry.
			SerializationResult result = new SerializationResult();
			result.Meta = new MetaData(this.SerializedMetaData);
			result.Data = new System.Collections.Generic.List<string>();

			result.Data.Add(stream.ReadToEnd());

			return result;

		}

		public SerializationResult GetResult(string ins) {
			System.IO.TextReader stringStream = new System.IO.StringReader(ins);
			return this.GetResult(stringStream);
		}

		private void SerializeInternal(System.IO.TextWriter output, object value) {
			// Mapping runs before formatting and registers the types it meets in
			// SerializedMetaData as a side effect.
			output.Write(this._formatter.Serialize(this.MapData(value, this.SerializedMetaData)));
		}

		/// <summary>
		/// Unmaps the data.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="meta">The meta.</param>
		private object UnMapData(object value, MetaData meta) {
			try {
				// Mapped data always has the layout [tag, typeId, count, items...]. Lists without
				// that shape are returned as they are.
				if (value is System.Collections.IList) {

					System.Collections.IList ourList = value as System.Collections.IList;

					if (ourList.Count <= 0) {
						return value;
					}

					// When the first element is not an int, opType becomes 0, which matches no
					// tag.
					int opType = ourList[0] is int ? (int)ourList[0] : 0;

					if (opType != DTM_IArray && opType != DTM_IDic && opType != DTM_IList && opType != DTM_ISer) {
						return value;
					}

					if (ourList.Count < 3) {
						throw new System.ArgumentException("ErrorSerializingValue = " + value.ToString() + ", Type = " + value.GetType().FullName);
					}

					int typeId = (int)ourList[1];
					int count = (int)ourList[2];

					// If the id is unknown, or its TypeRef is not resolved, the raw ArrayList is
					// returned instead of failing.
					System.Type valueType = meta.Get(typeId);

					if (valueType == null) {
						return value;
					}

					object result = null;

					// Try to create Instance via Default Constructor
					if (opType == DTM_IArray || opType == DTM_IDic || opType == DTM_IList) {

						// array persistance
						bool isArray = false;

						try {
							result = System.Activator.CreateInstance(valueType, false);
						} catch {
						}

						if (result == null) {
							isArray = true;

							try {
								result = System.Activator.CreateInstance(valueType, new object[] { count });
							} catch {
							}
						}

						if (result == null) {
							throw new System.ArgumentException("Error Activator.CreateInstance = " + value.ToString() + ", Type = " + value.GetType().FullName);
						}

						// The item count must match the header. For example, new int[]{5,7} maps
						// to [tag, id, 2, 5, 7], whose length 5 equals 2 + 3. Arrays also
						// implement IList, so MapData tags them with DTM_IList, and they come back
						// through the count constructor here.
						if ((opType == DTM_IArray && count + 3 == ourList.Count) || (opType == DTM_IList && count + 3 == ourList.Count)) {

							// Array and List !
							System.Collections.IList ourLIVal = result as System.Collections.IList;

							for (int i = 3; i < ourList.Count; i++) {
								if (isArray) {
									// Items start after the three header slots, so list position i
									// fills index i - 3.
									ourLIVal[i - 3] = UnMapData(ourList[i], meta);
								} else {
									ourLIVal.Add(UnMapData(ourList[i], meta));
								}
							}

							return ourLIVal;
						} else if (opType == DTM_IDic && 3 + count * 2 == ourList.Count) {

							// Dictionary
							System.Collections.IDictionary ourDict = result as System.Collections.IDictionary;

							for (int i = 3; i < ourList.Count; i += 2) {
								ourDict.Add(UnMapData(ourList[i], meta), UnMapData(ourList[i + 1], meta));
							}
							return ourDict;
						}

						throw new System.ArgumentException("ErrorSerializingValue = " + value.ToString() + ", Type = " + value.GetType().FullName);
					} else if (opType == DTM_ISer && 3 + count * 2 == ourList.Count) {

						System.Runtime.Serialization.SerializationInfo si = new System.Runtime.Serialization.SerializationInfo(valueType, new System.Runtime.Serialization.FormatterConverter());

						System.Runtime.Serialization.StreamingContext context = new System.Runtime.Serialization.StreamingContext();

						for (int i = 3; i < ourList.Count; i += 2) {
							si.AddValue((string)UnMapData(ourList[i], meta), UnMapData(ourList[i + 1], meta));
						}

						object[] args = new object[] { si, context };

						// A failing or missing constructor is swallowed, so null is returned for
						// this value.
						try {
							result = System.Activator.CreateInstance(valueType, args);
						} catch {
						}

						if (result != null) {
							if (result is IBXSerializationControl) {
								((IBXSerializationControl)result).ProcessSerializationState(SerializationControlState.Deserialized);
							}
						}
						return result;
					}

					throw new System.ArgumentException("ErrorSerializingValue = " + value.ToString() + ", Type = " + value.GetType().FullName);
				}
			} catch (System.Exception err) {
				// Every failure, including the ArgumentExceptions thrown above, is rethrown with
				// this value and its type in the message, and the cause is kept as the inner
				// exception.
				throw new System.ArgumentException("ErrorSerializingValue = " + value.ToString() + ", Type = " + value.GetType().FullName, err);
			}

			// Values that are not lists are returned unchanged.
			return value;
		}

		private object MapData(object value, MetaData meta) {
			try {
				// Null, primitives, Pair, Triplet, IndexedString and exactly-typed ArrayList go to
				// ObjectStateFormatter as they are. An ArrayList subclass does not match the exact
				// type test, so it goes to the IList branch.
				if (value == null) {
					return value;
				}

				if (value is string) {
					return value;
				}

				if (value is int) {
					return value;
				}
				if (value is System.Web.UI.Pair) {
					return value;
				}
				if (value is System.Web.UI.Triplet) {
					return value;
				}
				if (value is System.Web.UI.IndexedString) {
					return value;
				}

				if (value.GetType() == typeof(System.Collections.ArrayList)) {
					return value;
				}

				if (value is bool) {
					return value;
				}
				if (value is byte) {
					return value;
				}
				if (value is char) {
					return value;
				}
				if (value is System.DateTime) {
					return value;
				}
				if (value is double) {
					return value;
				}
				if (value is short) {
					return value;
				}
				if (value is float) {
					return value;
				}

				// Dictionaries are tested before IList, and keys and values are each mapped
				// recursively. TryAdd gives the type id, or -1 when the type cannot be registered.
				if (value is System.Collections.IDictionary) {
					System.Collections.IDictionary ourDict = value as System.Collections.IDictionary;
					System.Collections.ArrayList ourResult = new System.Collections.ArrayList();

					ourResult.Add(DTM_IDic);
					ourResult.Add(meta.TryAdd(value.GetType()));
					ourResult.Add(ourDict.Count);

					foreach (System.Collections.DictionaryEntry de in ourDict) {
						ourResult.Add(this.MapData(de.Key, meta));
						ourResult.Add(this.MapData(de.Value, meta));
					}

					return ourResult;
				}

				// Arrays also implement IList, so they are tagged here, and their elements are
				// read through the IList indexer.
				if (value is System.Collections.IList) {

					System.Collections.IList ourList = value as System.Collections.IList;

					System.Collections.ArrayList ourResult = new System.Collections.ArrayList();

					ourResult.Add(DTM_IList);
					ourResult.Add(meta.TryAdd(value.GetType()));
					ourResult.Add(ourList.Count);

					for (int i = 0; i < ourList.Count; i++) {
						ourResult.Add(MapData(ourList[i], meta));
					}

					return ourResult;
				}

				if (value is System.Type) {
					return value;
				}

				System.Type valueType = value.GetType();

				if (value is System.Array) {

					System.Array ourList = value as System.Array;

					System.Collections.ArrayList ourResult = new System.Collections.ArrayList();

					ourResult.Add(DTM_IArray);
					ourResult.Add(meta.TryAdd(valueType));
					ourResult.Add(ourList.Length);

					for (int i = 0; i < ourList.Length; i++) {
						ourResult.Add(MapData(ourList.GetValue(i), meta));
					}

					return ourResult;
				}

				// Enums backed by int pass through as they are, before the type converter test
				// below.
				if (valueType.IsEnum && System.Enum.GetUnderlyingType(valueType) == typeof(int)) {
					return value;
				}

				// If It's a Color
				if (valueType == typeof(System.Drawing.Color)) {
					return value;
				}

				// If we can Serialize via Converter
				if (value is System.Web.UI.WebControls.Unit) {
					return value;
				}


				{
					// Values whose TypeConverter converts both to and from string, other than a
					// ReferenceConverter, are left for ObjectStateFormatter to write.
					System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(valueType);
					if (converter != null) {
						if (converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string))) {
							if (!(converter is System.ComponentModel.ReferenceConverter)) {
								// We Can Convert
								return value;
							}
						}
					}
				}

				// BeforeSerialization is raised for any IBXSerializationControl, even when the
				// object is not IBXSerializable. Serialized is raised only after the object has
				// been mapped below.
				IBXSerializationControl serControl = value as IBXSerializationControl;

				if (serControl != null) {
					serControl.ProcessSerializationState(SerializationControlState.BeforeSerialization);
				}

				IBXSerializable isSer = value as IBXSerializable;
				if (isSer != null) {
					System.Runtime.Serialization.SerializationInfo si = new System.Runtime.Serialization.SerializationInfo(value.GetType(), new System.Runtime.Serialization.FormatterConverter());


					System.Runtime.Serialization.StreamingContext context = new System.Runtime.Serialization.StreamingContext();

					// Получили инфу
					isSer.GetObjectData(si, context);

					System.Collections.ArrayList serResult = new System.Collections.ArrayList();

					serResult.Add(DTM_ISer);
					serResult.Add(meta.TryAdd(valueType));
					// MemberCount is followed by one name and one mapped value per entry, which
					// gives the 3 + count * 2 length that UnMapData checks.
					serResult.Add(si.MemberCount);

					System.Runtime.Serialization.SerializationInfoEnumerator siEnum = si.GetEnumerator();

					while (siEnum.MoveNext()) {
						System.Runtime.Serialization.SerializationEntry entry = siEnum.Current;

						serResult.Add(entry.Name);
						serResult.Add(MapData(entry.Value, meta));
					}


					if (serControl != null) {
						serControl.ProcessSerializationState(SerializationControlState.Serialized);
					}

					return serResult;
				}

				// Any type not handled above maps to null and so reads back as null.
				return null;

			} catch (System.Exception) {
				throw new System.ArgumentException();
			}
		}

		/// <summary>
		/// Metadata about the object state
		/// </summary>
		[System.Serializable()]
		[System.Xml.Serialization.XmlType("SerializationMetaData")]
		public sealed class MetaData {

			[System.Serializable()]
			[System.Xml.Serialization.XmlType("TypeMapEntry")]
			public class TypeMapping {
				/// <summary>
				/// ObjectId is the number UnMapData receives as the type id, and for entries added
				/// here it equals the entry's position in the table.
				/// </summary>
				[XmlAttribute("Guid")]
				public int ObjectId;

				[XmlAttribute()]
				public int TypeIndex;
				[XmlAttribute()]
				public int AssemblyIndex;

				[XmlText()]
				public string TypeFullName;

				[XmlAttribute()]
				public string AssemblyFullName;

				/// <summary>
				/// TypeRef is excluded from XML, so it is null on entries restored from XML until
				/// ReSyncMapper resolves it.
				/// </summary>
				[System.Xml.Serialization.XmlIgnore()]
				public System.Type TypeRef;
			}

			private System.Collections.Generic.List<TypeMapping> _typeTable;

			/// <summary>
			/// Maps the Object Ids to TypeNames
			/// </summary>
			public System.Collections.Generic.List<TypeMapping> TypeTable {
				get { return this._typeTable; }
			}

			// Resolves typemap to type
			private System.Collections.Hashtable TypeMapper;

			public MetaData() {
				this._typeTable = new System.Collections.Generic.List<TypeMapping>();
				this.TypeMapper = new System.Collections.Hashtable();
			}

			public MetaData(MetaData clone) {
				// Both collections are copied, so adding types to the copy leaves the source
				// unchanged. The TypeMapping entries themselves are shared between the two.
				this._typeTable = new System.Collections.Generic.List<TypeMapping>(clone.TypeTable);
				this.TypeMapper = new System.Collections.Hashtable(clone.TypeMapper);
			}

			/// <summary>
			/// Adds the type into the meta table. The entry gets an Object Id for later use
			/// </summary>
			/// <param name="inType"></param>
			/// <returns>The new entry, or null if the type was not added</returns>
			public TypeMapping Add(System.Type inType) {

				// Null types and types already in the table are rejected with null, which callers
				// such as TryAdd must handle.
				if (inType == null || this.IndexOf(inType) > -1) {
					return null;
				}

				TypeMapping newItem = new TypeMapping();

				try {

					newItem.AssemblyFullName = inType.Assembly.FullName;
					newItem.TypeFullName = inType.FullName;
					// The id is the table count before the add, so entries get ids 0, 1, 2 and so
					// on in the order they are added.
					newItem.ObjectId = this.TypeTable.Count;

					newItem.TypeIndex = 0;
					newItem.AssemblyIndex = 0;

					newItem.TypeRef = inType;

					// Find assembly Index!
					System.Reflection.Assembly asmRem = inType.Assembly;
					System.Reflection.Assembly[] all = System.AppDomain.CurrentDomain.GetAssemblies();

					// The assembly's position in the current AppDomain list is recorded for
					// ReSyncMapper. It stays 0 if the assembly is not found.
					for (int i = 0; i < all.Length; i++) {
						if (all[i] == asmRem) {
							newItem.AssemblyIndex = i;
							break;
						}
					}

					this.TypeTable.Add(newItem);

					this.TypeMapper.Add(this.GetTypeHashCode(inType), newItem);

				} catch {
					newItem = null;
				}

				return newItem;
			}

			public int TryAdd(System.Type inType) {
				// Returns the existing position if the type is present, otherwise the new
				// ObjectId, or -1 if it could not be added.
				int index = -1;

				if ((index = this.IndexOf(inType)) > -1) {
					return index;
				}

				TypeMapping newItem = this.Add(inType);

				if (newItem != null) {
					return newItem.ObjectId;
				}

				return -1;
			}

			public int IndexOf(int guid) {
				// Fast path for the usual case where an id equals its position. Otherwise the
				// table is scanned for the matching ObjectId.
				if (guid < this.TypeTable.Count && guid >= 0 && this.TypeTable[guid].ObjectId == guid) {
					return guid;
				}

				for (int i = 0; i < this.TypeTable.Count; i++) {
					if (this.TypeTable[i].ObjectId == guid) {
						return i;
					}
				}
				return -1;
			}

			public int IndexOf(System.Type search) {
				// Lookup is by the hash of FullName through TypeMapper. A type missing from
				// TypeMapper, for example after loading from XML and before ReSyncMapper, gives -1
				// even if it is in TypeTable.
				if (search == null || !this.TypeMapper.ContainsKey(this.GetTypeHashCode(search))) {
					return -1;
				}
				return TypeTable.IndexOf((TypeMapping)this.TypeMapper[this.GetTypeHashCode(search)]);
			}

			public int IndexOf(string fullName) {

				if (string.IsNullOrEmpty(fullName) || !this.TypeMapper.ContainsKey(this.GetTypeHashCode(fullName))) {
					return -1;
				}
				return TypeTable.IndexOf((TypeMapping)this.TypeMapper[this.GetTypeHashCode(fullName)]);
			}

			/// <summary>
			/// Gets the type by object Id
			/// </summary>
			/// <param name="guid"></param>
			public System.Type Get(int guid) {
				int index = IndexOf(guid);
				if (index > -1) {
					return this.TypeTable[index].TypeRef;
				}
				return null;
			}

			public int GetTypeHashCode(System.Type inType) {
				return inType.FullName.GetHashCode();
			}

			public int GetTypeHashCode(string FullName) {
				return FullName.GetHashCode();
			}

			/// <summary>
			/// Rebuilds TypeRef and TypeMapper entries when the two collections differ in size, for
			/// example after the table was restored from XML. It returns false when the sizes
			/// already match, without checking the entries.
			/// </summary>
			public bool ReSyncMapper() {
				if (this.TypeMapper.Count == this.TypeTable.Count) {
					return false;
				}

				for (int i = 0; i < this.TypeTable.Count; i++) {
					if (this.TypeTable[i].TypeRef == null) {
						// We should Find it

						// First, try assembly, if assembly has the same full name as one we would like
						int asmm = this.TypeTable[i].AssemblyIndex;

						System.Reflection.Assembly asm = null;
						System.Reflection.Assembly[] appd = System.AppDomain.CurrentDomain.GetAssemblies();

						// The recorded assembly index is used only if the assembly at that
						// position in the current AppDomain still has the same full name, compared
						// ignoring case.
						if (asmm >= 0 && asmm < appd.Length && appd[asmm].FullName.Equals(this.TypeTable[i].AssemblyFullName, System.StringComparison.InvariantCultureIgnoreCase)) {
							asm = appd[asmm];
						}

						if (asm != null) {
							this.TypeTable[i].TypeRef = asm.GetType(this.TypeTable[i].TypeFullName);
						}

						if (this.TypeTable[i].TypeRef == null) {
							// Find it very hard way
							this.TypeTable[i].TypeRef = Nordenex.Modules.BXReflector.FindType(this.TypeTable[i].TypeFullName, true);
						}
					}

					// Only resolved entries are added to TypeMapper. Entries that cannot be
					// resolved stay out of it, so Get returns null for them.
					if (this.TypeTable[i].TypeRef != null && !this.TypeMapper.ContainsKey(this.GetTypeHashCode(this.TypeTable[i].TypeFullName))) {
						this.TypeMapper.Add(this.GetTypeHashCode(this.TypeTable[i].TypeFullName), this.TypeTable[i]);
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Consist of must-know data about the results
		/// </summary>
		[System.Serializable()]
		[System.Xml.Serialization.XmlType("SerializationResult")]
		public sealed class SerializationResult {
			/// <summary>
			/// Data holds one serialized string per value. Meta is the type table needed to read
			/// all of them.
			/// </summary>
			public string Name;

			public MetaData Meta;
			public System.Collections.Generic.List<string> Data;

			public BXFCRestriction Restriction;

			[System.Xml.Serialization.XmlIgnore()]
			private BXASerializer _formatter;

			/// <summary>
			/// The parameterless constructor leaves Meta, Data and the formatter null, so Serialize
			/// and Deserialize on such an instance throw InvalidOperationException.
			/// </summary>
			public SerializationResult() {

			}

			public SerializationResult(string name) {
				this.Name = name;
			}

			/// <summary>
			/// Data starts empty, and Meta is the formatter's own metadata instance rather than a
			/// copy, so both keep registering types in the same table.
			/// </summary>
			public SerializationResult(BXASerializer formatter) {
				this._formatter = formatter;
				this.Data = new System.Collections.Generic.List<string>();
				this.Meta = formatter.SerializedMetaData;
			}

			public SerializationResult(string name, BXASerializer formatter)
				: this(formatter) {
				this.Name = name;
			}

			public void Serialize(object what) {
				if (this._formatter == null) {
					throw new System.InvalidOperationException("Formatter is null");
				}
				this._formatter.Serialize(this, what);
			}

			public object[] Deserialize() {
				if (this._formatter == null) {
					throw new System.InvalidOperationException("Formatter is null");
				}
				return this.Deserialize<object>();
			}

			public T[] Deserialize<T>() {
				if (this._formatter == null) {
					throw new System.InvalidOperationException("Formatter is null");
				}

				return this._formatter.Deserialize<T>(this);
			}
		}
	}
}
