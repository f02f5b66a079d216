/*
 * Stores the enumeration values of a custom field, one row per value keyed by the owning field's
 * id and type, and serves them through GetList. Lists read without an encoder are kept in the
 * application memory cache for five minutes under a key built from field id and type. Each create,
 * update or delete of a value removes that key, and so do the owning field's update and delete
 * events. Deleting the owning field also deletes its value rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Caching;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Modules;
using Nordenex.Services.Text;
using DbExecutor = Nordenex.DataLayer.BXEntity<Nordenex.BXCustomFieldEnum, Nordenex.BXCustomFieldEnumCollection, Nordenex.BXCustomFieldEnum.Scheme>;

namespace Nordenex
{
	[BXMessageReceiver]
	public partial class BXCustomFieldEnum
		: BXEntity<
			BXCustomFieldEnum,
			BXCustomFieldEnumCollection,
			BXCustomFieldEnum.Scheme
		>
	{
		#region metadata

		public override string ModuleId
		{
			get { return "Main"; }
		}

		public override string EntityId
		{
			get { return "CustomFieldEnum"; }
		}

		#endregion

		#region fields

		public int Id
		{
			get { return GetValue<int>("Id"); }
		}

		public int FieldId
		{
			get { return GetValue<int>("FieldId"); }
			set { SetValue("FieldId", value); }
		}

		public string FieldType
		{
			get { return GetValue<string>("FieldType"); }
			set { SetValue("FieldType", value); }
		}

		public string Value
		{
			// Only reads are encoded, with the entity's text encoder, while SetValue stores the
			// raw string, so a value read back can differ from the one set.
			get { return TextEncoder.Encode(GetValue<string>("Value")); }
			set { SetValue("Value", value); }
		}

		public bool Default
		{
			get { return GetValue<bool>("Default"); }
			set { SetValue("Default", value); }
		}

		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		public string XmlId
		{
			get { return GetValue<string>("XmlId"); }
			set { SetValue("XmlId", value); }
		}

		#endregion

		#region constructors

		public BXCustomFieldEnum() { }

		public BXCustomFieldEnum(BXTextEncoder encoder)
			: base(encoder) { }

		#endregion

		#region custom logic implementation

		/// <summary>
		/// The cache key is rebuilt from the current FieldId and FieldType, so it matches the key
		/// GetList used for this value's list.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			RemoveCachedCollection(FieldId, FieldType);
		}

		protected override void UpdateAfterSuccess()
		{
			RemoveCachedCollection(FieldId, FieldType);
		}

		protected override void DeleteAfterSuccess()
		{
			RemoveCachedCollection(FieldId, FieldType);
		}

		#endregion

		#region called back events

		[BXEventListener("Nordenex.Main.CustomField.OnBeforeUpdate")]
		static public void OnCustomFieldBeforeUpdate(BXCommand command)
		{
			BXCustomField entity = command.Parameters["Entity"] as BXCustomField;
			if (entity == null)
				return;

			// Only the cache entry is dropped, and the field's value rows are left as they are.
			RemoveCachedCollection(entity.Id, entity.FieldType);

			command.AddCommandResult(
				typeof(BXCustomFieldEnum).ToString(),
				new BXCommandResult(BXCommandResultType.Ok)
			);
		}

		[BXEventListener("Nordenex.Main.CustomField.OnDelete")]
		static public void OnCustomFieldDelete(BXCommand command)
		{
			BXCustomField entity = command.Parameters["Entity"] as BXCustomField;
			if (entity == null)
				return;

			// Runs in the transaction the caller passes under "Transaction", so the value rows are
			// committed or rolled back together with the field's deletion.
			using (var q = new BXSqlCommand(delSql).InTransaction(command.Parameters.Get<BXSqlTransaction>("Transaction")))
			{
				q.PushParam("@id", SqlDbType.Int, entity.Id);
				q.PushParam("@type", SqlDbType.VarChar, entity.FieldType);
				q.ExecuteNonQuery();
			}

			RemoveCachedCollection(entity.Id, entity.FieldType);

			command.AddCommandResult(
				typeof(BXCustomFieldEnum).ToString(),
				new BXCommandResult(BXCommandResultType.Ok)
			);
		}

		#endregion

		#region routines

		static readonly string delSql = "DELETE FROM b_Custom_Field_Enum WHERE FieldID = @id AND FieldType = @type";

		public static BXCustomFieldEnumCollection GetList(int fieldId)
		{
			return GetList(fieldId, BXTextEncoder.DefaultEncoder);
		}

		public static BXCustomFieldEnumCollection GetList(int fieldId, BXTextEncoder encoder)
		{
			return GetList(fieldId, string.Empty, encoder);
		}

		public static BXCustomFieldEnumCollection GetList(int fieldId, string fieldType, BXTextEncoder encoder)
		{
			string cacheKey = GetCollectionCacheKey(fieldId, fieldType);
			// The cache is read and written only when no encoder is given, so a list requested
			// with an encoder is always built fresh from the table.
			object cachedCollection = encoder == null ? BXCacheManager.MemoryCache.Application.Get(cacheKey) : null;
			if (cachedCollection != null)
				return (BXCustomFieldEnumCollection)cachedCollection;

			// A null fieldType is matched as the empty string, the same form the two-argument
			// overload passes, and rows come back ordered by Sort ascending.
			BXCustomFieldEnumCollection col = BXCustomFieldEnum.GetList(new BXFilter(
				new BXFilterItem(Fields.FieldType, BXSqlFilterOperators.Equal, fieldType ?? string.Empty),
				new BXFilterItem(Fields.FieldId, BXSqlFilterOperators.Equal, fieldId)), new BXOrderBy(new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc)), null, null, encoder);

			// The entry has an absolute expiry five minutes from now and low priority, so it can
			// also be evicted early under memory pressure.
			if (encoder == null)
				BXCacheManager.MemoryCache.Application.Insert(cacheKey, col, null, DateTime.Now.AddMinutes(5), Cache.NoSlidingExpiration, CacheItemPriority.Low, null);

			return col;
		}

		static readonly string colCacheKey = "_BX_CUSTOM_FIELD_ENUM_COL_";

		/// <summary>
		/// Example: fieldId 7 with type "user" gives "_BX_CUSTOM_FIELD_ENUM_COL_USER_7_", and with
		/// a null or empty type it gives "_BX_CUSTOM_FIELD_ENUM_COL_7_". Upper-casing makes types
		/// that differ only in letter case share one entry.
		/// </summary>
		static string GetCollectionCacheKey(int fieldId, string fieldType)
		{
			if (string.IsNullOrEmpty(fieldType))
				return colCacheKey + fieldId.ToString() + "_";

			return colCacheKey + fieldType.ToUpperInvariant() + "_" + fieldId.ToString() + "_";
		}

		static void RemoveCachedCollection(int fieldId, string fieldType)
		{
			BXCacheManager.MemoryCache.Application.Remove(
				GetCollectionCacheKey(fieldId, fieldType)
			);
		}

		#endregion
	}
}
