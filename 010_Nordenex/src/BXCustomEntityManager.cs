/*
 * Manages custom fields attached to named entities. It creates and drops their columns through the
 * CustomField_Create and CustomField_Delete stored procedures, and caches each entity's field list
 * and property-set scheme. It writes values to two tables per entity: b_cts_<entity> holds one row
 * per value id and one column per field, and b_ctm_<entity> holds one row per value of a multiple
 * field. AddField, UpdateField and RemoveField each clear both cache entries for their entity, so
 * the next GetFields or GetPropertySetScheme call rebuilds them. SaveEntity runs the single-row
 * upsert, the rewrites of multiple values and the deletion of replaced files through one
 * transaction helper, then commits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.UI;
using System.Linq.Expressions;

namespace Nordenex
{
	public static class BXCustomEntityManager
	{
		#region Private fields

		/// <summary>
		/// Field keys are upper-cased before this match. Keys that still fail are skipped silently
		/// by every writer here, not rejected.
		/// </summary>
		private static Regex validField = new Regex(@"\A[A-Z0-9_]+\z", RegexOptions.Compiled);
		/// <summary>
		/// Entity IDs are lower-cased and stripped of dots before this match, and then spliced into
		/// the b_cts_ and b_ctm_ table names.
		/// </summary>
		private static Regex validEntity = new Regex(@"\A[a-z0-9_]+\z", RegexOptions.Compiled);
		/// <summary>
		/// The cache key is this prefix plus the corrected entity name. The field list and the
		/// scheme are cached under separate keys and are always cleared together.
		/// </summary>
		private const string CacheKeyPrefix = "bx_custom_fields_cache_entity_";
		private const string SchemeCacheKeyPrefix = "bx_custom_fields_scheme_cache_entity_";
		/// <summary>
		/// Serializes rebuilds of the field-list cache. The scheme cache has its own lock below, so
		/// the two rebuilds do not block each other.
		/// </summary>
		private static object lockObject = new object();
		private static object lockSchemeObject = new object();
		/// <summary>
		/// Upper-case letters are absent because GetCorrectEntityName lower-cases the name before
		/// checking against this list.
		/// </summary>
		private const string allowedSymbols = "abcdefghijklmnopqrstuvwxyz0123456789_";
		#endregion

		#region Interfaces
		public static void AddField(BXCustomField field)
		{
			AddField(field, null);
		}

		/// <summary>
		/// Sends no transaction when tran is null. A null field is ignored, and then neither the
		/// command nor the cache clearing runs.
		/// </summary>
		internal static void AddField(BXCustomField field, BXSqlTransaction tran)
		{
			if (field != null)
			{
				using (BXSqlCommand cmd = new BXSqlCommand("CustomField_Create").InTransaction(tran))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Parameters.Add(new SqlParameter("@entityId", GetCorrectEntityName(field.OwnerEntityId)));
					cmd.Parameters.Add(new SqlParameter("@columnName", field.CorrectedName));

					// Multiple fields always get an nvarchar(max) column, because
					// BuildSetFieldCommand stores their values there as serialized NText. Single
					// fields of NVarChar type also take this path. Any other type sends its
					// lower-cased SqlDbType name; for example, SqlDbType.Int becomes "int".
					bool charType = field.Multiple;
					if (!field.Multiple)
					{
						SqlDbType type = BXCustomTypeManager.GetCustomType(field.CustomTypeId).DbType;
						if (type != SqlDbType.NVarChar)
							cmd.Parameters.Add(new SqlParameter("@columnType", type.ToString().ToLowerInvariant()));
						else
							charType = true;
					}
					if (charType)
					{
						cmd.Parameters.Add(new SqlParameter("@columnType", "nvarchar"));
						cmd.Parameters.Add(new SqlParameter("@columnTypeMax", true));
					}
					cmd.ExecuteNonQuery();
				}
				// The caches are cleared only after the column exists, so the next rebuild sees
				// the new field.
				KillFieldCache(field.OwnerEntityId);
				KillSchemeCache(field.OwnerEntityId);
			}
		}

		public static void RemoveField(BXCustomField field)
		{
			RemoveField(field, null);
		}

		/// <summary>
		/// Runs no SQL; it only drops both caches so that changed field metadata is read again.
		/// </summary>
		public static void UpdateField(BXCustomField field)
		{
			if (field != null)
			{
				KillFieldCache(field.OwnerEntityId);
				KillSchemeCache(field.OwnerEntityId);
			}
		}

		internal static void RemoveField(BXCustomField field, BXSqlTransaction tran)
		{
			if (field != null)
			{
				using (BXSqlCommand cmd = new BXSqlCommand("CustomField_Delete").InTransaction(tran))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Parameters.Add(new SqlParameter("@entityId", GetCorrectEntityName(field.OwnerEntityId)));
					cmd.Parameters.Add(new SqlParameter("@columnName", field.CorrectedName));
					cmd.Parameters.Add(new SqlParameter("@fieldId", field.Id));

					cmd.ExecuteNonQuery();
				}
				KillFieldCache(field.OwnerEntityId);
				KillSchemeCache(field.OwnerEntityId);
			}
		}

		/// <summary>
		/// Deletes every field of the entity first, each through field.Delete on the transaction's
		/// connection. Only then are both value tables dropped, and only if they exist.
		/// </summary>
		public static void RemoveEntity(string entityName, BXSqlTransaction tran)
		{
			entityName = GetCorrectEntityName(entityName);

			BXFilter filter = new BXFilter(new BXFilterItem(BXCustomField.Fields.OwnerEntityId, BXSqlFilterOperators.Equal, entityName));

			BXQueryParams @params = new BXQueryParams();
			@params.Transaction = tran;
			foreach (BXCustomField field in BXCustomField.GetList(filter, null, null, @params))
				field.Delete(tran == null ? null : tran.Connection, tran);

			string ctsName = "b_cts_" + entityName;
			string ctmName = "b_ctm_" + entityName;

			using (BXSqlCommand cmd = new BXSqlCommand("IF OBJECT_ID('" + ctsName + @"', 'U') IS NOT NULL DROP TABLE [" + ctsName + "]").InTransaction(tran))
				cmd.ExecuteNonQuery();

			using (BXSqlCommand cmd = new BXSqlCommand("IF OBJECT_ID('" + ctmName + @"', 'U') IS NOT NULL DROP TABLE [" + ctmName + "]").InTransaction(tran))
				cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Преобразует имя сущности к корректному виду.
		/// </summary>
		/// <param name="entityName">Имя сущности.</param>
		/// <returns>Корректное имя сущности.</returns>
		/// <exception cref="ArgumentException">Выбрасывается, если <paramref name="entityName"/> == String.Empty или <paramref name="entityName"/> == null.</exception>
		/// <remarks>Преобразует имя сущности к нижнему регистру и замещает недопустимые символы на нижнее подчеркивание.</remarks>
		public static string GetCorrectEntityName(string entityName)
		{
			// Whitespace-only input passes this check, and after Trim it comes back as an empty
			// string.
			if (string.IsNullOrEmpty(entityName))
				throw new ArgumentException(Nordenex.Services.BXLoc.GetModuleMessage("main", "CustomEntityManager.InvalidParameterValue"), entityName);

			entityName = entityName.Trim().ToLowerInvariant();

			StringBuilder sb = null;

			bool lastSymbolAllowed = true;
			int lastMilestone = 0;

			// Walks runs of allowed and disallowed characters. At each boundary, the run that just
			// ended is appended: verbatim if allowed, or as the same number of underscores if not.
			// lastMilestone marks where the current run began. For example, "Main.User" becomes
			// "main.user"; at i=4 "main" is appended, at i=5 one '_' is appended, and the tail
			// "user" yields "main_user".
			for (int i = 0; i < entityName.Length; i++)
			{
				bool currentAllowed = (allowedSymbols.IndexOf(entityName[i]) != -1);
				if (currentAllowed != lastSymbolAllowed)
				{
					if (sb == null)
						sb = new StringBuilder(entityName.Length);

					// When the very first character is disallowed, a boundary fires at i=0 and
					// appends zero characters, leaving lastMilestone at 0.
					if (lastSymbolAllowed)
						sb.Append(entityName, lastMilestone, i - lastMilestone);
					else
						sb.Append('_', i - lastMilestone);

					lastMilestone = i;
					lastSymbolAllowed = currentAllowed;
				}
			}

			// A lastMilestone of 0 means the whole string is one run. It is returned unchanged, or
			// it is replaced by underscores of equal length when that run is disallowed, such as
			// "..." becoming "___".
			if (lastMilestone == 0)
			{
				if (!lastSymbolAllowed)
					return new string('_', entityName.Length);
				else
					return entityName;
			}

			if (sb == null)
				sb = new StringBuilder(entityName.Length);
			// Appends the final run, which the loop never closes because no boundary follows it.
			if (lastMilestone < entityName.Length)
			{
				if (lastSymbolAllowed)
					sb.Append(entityName, lastMilestone, entityName.Length - lastMilestone);
				else
					sb.Append('_', entityName.Length - lastMilestone);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns a scheme over b_cts_&lt;entity&gt; with a ValueId key plus one column per custom
		/// field, or returns null when the entity has no fields. The result is never the cached
		/// instance; it is a Clone carrying the join to the owner.
		/// </summary>
		internal static BXSchemeBase GetPropertySetScheme(string ownerEntityId, BXSchemeBase ownerScheme)
		{
			if (string.IsNullOrEmpty(ownerEntityId))
				throw new ArgumentException("Is not defined!", "ownerEntityId");
			ownerEntityId = GetCorrectEntityName(ownerEntityId);

			if (ownerScheme == null)
				throw new ArgumentNullException("ownerScheme");
			BXSchemeFieldBase idField;
			if (!ownerScheme.TryGetPrimaryKeyField(out idField))
				throw new InvalidOperationException("Could not find owner primary key field!");
			// Links the owner's primary key to ValueId under alias "CT" as a left join, so owners
			// with no custom-value row can still be selected.
			BXSchemeFieldBase.BXAssignField joinInfo = new BXSchemeFieldBase.BXAssignField(idField.Clone(ownerScheme.AssignField), "ValueId", "CT", false, BXSchemeJoinType.Left);
			joinInfo.SetOriginFieldKey(BXSchemeBase.PrepareCustomEntityPath(ownerEntityId));

			BXSchemeBase scheme = null;
			string key = BXCustomEntityManager.SchemeCacheKeyPrefix + ownerEntityId;
			// A DBNull.Value entry records that the entity has no fields, while null means nothing
			// is cached yet. This lets the empty result be cached too.
			object cache = BXDataCache.GetCache(key);
			if (cache != null)
			{
				scheme = (cache != DBNull.Value) ? (BXSchemeBase)cache : null;
				return (scheme != null) ? scheme.Clone(new BXSchemeFieldBase.BXAssignField[] { joinInfo }) : null;
			}

			// Checks the cache again under the lock, so only one thread builds the scheme while
			// the others reuse its result.
			lock (lockSchemeObject)
			{
				cache = BXDataCache.GetCache(key);
				if (cache != null)
				{
					scheme = (cache != DBNull.Value) ? (BXSchemeBase)cache : null;
					return (scheme != null) ? scheme.Clone(new BXSchemeFieldBase.BXAssignField[] { joinInfo }) : null;
				}

				// First build the scheme
				BXCustomFieldCollection fields = GetFields(ownerEntityId);
				// Uses the cached field list, ordered by Sort, so the columns follow the fields'
				// sort order after the leading ValueId field.
				int count = fields.Count;
				if (count > 0)
				{
					// The first scheme field points to the owner value id.
					BXSchemeFieldBase[] schemeFields = new BXSchemeFieldBase[count + 1];
					BXTableField tableIdField = new BXTableField("ValueId", System.Data.SqlDbType.Int, 0, false, true, false);
					tableIdField.Key = "ValueId";
					schemeFields[0] = tableIdField;
					for (int i = 0; i < count; i++)
					{
						BXCustomField curField = fields[i];
						BXCustomPropertySetTableField schemeField = new BXCustomPropertySetTableField(curField.CorrectedName, BXCustomTypeManager.GetCustomType(curField.CustomTypeId).DbType, true, curField);
						schemeField.Key = schemeField.Name;
						schemeFields[i + 1] = schemeField;
					}

					// For example, "main_user" yields table b_cts_main_user with alias MAIN_USER.
					string entityPart = ownerEntityId.Replace(".", string.Empty);
					string tableName = "b_cts_" + entityPart.ToLowerInvariant();
					string alias = entityPart.ToUpperInvariant();

					scheme = new BXCustomPropertySet.Scheme(tableName, alias, schemeFields);
				}

				// Expires after ten minutes, unless KillSchemeCache removes the entry earlier.
				BXDataCache.SetCache(key, (object)scheme ?? DBNull.Value, DateTime.Now.AddMinutes(10));

				return (scheme != null) ? scheme.Clone(new BXSchemeFieldBase.BXAssignField[] { joinInfo }) : null;
			}
		}

		internal static void HandlePropertySetCreation(BXCustomPropertySet entity, BXSqlConnection con, BXSqlTransaction tran)
		{
			WritePropertySet(entity, con, tran);
		}

		/// <summary>
		/// Modification deletes the stored multiple values of each multiple property and then
		/// writes them again. Only b_ctm_ rows are touched here.
		/// </summary>
		internal static void HandlePropertySetModification(BXCustomPropertySet entity, BXSqlConnection con, BXSqlTransaction tran)
		{
			DeletePropertySet(entity, con, tran);
			WritePropertySet(entity, con, tran);
		}

		internal static void HandlePropertySetDeletion(BXCustomPropertySet entity, BXSqlConnection con, BXSqlTransaction tran)
		{
			DeletePropertySet(entity, con, tran);
		}

		/// <summary>
		/// Builds one batch of INSERTs into b_ctm_ for each value of each multiple property.
		/// Single-valued properties and empty value lists add nothing.
		/// </summary>
		private static void WritePropertySet(BXCustomPropertySet entity, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (entity == null)
				throw new ArgumentNullException("entity");
			string entityId = entity.OwnerEntityId;
			if (!string.IsNullOrEmpty(entityId))
			{
				entityId = entityId.ToLowerInvariant().Replace(".", string.Empty);
			}
			if (!validEntity.IsMatch(entityId))
				throw new InvalidOperationException("Entity ID '" + entityId + "' is not valid");

			int valueId = entity.Id;

			StringBuilder commandText = new StringBuilder();
			List<SqlParameter> parameters = new List<SqlParameter>();

			// Parameter names take parameters.Count as a suffix to stay unique. With @ValueId at
			// index 0, the first Int field's id becomes @FieldId_1 and its values become
			// @ValueInt_2, @ValueInt_3, and so on.
			SqlParameter param = new SqlParameter("@ValueId", SqlDbType.Int);
			param.Value = valueId;
			parameters.Add(param);

			foreach (KeyValuePair<string, BXCustomProperty> field in entity.ToCustomPropertyCollection())
			{
				if (!validField.IsMatch(field.Key.ToUpperInvariant()))
					continue;

				BXCustomProperty fieldValue = field.Value;
				if (fieldValue.IsMultiple)
				{
					List<object> values = fieldValue.Values;
					if (values.Count == 0)
						continue;

					string ctmColumnName = GetCtmColumnName(fieldValue.DbType);
					if (string.IsNullOrEmpty(ctmColumnName))
						continue;

					// Values for the string column "Value" are converted with ToString and sent as
					// NText. Typed columns take the property's DbType and the raw value.
					bool ctmValueColumnIsString = string.Equals(ctmColumnName, "Value", StringComparison.Ordinal);
					string ctmFieldIdParamName = "@FieldId_" + parameters.Count.ToString();

					param = new SqlParameter(ctmFieldIdParamName, SqlDbType.Int);
					param.Value = fieldValue.FieldId;
					parameters.Add(param);

					foreach (object value in values)
					{
						string ctmValueParamName = "@" + ctmColumnName + "_" + parameters.Count.ToString();

						commandText.Append("INSERT INTO b_ctm_").Append(entityId).Append("(ValueId,FieldId,").Append(ctmColumnName).Append(") VALUES(@ValueId,").Append(ctmFieldIdParamName).Append(",").Append(ctmValueParamName).Append(");").AppendLine();

						SqlParameter valueParam = null;
						if (ctmValueColumnIsString)
						{
							valueParam = new SqlParameter(ctmValueParamName, SqlDbType.NText);
							valueParam.Value = value.ToString();
						}
						else
						{
							valueParam = new SqlParameter(ctmValueParamName, fieldValue.DbType);
							valueParam.Value = value;
						}

						parameters.Add(valueParam);
					}
				}
			}

			// Runs no command when there is no multiple value to insert.
			if (commandText.Length == 0)
				return;

			// Prepends SET NOCOUNT ON as the first statement of the batch.
			commandText.Insert(0, Environment.NewLine).Insert(0, "SET NOCOUNT ON;");

			using (BXSqlCommand cmd = new BXSqlCommand(commandText.ToString(), con).InTransaction(tran))
			{
				cmd.Parameters.AddRange(parameters.ToArray());
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Issues one DELETE per multiple property, matching on ValueId and FieldId, with both
		/// integers written into the SQL text.
		/// </summary>
		private static void DeletePropertySet(BXCustomPropertySet entity, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (entity == null)
				throw new ArgumentNullException("entity");

			string entityId = entity.OwnerEntityId;
			if (!string.IsNullOrEmpty(entityId))
			{
				entityId = entityId.ToLowerInvariant().Replace(".", string.Empty);
			}
			if (!validEntity.IsMatch(entityId))
				throw new InvalidOperationException("Entity ID '" + entityId + "' is not valid");

			StringBuilder commandText = null;
			foreach (KeyValuePair<string, BXCustomProperty> field in entity.ToCustomPropertyCollection())
			{
				if (!validField.IsMatch(field.Key.ToUpperInvariant()))
					continue;

				BXCustomProperty fieldValue = field.Value;
				if (fieldValue.IsMultiple)
				{
					if (commandText == null)
						commandText = new StringBuilder();
					commandText.Append("SET NOCOUNT ON; DELETE FROM b_ctm_").Append(entityId).Append(" WHERE ValueId=").Append(entity.Id).Append(" AND  FieldId=").Append(fieldValue.FieldId.ToString()).AppendLine();
				}
			}

			if (commandText == null || commandText.Length == 0)
				return;

			using (BXSqlCommand cmd = new BXSqlCommand(commandText.ToString(), con).InTransaction(tran))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Возвращает коллекцию полей для указанной сущности.
		/// </summary>
		/// <param name="entityId">Идентификатор сущности.</param>
		/// <returns>Коллекция полей, относящихся к данной сущности.</returns>
		/// <remarks>Если <paramref name="entityId"/> == null или String.Empty, то возвращается пустая коллекция.</remarks>
		public static BXCustomFieldCollection GetFields(string entityId)
		{
			// A null or empty entity ID returns an empty collection without touching the cache or
			// the database.
			if (string.IsNullOrEmpty(entityId))
				return new BXCustomFieldCollection();

			entityId = GetCorrectEntityName(entityId);

			// Returns a new collection built from the cached one rather than the cached instance
			// itself. Rebuilds load the Localization data and order the fields by Sort ascending.
			string key = BXCustomEntityManager.CacheKeyPrefix + entityId;
			object cache;
			if ((cache = BXDataCache.GetCache(key)) != null)
				return new BXCustomFieldCollection((BXCustomFieldCollection)cache);

			lock (lockObject)
			{
				if ((cache = BXDataCache.GetCache(key)) != null)
					return new BXCustomFieldCollection((BXCustomFieldCollection)cache);

				BXFilter filter = new BXFilter(new BXFilterItem(BXCustomField.Fields.OwnerEntityId, BXSqlFilterOperators.Equal, entityId));
				BXOrderBy orderBy = new BXOrderBy(new BXOrderByPair(BXCustomField.Fields.Sort, BXOrderByDirection.Asc));

				BXCustomFieldCollection extendedData = BXEntity<BXCustomField, BXCustomFieldCollection, BXCustomField.Scheme>.GetList(filter, orderBy, new BXSelectAdd(BXCustomField.Fields.Localization), null);
				BXDataCache.SetCache(key, extendedData, DateTime.Now.AddMinutes(10));

				return new BXCustomFieldCollection(extendedData);
			}
		}

		/// <summary>
		/// Uncached. It adds the owner condition to the caller's filter object and passes entityId
		/// through uncorrected.
		/// </summary>
		public static BXCustomFieldCollection GetFields(string entityId, BXFilter filter, BXOrderBy sortOrder)
		{
			if (string.IsNullOrEmpty(entityId))
				throw new NullReferenceException("entityId");

			if (filter == null)
				filter = new BXFilter();

			filter.Add(new BXFilterItem(BXCustomField.Fields.OwnerEntityId, BXSqlFilterOperators.Equal, entityId));

			return BXCustomField.GetList(filter, sortOrder);
		}

		/// <summary>
		/// This overload and the IDataReader overload correct the entity name; the other
		/// GetProperties overloads pass it through as given.
		/// </summary>
		public static BXCustomPropertyCollection GetProperties(string entityId, int objectId, BXFormFilter filter, string[] columns)
		{
			return BXCustomPropertyManager.Get(GetCorrectEntityName(entityId), objectId, columns, filter);
		}

		public static BXCustomPropertyCollection GetProperties(string entityId, int objectId, string[] columns)
		{
			return BXCustomPropertyManager.Get(entityId, objectId, columns, null);
		}

		public static BXCustomPropertyCollection GetProperties(string entityId, int objectId, IDataReader reader)
		{
			if (reader == null)
				throw new NullReferenceException();

			BXCustomPropertyCollection result = new BXCustomPropertyCollection(GetCorrectEntityName(entityId), objectId);
			result.Load(reader);

			return result;
		}

		public static BXCustomPropertyCollection GetProperties(string entityId, int objectId)
		{
			// "*" requests every property column.
			return BXCustomPropertyManager.Get(entityId, objectId, new string[] { "*" }, null);
		}

		public static BXCustomPropertyQuery GetQuery(string entityId, BXFormFilter filter, BXOrderBy_old order, string[] properties)
		{
			return BXCustomPropertyManager.GetQuery(entityId, filter, order, properties);
		}

		public static int[] GetObjectIds(string entityId, BXFormFilter filter)
		{
			return BXCustomPropertyManager.GetObjectIds(entityId, filter);
		}

		/// <summary>
		/// Maps a property's type to its value column in b_ctm_. Int, Float and DateTime get typed
		/// columns; every other type, e.g. Bit, falls back to the string column "Value".
		/// </summary>
		private static string GetCtmColumnName(SqlDbType type)
		{
			switch (type)
			{
				case SqlDbType.Int:
					return "ValueInt";
				case SqlDbType.Float:
					return "ValueDouble";
				case SqlDbType.DateTime:
					return "ValueDate";
				default:
					return "Value";
			}
		}

		private static BXSqlCommand BuildSetFieldCommand(string entityId, int valueId, BXCustomPropertyCollection validData, BXSqlTransactionHelper sql)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();
			SqlParameter param = null;

			StringBuilder updateCommand = new StringBuilder();
			StringBuilder insertCommand1 = new StringBuilder();
			StringBuilder insertCommand2 = new StringBuilder();

			param = new SqlParameter("@valueId", SqlDbType.Int);
			param.Value = valueId;
			parameters.Add(param);

			foreach (KeyValuePair<string, BXCustomProperty> entry in validData)
			{
				string name = entry.Key;
				BXCustomProperty data = entry.Value;
				if (updateCommand.Length > 0)
					updateCommand.Append(',');
				updateCommand.AppendFormat("[{0}] = @{0}", name);
				insertCommand1.AppendFormat(",[{0}]", name);
				insertCommand2.AppendFormat(",@{0}", name);

				// Multiple properties are serialized as one array into NText. Single ones take
				// their first value, or DBNull when the list is empty or starts with null.
				object value = DBNull.Value;
				if (data.IsMultiple)
					value = BXSerializer.Serialize((data.Values.ToArray()));
				else if (data.Values.Count > 0 && data.Values[0] != null)
					value = data.Values[0];

				param = new SqlParameter("@" + name, data.IsMultiple ? SqlDbType.NText : data.DbType);
				param.Value = value;
				parameters.Add(param);
			}

			StringBuilder commandText = new StringBuilder();
			commandText.AppendFormat("IF EXISTS(SELECT [ValueId] FROM [b_cts_{1}] WHERE [ValueId]=@valueId) BEGIN{0}", Environment.NewLine, entityId);
			commandText.AppendFormat("UPDATE [b_cts_{1}] SET {2} WHERE ValueId=@valueId{0}", Environment.NewLine, entityId, updateCommand);
			commandText.AppendFormat("END ELSE BEGIN{0}", Environment.NewLine);
			commandText.AppendFormat("INSERT INTO b_cts_{1} (ValueId{2}) VALUES (@valueId{3}){0}", Environment.NewLine, entityId, insertCommand1, insertCommand2);
			commandText.AppendFormat("END");

			BXSqlCommand cmd = sql.CreateCommand(commandText.ToString());
			cmd.Parameters.AddRange(parameters.ToArray());
			return cmd;
		}

		/// <summary>
		/// Returns the ids of files that the save will orphan: ids stored now for file properties
		/// minus the ids still present in the new values. For example, old {5,7} and new {7,9} give
		/// [5]. It reads the stored values, so it must run before the new ones are written.
		/// </summary>
		private static List<int> GetFilesToDelete(string entityId, int valueId, BXCustomPropertyCollection validFields)
		{
			List<string> filenames = new List<string>();
			foreach (KeyValuePair<string, BXCustomProperty> entry in validFields)
				if (entry.Value.IsFile)
					filenames.Add(entry.Key);

			List<int> filesToDelete = new List<int>();
			if (filenames.Count > 0)
			{
				BXCustomPropertyCollection oldValues = GetProperties(entityId, valueId);

				foreach (string filename in filenames)
				{
					BXCustomProperty file = oldValues[filename];
					if (file != null)
					{
						if (file.IsMultiple)
						{
							foreach (object data in file.Values)
							{
								// Only int values count as file ids, and each id is added once.
								if ((data is int) && !filesToDelete.Contains((int)data))
									filesToDelete.Add((int)data);
							}
						}
						else
						{
							if ((file.Value is int) && !filesToDelete.Contains((int)file.Value))
								filesToDelete.Add((int)file.Value);
						}
					}
				}
			}

			foreach (string filename in filenames)
			{
				BXCustomProperty file = validFields[filename];
				if (file.IsFile)
				{
					if (file.IsMultiple)
					{
						foreach (object data in file.Values)
						{
							if (data != null)
								filesToDelete.Remove((int)data);
						}
					}
					else
					{
						if (file.Value != null)
							filesToDelete.Remove((int)file.Value);
					}
				}
			}

			return filesToDelete;
		}

		public static void SaveEntity(string entityId, int valueId, BXCustomPropertyCollection data)
		{
			SaveEntity(entityId, valueId, data, null);
		}

		/// <summary>
		/// Normalizes the entity ID by removing dots and lower-casing. It keeps only the properties
		/// whose upper-cased keys pass validField, and keys differing only in case map to the same
		/// entry. If nothing remains, it returns before touching the database.
		/// </summary>
		public static void SaveEntity(string entityId, int valueId, BXCustomPropertyCollection data, BXSqlTransaction tran)
		{
			entityId = entityId.Replace(".", string.Empty).ToLowerInvariant();
			if (!validEntity.IsMatch(entityId))
				throw new Exception("Invalid entity ID \"" + entityId + "\"");

			// Validate data
			BXCustomPropertyCollection validData = new BXCustomPropertyCollection(entityId, valueId);
			foreach (KeyValuePair<string, BXCustomProperty> entry in data)
			{
				string field = entry.Key.ToUpperInvariant();
				if (validField.IsMatch(field))
				{
					validData[field] = entry.Value;
				}
			}
			if (validData.Count <= 0)
				return;

			// Computed before the transaction, while the old values are still stored.
			List<int> filesToDelete = GetFilesToDelete(entityId, valueId, validData);

			using (BXSqlTransactionHelper sql = new BXSqlTransactionHelper(tran))
			{
				using (BXSqlCommand cmd = BuildSetFieldCommand(entityId, valueId, validData, sql))
					cmd.ExecuteNonQuery();

				foreach (KeyValuePair<string, BXCustomProperty> entry in validData)
				{
					string ctmColumnName = GetCtmColumnName(entry.Value.DbType);
					bool valueIsString = (ctmColumnName == "Value");

					if (entry.Value.IsMultiple)
					{
						// Clears the field's existing b_ctm_ rows first, so the saved values
						// replace the old set instead of adding to it.
						using (BXSqlCommand cmd = sql.CreateCommand(String.Format("DELETE FROM b_ctm_{0} WHERE ValueId=@valueId AND FieldId=@fieldId", entityId)))
						{
							cmd.Parameters.Add("@valueId", System.Data.SqlDbType.Int).Value = valueId;
							cmd.Parameters.Add("@fieldId", System.Data.SqlDbType.Int).Value = entry.Value.FieldId;
							cmd.ExecuteNonQuery();
						}

						foreach (object value in entry.Value.Values)
						{
							using (BXSqlCommand cmd = sql.CreateCommand(String.Format("INSERT INTO b_ctm_{0} (ValueId,FieldId,{1}) VALUES (@valueId, @fieldId, @{1})", entityId, ctmColumnName)))
							{
								cmd.Parameters.Add("@valueId", System.Data.SqlDbType.Int).Value = valueId;
								cmd.Parameters.Add("@fieldId", System.Data.SqlDbType.Int).Value = entry.Value.FieldId;

								// Null values are stored as DBNull; values for the string column
								// are stored as text via ToString.
								object sqlValue = DBNull.Value;
								if (value != null)
									if (valueIsString)
										sqlValue = value.ToString();
									else
										sqlValue = value;

								cmd.Parameters.Add("@" + ctmColumnName, valueIsString ? SqlDbType.NText : entry.Value.DbType).Value = sqlValue;

								cmd.ExecuteNonQuery();
							}
						}
					}
				}

				// Deletes the replaced files in the same transaction, after the new values are
				// written, so they are removed only when the commit succeeds.
				foreach (int fileId in filesToDelete)
				{
					BXFile file = BXFile.GetById(fileId);
					if (file != null)
						file.Delete(sql.Connection, sql.Transaction);
				}

				sql.Commit();
			}
		}

		/// <summary>
		/// Uses the corrected name so the key matches the one GetFields built.
		/// </summary>
		private static void KillFieldCache(string entityId)
		{
			BXDataCache.RemoveCache(BXCustomEntityManager.CacheKeyPrefix + GetCorrectEntityName(entityId));
		}

		private static void KillSchemeCache(string entityId)
		{
			BXDataCache.RemoveCache(BXCustomEntityManager.SchemeCacheKeyPrefix + GetCorrectEntityName(entityId));
		}
		#endregion
	}
}
