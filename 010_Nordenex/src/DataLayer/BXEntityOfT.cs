using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.Xml;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Базовый класс бизнес-сущности, хранящейся в таблице схемы EntryScheme.
	/// </summary>
	/// <remarks>
	/// Values are kept by field key. The static members (GetList, GetById, Count, Delete) run on a
	/// fresh instance, so an entity can change how lists are read by overriding the *Internal
	/// methods. Create, Update and Delete send "Nordenex.{ModuleId}.{EntityId}.OnBefore{Action}",
	/// ".On{Action}" and ".OnAfter{Action}" commands with the entity as "Entity".
	/// </remarks>
	[Serializable]
	public abstract class BXEntity<EntityType, EntityCollectionType, EntryScheme> : BXEntity
		where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
		where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
		where EntryScheme : BXScheme<EntryScheme>, new()
	{
		private static EntryScheme fields;
		private static readonly object fieldsLock = new object();

		protected Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Keys set since the entity was read or saved; Update writes only these.
		/// </summary>
		protected HashSet<string> modifiedKeys = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
		protected bool isNew = true;
		/// <summary>
		/// Set by code that changes values without SetValue (link collections, bulk assignments);
		/// Update then writes every value that is present.
		/// </summary>
		private bool isDirty;

		[NonSerialized]
		private BXCustomPropertyCollection customValues;
		[NonSerialized]
		private BXCustomPropertyValueModificator customPublicValues;

		[NonSerialized]
		private IBXTextEncoder textEncoder;
		[NonSerialized]
		private IBXEntityValueMap valueMap;
		[NonSerialized]
		private IBXJoinedEntityMap joinedEntityMap;

		#region Constructors

		public BXEntity()
		{
		}

		public BXEntity(IBXTextEncoder textEncoder)
		{
			this.textEncoder = textEncoder;
		}

		#endregion

		#region Scheme

		/// <summary>
		/// The scheme of the entity, created on first use; the scheme learns the entity type
		/// before its fields are read.
		/// </summary>
		public static EntryScheme Fields
		{
			get
			{
				if (fields != null)
					return fields;
				lock (fieldsLock)
				{
					if (fields == null)
					{
						BXScheme<EntryScheme>.EntityType = typeof(EntityType);
						fields = new EntryScheme();
					}
					return fields;
				}
			}
		}

		public override BXSchemeBase GetFields()
		{
			return Fields;
		}

		#endregion

		#region Identity

		public abstract string ModuleId { get; }

		public abstract string EntityId { get; }

		public virtual bool IsNew
		{
			get { return isNew; }
			protected internal set { isNew = value; }
		}

		/// <summary>
		/// True when values were changed since the entity was read or saved.
		/// </summary>
		public bool IsDirty
		{
			get { return isDirty || modifiedKeys.Count > 0; }
			set
			{
				isDirty = value;
				if (!value)
					modifiedKeys.Clear();
			}
		}

		public override IBXTextEncoder TextEncoder
		{
			get { return textEncoder ?? BXTextEncoder.DefaultEncoder; }
			protected internal set { textEncoder = value; }
		}

		protected internal override IBXEntityValueMap ValueMap
		{
			get { return valueMap; }
			set { valueMap = value; }
		}

		protected internal override IBXJoinedEntityMap JoinedEntityMap
		{
			get { return joinedEntityMap; }
			set { joinedEntityMap = value; }
		}

		/// <summary>
		/// Marks an entity built from stored data: not new and with no changed values.
		/// </summary>
		internal void MarkAsLoaded(BXEntityOriginContext context, IBXTextEncoder encoder)
		{
			isNew = false;
			isDirty = false;
			modifiedKeys.Clear();
			EntityOriginContext = context;
			if (encoder != null)
				textEncoder = encoder;
			OnInit();
		}

		/// <summary>
		/// Runs after an entity is built from stored data; an entity fills derived values here.
		/// </summary>
		protected virtual void OnInit()
		{
		}

		#endregion

		#region Values

		public Dictionary<string, object> Values
		{
			get { return values; }
		}

		public override IDictionary<string, object> GetValues()
		{
			return values;
		}

		public object GetValue(string key)
		{
			object value;
			return values.TryGetValue(key, out value) ? value : null;
		}

		/// <summary>
		/// A missing or null value gives default(T); other values are converted to T when they are
		/// not T already.
		/// </summary>
		public T GetValue<T>(string key)
		{
			return GetValueOrDefault<T>(key, default(T));
		}

		public T GetValueOrDefault<T>(string key, T defaultValue)
		{
			object value;
			if (!values.TryGetValue(key, out value) || value == null || value == DBNull.Value)
				return defaultValue;
			if (value is T)
				return (T)value;

			Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (target.IsEnum)
				return (T)Enum.ToObject(target, value);
			return (T)Convert.ChangeType(value, target);
		}

		public void SetValue(string key, object value)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined!", "key");
			values[key] = value;
			modifiedKeys.Add(key);
		}

		// Field overloads: a scheme field stands for the key it was added under (its Key).
		public object GetValue(BXSchemeFieldBase field)
		{
			return GetValue(field.Key);
		}

		public T GetValue<T>(BXSchemeFieldBase field)
		{
			return GetValue<T>(field.Key);
		}

		public T GetValueOrDefault<T>(BXSchemeFieldBase field, T defaultValue)
		{
			return GetValueOrDefault<T>(field.Key, defaultValue);
		}

		public void SetValue(BXSchemeFieldBase field, object value)
		{
			SetValue(field.Key, value);
		}

		/// <summary>
		/// Copies the values of the source whose keys start with the prefix (prefix removed).
		/// </summary>
		public override bool TrySetValues(BXEntity sourceEntity, string sourceKeyPrefix)
		{
			if (sourceEntity == null)
				return false;
			IDictionary<string, object> source = sourceEntity.GetValues();
			if (source == null)
				return false;

			bool any = false;
			string prefix = sourceKeyPrefix ?? string.Empty;
			foreach (KeyValuePair<string, object> pair in source)
			{
				if (!pair.Key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
					continue;
				string key = pair.Key.Substring(prefix.Length);
				if (key.Length == 0)
					continue;
				values[key] = pair.Value;
				any = true;
			}
			return any;
		}

		public T GetValueOrDefault<T>(string key)
		{
			return GetValueOrDefault<T>(key, default(T));
		}

		/// <summary>
		/// The value as a member of the enum T, stored as a number or a name; a missing value, or
		/// one that is not a defined member (a combination of flags when isFlags is set), gives
		/// defaultValue.
		/// </summary>
		protected T GetValueOfEnumOrDefault<T>(string key, T defaultValue) where T : struct
		{
			return GetValueOfEnumOrDefault<T>(key, defaultValue, false);
		}

		protected T GetValueOfEnumOrDefault<T>(string key, T defaultValue, bool isFlags) where T : struct
		{
			object value;
			if (!values.TryGetValue(key, out value) || value == null || value == DBNull.Value)
				return defaultValue;

			object result;
			try
			{
				if (value is T)
					result = value;
				else if (value is string)
					result = Enum.Parse(typeof(T), (string)value, true);
				else
					result = Enum.ToObject(typeof(T), value);
			}
			catch (ArgumentException)
			{
				return defaultValue;
			}

			if (!isFlags && !Enum.IsDefined(typeof(T), result))
				return defaultValue;
			return (T)result;
		}

		/// <summary>
		/// The stored date with the given kind; DateTime.MinValue when there is none.
		/// </summary>
		protected DateTime GetDateTime(string key, DateTimeKind kind)
		{
			object value;
			if (!values.TryGetValue(key, out value) || value == null || value == DBNull.Value)
				return DateTime.MinValue;
			DateTime result = value is DateTime ? (DateTime)value : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
			return DateTime.SpecifyKind(result, kind);
		}

		/// <summary>
		/// Sets the value; without markAsModified the key is not written by the next Update.
		/// </summary>
		public void SetValue(string key, object value, bool markAsModified)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined!", "key");
			values[key] = value;
			if (markAsModified)
				modifiedKeys.Add(key);
			else
				modifiedKeys.Remove(key);
		}

		/// <summary>
		/// Stores the XML written by the object (an XML fragment, without declaration); null
		/// stores null.
		/// </summary>
		protected void SetXmlValue(string key, IBXXmlExternalizable value, bool markAsModified)
		{
			string xml = null;
			if (value != null)
			{
				StringBuilder sb = new StringBuilder();
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				settings.OmitXmlDeclaration = true;
				settings.Indent = false;
				using (StringWriter sw = new StringWriter(sb))
				using (XmlWriter writer = XmlWriter.Create(sw, settings))
					value.SaveToXml(writer, new BXXmlExternalizationContext());
				xml = sb.ToString();
			}
			SetValue(key, xml, markAsModified);
		}

		/// <summary>
		/// The collection of the linked field with the given key: kept under the key once read,
		/// otherwise read through the field (an empty collection for a new entity). Callers fill
		/// it in place, so it is saved with the entity.
		/// </summary>
		protected T GetLinkedValue<T>(string key) where T : class, new()
		{
			object current;
			if (values.TryGetValue(key, out current) && current is T)
				return (T)current;

			T result = null;
			BXLinkedField linked = GetFields().GetRawFieldByKey(key) as BXLinkedField;
			if (linked != null && values.ContainsKey(linked.MainFieldKey))
				result = linked.GetLinkedList<T>(values, TextEncoder);
			if (result == null)
				result = new T();
			values[key] = result;
			modifiedKeys.Add(key);
			return result;
		}

		/// <summary>
		/// The link entities of the linked field fieldKey, kept under valueKey once read. Callers
		/// fill it in place, so it is saved with the entity.
		/// </summary>
		protected LCollection GetLinkedValueCollection<LEntity, LCollection, LScheme>(string valueKey, string fieldKey)
			where LEntity : BXEntity<LEntity, LCollection, LScheme>, new()
			where LCollection : BXEntityCollection<LEntity, LCollection, LScheme>, new()
			where LScheme : BXScheme<LScheme>, new()
		{
			modifiedKeys.Add(valueKey);
			object current;
			if (values.TryGetValue(valueKey, out current) && current is LCollection)
				return (LCollection)current;

			LCollection result = null;
			BXLinkedField linked = GetFields().GetRawFieldByKey(fieldKey) as BXLinkedField;
			if (linked != null && values.ContainsKey(linked.MainFieldKey))
				result = linked.GetLinkedList<LCollection>(values, TextEncoder);
			if (result == null)
				result = new LCollection();
			values[valueKey] = result;
			return result;
		}

		/// <summary>
		/// Takes the values of the current row by column name; the entity then counts as read
		/// from the database.
		/// </summary>
		public void InitializeFromReader(IDataRecord reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			for (int i = 0; i < reader.FieldCount; i++)
			{
				string name = reader.GetName(i);
				if (string.IsNullOrEmpty(name))
					continue;
				values[name] = reader.IsDBNull(i) ? null : reader.GetValue(i);
			}
			isNew = false;
			isDirty = false;
			modifiedKeys.Clear();
			EntityOriginContext = BXEntityOriginContext.Database;
			OnInit();
		}

		#endregion

		#region Joined entities

		/// <summary>
		/// The entity joined through joinPath: kept under valueKey once found, taken from the
		/// columns of the list query when they were selected, otherwise read by the id kept under
		/// fieldKey.
		/// </summary>
		protected JEntity GetJoinedEntity<JEntity, JCollection, JScheme>(string valueKey, string joinPath, string fieldKey)
			where JEntity : BXEntity<JEntity, JCollection, JScheme>, new()
			where JCollection : BXEntityCollection<JEntity, JCollection, JScheme>, new()
			where JScheme : BXScheme<JScheme>, new()
		{
			object current;
			if (!string.IsNullOrEmpty(valueKey) && values.TryGetValue(valueKey, out current) && current is JEntity)
				return (JEntity)current;

			JEntity result = null;
			TryResolveSingleJoin<JEntity, JCollection, JScheme>(joinPath, ref result);

			if (result == null && !string.IsNullOrEmpty(fieldKey))
			{
				object id = GetValue(fieldKey);
				if (id != null)
					result = BXEntity<JEntity, JCollection, JScheme>.GetById(id, TextEncoder);
			}

			if (result != null && !string.IsNullOrEmpty(valueKey))
				values[valueKey] = result;
			return result;
		}

		/// <summary>
		/// Takes the entity joined through joinPath from the columns of the list query; false
		/// when they were not selected (result is then left as it was).
		/// </summary>
		protected bool TryResolveSingleJoin<JEntity, JCollection, JScheme>(string joinPath, ref JEntity result)
			where JEntity : BXEntity<JEntity, JCollection, JScheme>, new()
			where JCollection : BXEntityCollection<JEntity, JCollection, JScheme>, new()
			where JScheme : BXScheme<JScheme>, new()
		{
			if (joinedEntityMap == null || string.IsNullOrEmpty(joinPath) || joinedEntityMap.FindByPath(joinPath) == null)
				return false;
			IBXJoinedEntityAdapter adapter = new BXJoinedEntityStateAdapter<JEntity, JCollection, JScheme>(joinPath);
			adapter.Parent = this;
			if (!adapter.Execute())
				return false;
			JEntity[] found = adapter.GetResult<JEntity>();
			result = found.Length > 0 ? found[0] : null;
			if (result != null)
				result.EntityOriginContext = BXEntityOriginContext.StateInjection;
			return true;
		}

		/// <summary>
		/// The entities linked through joinPath: kept under valueKey once read, taken from the
		/// list query when they were selected, otherwise read through the linked field. Callers
		/// fill it in place, so it is saved with the entity.
		/// </summary>
		protected JCollection GetJoinedEntityCollection<JEntity, JCollection, JScheme>(string valueKey, string joinPath)
			where JEntity : BXEntity<JEntity, JCollection, JScheme>, new()
			where JCollection : BXEntityCollection<JEntity, JCollection, JScheme>, new()
			where JScheme : BXScheme<JScheme>, new()
		{
			modifiedKeys.Add(valueKey);
			object current;
			if (!string.IsNullOrEmpty(valueKey) && values.TryGetValue(valueKey, out current) && current is JCollection)
				return (JCollection)current;

			JCollection result = null;
			if (joinedEntityMap != null && !string.IsNullOrEmpty(joinPath) && joinedEntityMap.FindByPath(joinPath) != null)
			{
				IBXJoinedEntityAdapter adapter = new BXJoinedEntityStateAdapter<JEntity, JCollection, JScheme>(joinPath);
				adapter.Parent = this;
				if (adapter.Execute())
				{
					result = new JCollection();
					foreach (JEntity e in adapter.GetResult<JEntity>())
					{
						e.EntityOriginContext = BXEntityOriginContext.StateInjection;
						result.Add(e);
					}
				}
			}

			if (result == null && !string.IsNullOrEmpty(joinPath))
			{
				BXLinkedField linked = GetFields().GetRawFieldByKey(joinPath) as BXLinkedField;
				if (linked != null && values.ContainsKey(linked.MainFieldKey))
					result = linked.GetLinkedList<JCollection>(values, TextEncoder);
			}

			if (result == null)
				result = new JCollection();
			if (!string.IsNullOrEmpty(valueKey))
				values[valueKey] = result;
			return result;
		}

		/// <summary>
		/// The entities reached through link entities: joinPath is "Link/Target"; each link
		/// entity keeps the target id under fieldKey.
		/// </summary>
		protected JCollection GetJoinedEntityCollection<JEntity, JCollection, JScheme, LEntity, LCollection, LScheme>(string valueKey, string joinPath, string fieldKey)
			where JEntity : BXEntity<JEntity, JCollection, JScheme>, new()
			where JCollection : BXEntityCollection<JEntity, JCollection, JScheme>, new()
			where JScheme : BXScheme<JScheme>, new()
			where LEntity : BXEntity<LEntity, LCollection, LScheme>, new()
			where LCollection : BXEntityCollection<LEntity, LCollection, LScheme>, new()
			where LScheme : BXScheme<LScheme>, new()
		{
			object current;
			if (!string.IsNullOrEmpty(valueKey) && values.TryGetValue(valueKey, out current) && current is JCollection)
				return (JCollection)current;

			if (string.IsNullOrEmpty(joinPath))
				throw new ArgumentException("Is not defined!", "joinPath");

			JCollection result = null;
			if (joinedEntityMap != null)
			{
				// The adapters walk the joined link entities to their joined targets; when the
				// query selected no target, the links are read below.
				IBXJoinedEntityAdapter adapter = GetFields().CreateJoinStateAdapter(joinPath);
				adapter.Parent = this;
				JEntity[] joined = adapter.Execute() ? adapter.GetResult<JEntity>() : null;
				if (joined != null && joined.Length > 0)
				{
					result = new JCollection();
					foreach (JEntity e in joined)
					{
						e.EntityOriginContext = BXEntityOriginContext.StateInjection;
						result.Add(e);
					}
				}
			}

			if (result == null)
			{
				result = new JCollection();
				int idx = joinPath.IndexOf('/');
				string linkPath = idx >= 0 ? joinPath.Substring(0, idx) : joinPath;
				LCollection links = GetJoinedEntityCollection<LEntity, LCollection, LScheme>(linkPath, linkPath);
				foreach (LEntity link in links)
				{
					object id = link.GetValue(fieldKey);
					if (id == null)
						continue;
					JEntity e = BXEntity<JEntity, JCollection, JScheme>.GetById(id, TextEncoder);
					if (e != null)
						result.Add(e);
				}
			}

			if (!string.IsNullOrEmpty(valueKey))
				values[valueKey] = result;
			return result;
		}

		/// <summary>
		/// Called by BXSchemeBase through reflection for custom field paths.
		/// </summary>
		internal static IBXJoinedEntityAdapter CreateJoinStateAdapter(string joinName)
		{
			return new BXJoinedEntityStateAdapter<EntityType, EntityCollectionType, EntryScheme>(joinName);
		}

		#endregion

		#region Custom fields

		/// <summary>
		/// The custom field key for the owner with the given id; by default the key of the entity
		/// itself.
		/// </summary>
		protected virtual string GetCustomFieldsKeyInternal(string id)
		{
			return CustomFieldsKey;
		}

		public static string GetCustomFieldsKey()
		{
			return new EntityType().GetCustomFieldsKeyInternal(null);
		}

		public static string GetCustomFieldsKey(object id)
		{
			return new EntityType().GetCustomFieldsKeyInternal(id != null ? Convert.ToString(id, System.Globalization.CultureInfo.InvariantCulture) : null);
		}

		/// <summary>
		/// Values of the custom fields (CustomFieldsKey); null when the entity has no custom
		/// fields. Read on first use (empty for a new entity) and written by Create and Update.
		/// </summary>
		public override BXCustomPropertyCollection CustomValues
		{
			get
			{
				if (customValues != null)
					return customValues;
				string key = CustomFieldsKey;
				if (string.IsNullOrEmpty(key))
					return null;
				int id = GetCustomValuesId();
				customValues = IsNew || id <= 0 ? new BXCustomPropertyCollection() : BXCustomEntityManager.GetProperties(key, id);
				return customValues;
			}
		}

		public override BXCustomPropertyValueModificator CustomPublicValues
		{
			get
			{
				if (customPublicValues == null && CustomValues != null)
					customPublicValues = new BXCustomPropertyValueModificator(this);
				return customPublicValues;
			}
		}

		/// <summary>
		/// The primary key as the id of the custom values; 0 when there is none.
		/// </summary>
		private int GetCustomValuesId()
		{
			BXSchemeFieldBase pk;
			if (!GetFields().TryGetPrimaryKeyField(out pk))
				return 0;
			object id = GetValue(pk.Key);
			if (id == null)
				return 0;
			try
			{
				return Convert.ToInt32(id, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				return 0;
			}
		}

		/// <summary>
		/// Writes the custom values when they were read or set.
		/// </summary>
		private void SaveCustomValues(BXSqlTransaction trans)
		{
			if (customValues == null)
				return;
			string key = CustomFieldsKey;
			int id = GetCustomValuesId();
			if (string.IsNullOrEmpty(key) || id <= 0)
				return;
			BXCustomEntityManager.SaveEntity(key, id, customValues, trans);
		}

		/// <summary>
		/// Deletes the stored custom values with their files.
		/// </summary>
		private void DeleteCustomValues(BXSqlConnection conn, BXSqlTransaction trans)
		{
			string key = CustomFieldsKey;
			int id = GetCustomValuesId();
			if (string.IsNullOrEmpty(key) || id <= 0)
				return;
			BXSchemeBase setScheme = GetFields().CustomFields.GetPropertySetScheme(key, true);
			if (setScheme == null)
				return;
			// Read on the set's own table: the scheme as given is joined to the owner's.
			BXCustomPropertySet stored = BXCustomPropertySet.GetById(id, TextEncoder, setScheme.Clone(true));
			if (stored == null)
				return;
			stored.OwnerEntity = this;
			stored.Delete(conn, trans);
			customValues = null;
			customPublicValues = null;
		}

		#endregion

		#region Static queries

		public static EntityCollectionType GetList()
		{
			return GetList(null, null, null, null, null);
		}

		public static EntityCollectionType GetList(BXFilter filter)
		{
			return GetList(filter, null, null, null, null);
		}

		public static EntityCollectionType GetList(BXFilter filter, BXOrderBy orderBy)
		{
			return GetList(filter, orderBy, null, null, null);
		}

		public static EntityCollectionType GetList(BXFilter filter, BXOrderBy orderBy, BXSelect select)
		{
			return GetList(filter, orderBy, select, null, null);
		}

		public static EntityCollectionType GetList(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams)
		{
			return GetList(filter, orderBy, select, queryParams, null);
		}

		public static EntityCollectionType GetList(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams, IBXTextEncoder textEncoder)
		{
			return ((BXEntity<EntityType, EntityCollectionType, EntryScheme>)new EntityType()).GetListInternal(filter, orderBy, select, queryParams, textEncoder);
		}

		public static EntityType GetById(object id)
		{
			return GetById(id, null);
		}

		public static EntityType GetById(object id, IBXTextEncoder textEncoder)
		{
			return ((BXEntity<EntityType, EntityCollectionType, EntryScheme>)new EntityType()).GetByIdInternal(id, textEncoder);
		}

		/// <summary>
		/// Reads the entity through the given scheme, for entities whose scheme is given per
		/// instance (TrySetFields).
		/// </summary>
		public static EntityType GetById(object id, IBXTextEncoder textEncoder, BXSchemeBase fields)
		{
			EntityType entity = new EntityType();
			entity.TrySetFields(fields);
			return ((BXEntity<EntityType, EntityCollectionType, EntryScheme>)entity).GetByIdInternal(id, textEncoder);
		}

		public static int Count(BXFilter filter)
		{
			return ((BXEntity<EntityType, EntityCollectionType, EntryScheme>)new EntityType()).CountInternal(filter);
		}

		public static void Delete(BXFilter filter)
		{
			((BXEntity<EntityType, EntityCollectionType, EntryScheme>)new EntityType()).DeleteInternal(filter);
		}

		public static void Delete(BXFilter filter, BXSqlConnection con, BXSqlTransaction tran)
		{
			((BXEntity<EntityType, EntityCollectionType, EntryScheme>)new EntityType()).DeleteInternal(filter, con, tran);
		}

		protected virtual EntityCollectionType GetListInternal(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams, IBXTextEncoder textEncoder)
		{
			PrepareSelectForGetList(ref select);

			// TOP covers every row up to the end of the page; ExecuteSql skips the leading ones.
			int topRecordsCount = 0;
			if (queryParams != null && queryParams.AllowPaging)
				topRecordsCount = queryParams.PagingStartIndex + queryParams.PagingRecordCount;

			StringBuilder query = new StringBuilder();
			query.Append("SELECT ");
			if (topRecordsCount > 0)
				query.Append(string.Format("TOP {0} ", topRecordsCount));
			select.RootScheme = GetFields();
			query.AppendLine(select.SelectString);
			query.Append(PrepareFromForGetList(string.Empty, GetFields(), filter, orderBy, select));

			if (filter != null)
			{
				string conditionString = filter.GetConditionString();
				if (!string.IsNullOrEmpty(conditionString))
					query.AppendLine(string.Format("WHERE {0}", conditionString));
			}
			if (orderBy != null)
			{
				string orderString = orderBy.OrderByString;
				if (!string.IsNullOrEmpty(orderString))
					query.AppendLine(string.Format("ORDER BY {0}", orderString));
			}

			SqlParameter[] parameters = PrepareParametersForGetList(filter, orderBy, select);
			EntityCollectionType result = ExecuteSql(query.ToString(), parameters, queryParams, textEncoder, select.JoinedEntityMap, select.IsValueMappingEnabled ? select.ValueMap : null);

			if (BXTagCachingManager.IsTagCachingEnabled())
			{
				BXTagCachingScope scope = BXTagCachingManager.GetCurrentCachingScope();
				if (scope != null)
					PrepareForTagCaching(scope, filter);
			}

			return result;
		}

		protected virtual int CountInternal(BXFilter filter)
		{
			StringBuilder query = new StringBuilder();
			query.AppendLine("SELECT COUNT('x')");
			query.Append(PrepareFromForGetList(string.Empty, GetFields(), filter, null, null));
			if (filter != null)
			{
				string conditionString = filter.GetConditionString();
				if (!string.IsNullOrEmpty(conditionString))
					query.AppendLine(string.Format("WHERE {0}", conditionString));
			}
			return ExecuteSqlScalar(query.ToString(), PrepareParametersForGetList(filter, null, null));
		}

		protected virtual EntityType GetByIdInternal(object id, IBXTextEncoder textEncoder)
		{
			if (id == null)
				return null;

			BXSchemeBase scheme = GetFields();
			BXSchemeFieldBase pk;
			if (!scheme.TryGetPrimaryKeyField(out pk))
				throw new InvalidOperationException(string.Format("Could not find primary key field in scheme of '{0}'!", typeof(EntityType).FullName));

			EntityCollectionType list = GetListInternal(
				new BXFilter(new BXFilterItem(scheme.GetFieldByKey(pk.Key), BXSqlFilterOperators.Equal, id)),
				null,
				null,
				new BXQueryParams(BXPagingOptions.Top(1)),
				textEncoder);
			return list.Count > 0 ? list[0] : null;
		}

		protected virtual void DeleteInternal(BXFilter filter)
		{
			DeleteInternal(filter, null, null);
		}

		/// <summary>
		/// Each matching entity is read and deleted on its own, so its hooks and commands run.
		/// </summary>
		protected virtual void DeleteInternal(BXFilter filter, BXSqlConnection con, BXSqlTransaction tran)
		{
			BXQueryParams queryParams = new BXQueryParams();
			queryParams.Transaction = tran;
			foreach (EntityType entity in GetListInternal(filter, null, null, queryParams, null))
				entity.Delete(con, tran);
		}

		#endregion

		#region Query helpers

		/// <summary>
		/// A missing select means the default fields of the scheme.
		/// </summary>
		protected void PrepareSelectForGetList(ref BXSelect select)
		{
			if (select == null)
				select = new BXSelect(BXSelectFieldPreparationMode.Normal);
			if (select.RootScheme == null)
				select.RootScheme = GetFields();
		}

		/// <summary>
		/// FROM of the root table followed by the joins needed by the select, the sort and the
		/// conditions kept under filterKey ("" for the root ones); each join is written once its
		/// source table is joined.
		/// </summary>
		protected string PrepareFromForGetList(string filterKey, BXSchemeBase scheme, BXFilter filter, BXOrderBy orderBy, BXSelect select)
		{
			if (scheme == null)
				throw new ArgumentNullException("scheme");

			List<BXFrom> joins = new List<BXFrom>();
			if (select != null)
				AddJoins(joins, select.SelectTables);
			if (filter != null)
			{
				List<BXFrom> filterTables;
				if (filter.FilterTables.TryGetValue(filterKey ?? string.Empty, out filterTables))
					AddJoins(joins, filterTables);
			}
			if (orderBy != null)
				AddJoins(joins, orderBy.OrderByTables);

			StringBuilder sb = new StringBuilder();
			sb.AppendLine(string.Format("FROM {0} {1}", scheme.FieldsTable, scheme.FieldsTableAlias));

			List<string> joined = new List<string>();
			joined.Add(scheme.FieldsTableAlias);
			List<BXFrom> pending = joins;
			bool progress = true;
			while (pending.Count > 0 && progress)
			{
				progress = false;
				List<BXFrom> rest = new List<BXFrom>();
				foreach (BXFrom from in pending)
				{
					if (joined.Exists(delegate(string a) { return string.Equals(a, from.TableAliasFrom, StringComparison.InvariantCultureIgnoreCase); }))
					{
						if (!joined.Exists(delegate(string a) { return string.Equals(a, from.TableAliasTo, StringComparison.InvariantCultureIgnoreCase); }))
						{
							sb.AppendLine(string.Format(" {0} {1} {2} ON ({3}.{4} = {2}.{5})", from.JoinType, from.TableTo, from.TableAliasTo, from.TableAliasFrom, from.FieldFrom, from.FieldTo));
							joined.Add(from.TableAliasTo);
						}
						progress = true;
					}
					else
						rest.Add(from);
				}
				pending = rest;
			}
			return sb.ToString();
		}

		private static void AddJoins(List<BXFrom> target, List<BXFrom> source)
		{
			if (source == null)
				return;
			foreach (BXFrom from in source)
				if (!target.Contains(from))
					target.Add(from);
		}

		/// <summary>
		/// Parameters of the select, the filter and the sort, copied so that the same filter can
		/// be used by several commands.
		/// </summary>
		protected SqlParameter[] PrepareParametersForGetList(BXFilter filter, BXOrderBy orderBy, BXSelect select)
		{
			List<SqlParameter> result = new List<SqlParameter>();
			if (select != null && select.SelectParameter != null)
				AddParameters(result, select.SelectParameter);
			if (filter != null)
				AddParameters(result, filter.FilterParameter);
			if (orderBy != null)
				AddParameters(result, orderBy.OrderByParameters);
			return result.ToArray();
		}

		private static void AddParameters(List<SqlParameter> target, SqlParameter[] source)
		{
			foreach (SqlParameter p in source)
			{
				if (target.Exists(delegate(SqlParameter x) { return string.Equals(x.ParameterName, p.ParameterName, StringComparison.OrdinalIgnoreCase); }))
					continue;
				target.Add((SqlParameter)((ICloneable)p).Clone());
			}
		}

		private static BXSqlCommand CreateCommand(string commandText, SqlParameter[] parameters, BXSqlTransaction transaction)
		{
			BXSqlCommand command = new BXSqlCommand(commandText);
			if (transaction != null)
				command.InTransaction(transaction);
			if (parameters != null)
				command.Parameters.AddRange(parameters);
			return command;
		}

		/// <summary>
		/// Runs the query and builds one entity per row; with paging the leading rows are skipped
		/// and at most the page size is read. Values come through the value map when one is
		/// given, otherwise by column name.
		/// </summary>
		protected EntityCollectionType ExecuteSql(string commandText, SqlParameter[] parameters, BXQueryParams queryParams, IBXTextEncoder textEncoder, IBXJoinedEntityMap joinedEntityMap, IBXEntityValueMap valueMap)
		{
			EntityCollectionType result = new EntityCollectionType();
			int skip = 0;
			int take = int.MaxValue;
			if (queryParams != null && queryParams.AllowPaging)
			{
				skip = queryParams.PagingStartIndex;
				take = queryParams.PagingRecordCount;
			}
			bool useMap = valueMap != null && valueMap.Count > 0;
			BXSchemeBase scheme = GetFields();
			bool ownScheme = !ReferenceEquals(scheme, Fields);

			using (BXSqlCommand command = CreateCommand(commandText, parameters, queryParams != null ? queryParams.Transaction : null))
			using (BXSqlDataReader reader = command.ExecuteReader())
			{
				int row = 0;
				while (reader.Read())
				{
					if (row++ < skip)
						continue;
					if (result.Count >= take)
						break;

					EntityType entity = new EntityType();
					BXEntity<EntityType, EntityCollectionType, EntryScheme> e = entity;
					if (ownScheme)
						e.TrySetFields(scheme);
					if (textEncoder != null)
						e.textEncoder = textEncoder;
					if (useMap)
					{
						foreach (IBXEntityValueMapper mapper in valueMap)
						{
							KeyValuePair<string, object> pair = mapper.Map(reader);
							e.values[pair.Key] = pair.Value == DBNull.Value ? null : pair.Value;
						}
					}
					else
					{
						for (int i = 0; i < reader.FieldCount; i++)
						{
							string name = reader.GetName(i);
							if (string.IsNullOrEmpty(name))
								continue;
							e.values[name] = reader.IsDBNull(i) ? null : reader.GetValue(i);
						}
					}
					e.isNew = false;
					e.modifiedKeys.Clear();
					e.valueMap = valueMap;
					e.joinedEntityMap = joinedEntityMap;
					e.EntityOriginContext = BXEntityOriginContext.Database;
					e.OnInit();
					result.Add(entity);
				}
			}
			return result;
		}

		protected int ExecuteSqlScalar(string commandText, SqlParameter[] parameters)
		{
			return ExecuteSqlScalar(commandText, parameters, null);
		}

		protected int ExecuteSqlScalar(string commandText, SqlParameter[] parameters, BXSqlTransaction transaction)
		{
			using (BXSqlCommand command = CreateCommand(commandText, parameters, transaction))
			{
				object value = command.ExecuteScalar();
				return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
			}
		}

		protected int ExecuteSqlNonQuery(string commandText, SqlParameter[] parameters, BXSqlTransaction transaction)
		{
			using (BXSqlCommand command = CreateCommand(commandText, parameters, transaction))
				return command.ExecuteNonQuery();
		}

		#endregion

		#region Hooks

		/// <summary>
		/// Checks the values before they are written; the default accepts everything.
		/// </summary>
		protected virtual BXModifyStatus VerifyEntry()
		{
			return new BXModifyStatus();
		}

		protected virtual void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
		}

		protected virtual void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
		}

		protected virtual void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
		}

		protected virtual void CreateAfterSuccess()
		{
		}

		protected virtual void UpdateAfterSuccess()
		{
		}

		protected virtual void DeleteAfterSuccess()
		{
		}

		/// <summary>
		/// Tags of caches that the operation makes stale; the default has none.
		/// </summary>
		protected virtual IEnumerable<string> CreateTagsForOperation(BaseOperation operation)
		{
			return new string[0];
		}

		/// <summary>
		/// Adds the tags that make caches built from this entity stale; the default adds none.
		/// </summary>
		public virtual void PrepareForTagCaching(BXTagCachingScope scope)
		{
		}

		/// <summary>
		/// Adds the tags of a list read with the filter; the default adds none.
		/// </summary>
		protected virtual void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
		}

		protected string GetCommandName(string phase, string action)
		{
			return string.Format("Nordenex.{0}.{1}.On{2}{3}", ModuleId, EntityId, phase, action);
		}

		protected void SendOnBeforeActionCommand(string action)
		{
			SendOnBeforeActionCommand(action, null);
		}

		protected void SendOnBeforeActionCommand(string action, BXSqlTransaction transaction)
		{
			new BXCommand(GetCommandName("Before", action)).AddP("Entity", this).AddP("Transaction", transaction).Send();
		}

		protected void SendOnActionCommand(string action)
		{
			SendOnActionCommand(action, null);
		}

		protected void SendOnActionCommand(string action, BXSqlTransaction transaction)
		{
			new BXCommand(GetCommandName(string.Empty, action)).AddP("Entity", this).AddP("Transaction", transaction).Send();
		}

		protected void SendOnAfterActionCommand(string action)
		{
			SendOnAfterActionCommand(action, null);
		}

		protected void SendOnAfterActionCommand(string action, BXSqlTransaction transaction)
		{
			new BXCommand(GetCommandName("After", action)).AddP("Entity", this).AddP("Transaction", transaction).Send();
		}

		private void UnregisterTags(BaseOperation operation)
		{
			IEnumerable<string> tags = CreateTagsForOperation(operation);
			if (tags == null)
				return;
			List<string> list = new List<string>(tags);
			if (list.Count > 0)
				BXTagCachingManager.UnregisterTags(list);
		}

		#endregion

		#region Save, Create, Update, Delete

		public override void Save()
		{
			Save(null, null);
		}

		public virtual void Save(BXSqlTransaction transaction)
		{
			Save(transaction != null ? transaction.Connection : null, transaction);
		}

		public override void Save(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (IsNew)
				Create(conn, trans);
			else
				Update(conn, trans);
		}

		public override void Create()
		{
			Create(null, null);
		}

		public override void Update()
		{
			Update(null, null);
		}

		public override void Delete()
		{
			Delete(null, null);
		}

		private static void CheckConnection(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if ((conn == null && trans != null) || (conn != null && trans == null))
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));
		}

		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			CheckConnection(conn, trans);
			SendOnBeforeActionCommand("Create", trans);
			VerifyEntry().TryThrowException();

			using (BXSqlTransactionHelper sql = new BXSqlTransactionHelper(conn, trans))
			{
				SendOnActionCommand("Create", sql.Transaction);
				DoCreate(sql);
				CreateAdditionalEntities(sql.Connection, sql.Transaction);
				SaveEntityLinks(sql.Connection, sql.Transaction, false);
				SaveCustomValues(sql.Transaction);
				sql.Commit();
			}

			isNew = false;
			isDirty = false;
			modifiedKeys.Clear();
			UnregisterTags(BaseOperation.Create);
			CreateAfterSuccess();
			SendOnAfterActionCommand("Create", trans);
		}

		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			CheckConnection(conn, trans);
			SendOnBeforeActionCommand("Update", trans);
			VerifyEntry().TryThrowException();

			using (BXSqlTransactionHelper sql = new BXSqlTransactionHelper(conn, trans))
			{
				SendOnActionCommand("Update", sql.Transaction);
				UpdateAdditionalEntities(sql.Connection, sql.Transaction);
				DoUpdate(sql);
				SaveEntityLinks(sql.Connection, sql.Transaction, true);
				SaveCustomValues(sql.Transaction);
				sql.Commit();
			}

			isDirty = false;
			modifiedKeys.Clear();
			UnregisterTags(BaseOperation.Update);
			UpdateAfterSuccess();
			SendOnAfterActionCommand("Update", trans);
		}

		public override void Delete(BXSqlConnection conn, BXSqlTransaction trans)
		{
			CheckConnection(conn, trans);
			SendOnBeforeActionCommand("Delete", trans);

			using (BXSqlTransactionHelper sql = new BXSqlTransactionHelper(conn, trans))
			{
				SendOnActionCommand("Delete", sql.Transaction);
				DeleteAdditionalEntities(sql.Connection, sql.Transaction);
				DeleteCustomValues(sql.Connection, sql.Transaction);
				DoDelete(sql);
				sql.Commit();
			}

			isNew = true;
			UnregisterTags(BaseOperation.Delete);
			DeleteAfterSuccess();
			SendOnAfterActionCommand("Delete", trans);
		}

		private SqlParameter CreateFieldParameter(BXTableField field, object value)
		{
			SqlParameter parameter = new SqlParameter("@" + field.ParameterName, field.Type ?? SqlDbType.Variant);
			parameter.IsNullable = true;
			parameter.Value = value ?? DBNull.Value;
			return parameter;
		}

		/// <summary>
		/// Inserts the table fields that have a value (defaults fill the missing ones) and reads
		/// back the identity value.
		/// </summary>
		protected virtual void DoCreate(BXSqlTransactionHelper sql)
		{
			BXSchemeBase scheme = GetFields();
			StringBuilder columns = new StringBuilder();
			StringBuilder parameterNames = new StringBuilder();
			List<SqlParameter> parameters = new List<SqlParameter>();
			BXTableField identity = null;
			string identityKey = null;

			foreach (KeyValuePair<string, BXSchemeFieldBase> pair in scheme)
			{
				BXTableField field = pair.Value as BXTableField;
				if (field == null)
					continue;
				if (field.IsIdentity)
				{
					identity = field;
					identityKey = field.Key;
					continue;
				}

				object value;
				if (!values.TryGetValue(field.Key, out value))
				{
					if (field.DefaultValueGenerator != null)
						value = field.DefaultValueGenerator(field);
					else if (field.DefaultValue != null)
						value = field.DefaultValue;
					else
						continue;
					values[field.Key] = value;
				}

				if (columns.Length > 0)
				{
					columns.Append(", ");
					parameterNames.Append(", ");
				}
				columns.Append(field.SafeName);
				parameterNames.Append("@").Append(field.ParameterName);
				parameters.Add(CreateFieldParameter(field, value));
			}

			StringBuilder text = new StringBuilder();
			if (columns.Length > 0)
				text.AppendFormat("INSERT INTO {0} ({1}) VALUES ({2});", scheme.FieldsTable, columns, parameterNames);
			else
				text.AppendFormat("INSERT INTO {0} DEFAULT VALUES;", scheme.FieldsTable);
			if (identity != null)
				text.Append(" SELECT SCOPE_IDENTITY();");

			using (BXSqlCommand command = sql.CreateCommand(text.ToString()))
			{
				command.Parameters.AddRange(parameters.ToArray());
				if (identity != null)
				{
					object id = command.ExecuteScalar();
					if (id != null && id != DBNull.Value)
						values[identityKey] = Convert.ChangeType(id, identity.DataType);
				}
				else
					command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Writes the changed table fields, the row being found by the primary key.
		/// </summary>
		protected virtual void DoUpdate(BXSqlTransactionHelper sql)
		{
			BXSchemeBase scheme = GetFields();
			BXSchemeFieldBase pkField;
			if (!scheme.TryGetPrimaryKeyField(out pkField))
				throw new InvalidOperationException(string.Format("Could not find primary key field in scheme of '{0}'!", typeof(EntityType).FullName));
			BXTableField pk = (BXTableField)pkField;

			StringBuilder set = new StringBuilder();
			List<SqlParameter> parameters = new List<SqlParameter>();
			foreach (KeyValuePair<string, BXSchemeFieldBase> pair in scheme)
			{
				BXTableField field = pair.Value as BXTableField;
				if (field == null || field.IsIdentity || field.IsPrimaryKey || !IsToBeWritten(field.Key))
					continue;

				if (set.Length > 0)
					set.Append(", ");
				set.Append(field.SafeName).Append(" = @").Append(field.ParameterName);
				parameters.Add(CreateFieldParameter(field, GetValue(field.Key)));
			}
			if (set.Length == 0)
				return;

			parameters.Add(CreateFieldParameter(pk, GetValue(pk.Key)));
			using (BXSqlCommand command = sql.CreateCommand(string.Format("UPDATE {0} SET {1} WHERE {2} = @{3}", scheme.FieldsTable, set, pk.SafeName, pk.ParameterName)))
			{
				command.Parameters.AddRange(parameters.ToArray());
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Keys changed by SetValue; after IsDirty was set, every key that has a value.
		/// </summary>
		private bool IsToBeWritten(string key)
		{
			return modifiedKeys.Contains(key) || (isDirty && values.ContainsKey(key));
		}

		/// <summary>
		/// Deletes the linked entities and then the row found by the primary key.
		/// </summary>
		protected virtual void DoDelete(BXSqlTransactionHelper sql)
		{
			BXSchemeBase scheme = GetFields();
			foreach (KeyValuePair<string, BXSchemeFieldBase> pair in scheme)
			{
				BXLinkedField linked = pair.Value as BXLinkedField;
				if (linked != null && values.ContainsKey(linked.MainFieldKey))
					linked.DeleteEntities(values, sql.Connection, sql.Transaction);
			}

			BXSchemeFieldBase pkField;
			if (!scheme.TryGetPrimaryKeyField(out pkField))
				throw new InvalidOperationException(string.Format("Could not find primary key field in scheme of '{0}'!", typeof(EntityType).FullName));
			BXTableField pk = (BXTableField)pkField;

			using (BXSqlCommand command = sql.CreateCommand(string.Format("DELETE FROM {0} WHERE {1} = @{2}", scheme.FieldsTable, pk.SafeName, pk.ParameterName)))
			{
				command.Parameters.Add(CreateFieldParameter(pk, GetValue(pk.Key)));
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Saves the linked entity collections that were set as values: each gets the value of
		/// the main field in its link field; with deleteExisted the stored links are removed
		/// first.
		/// </summary>
		protected virtual void SaveEntityLinks(BXSqlConnection con, BXSqlTransaction tran, bool deleteExisted)
		{
			foreach (KeyValuePair<string, BXSchemeFieldBase> pair in GetFields())
			{
				BXLinkedField linked = pair.Value as BXLinkedField;
				if (linked == null || !IsToBeWritten(linked.Key))
					continue;
				IBXEntityCollection collection = GetValue(linked.Key) as IBXEntityCollection;
				if (collection == null || !values.ContainsKey(linked.MainFieldKey))
					continue;

				if (deleteExisted)
					linked.DeleteEntities(values, con, tran);
				collection.SetValue(linked.LinkedField.Key, values[linked.MainFieldKey]);
				collection.Save(con, tran);
			}
		}

		#endregion
	}
}
