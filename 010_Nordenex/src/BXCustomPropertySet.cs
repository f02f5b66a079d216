/*
 * Stores the custom field values attached to one owner entity as a persisted entry whose Id is the
 * owner's primary key. Raw values sit in the base class's values dictionary under each custom
 * field's name, with multiple-valued fields held in serialized form. A dictionary of
 * BXCustomProperty wrappers is built lazily from those raw values and cached in the same
 * dictionary under ItemKey. The owner entity supplies the key used to fetch field definitions from
 * BXCustomEntityManager and, through EnsureId, the value Id. Update and Delete reload the stored
 * copy to find file-type values that are going away, delete those files, and then run the base
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Main;

namespace Nordenex
{
	///<summary>Represents a set of user defined fields (containing data).</summary>
	sealed class BXCustomPropertySet : BXEntity<BXCustomPropertySet, BXCustomPropertySetCollection, BXCustomPropertySet.Scheme>
	{
		#region Properties
		#region public override string ModuleId { get; }
		public override string ModuleId
		{
			get { return "Main"; }
		}
		#endregion

		#region public override string EntityId { get; }
		public override string EntityId
		{
			get { return "CustomPropertySet"; }
		}
		#endregion

		#region private BXSchemeBase fields;
		/// <summary>
		/// Scheme used for queries. It stays null after the parameterless constructor until
		/// TrySetFields is called, and VerifyEntry rejects the entry while it is null.
		/// </summary>
		private BXSchemeBase fields = null;
		#endregion

		#region private string ownerEntityId;
		/// <summary>BXCustomFieldIdentifier.OwnerEntityId</summary>
		private string ownerEntityId = null;

		///<summary>BXCustomFieldIdentifier.OwnerEntityId</summary>
		public string OwnerEntityId
		{
			get
			{
				// Computed once from the owner's key and cached; a null key is cached as the empty
				// string, and the cache is reset only when OwnerEntity is reassigned.
				if (ownerEntityId == null)
				{
					ownerEntityId = ownerEntity.CustomFieldsKeyInternal ?? string.Empty;
				}
				return ownerEntityId;
			}
		}
		#endregion

		#region public BXEntity OwnerEntity { get; set; }
		/// <summary>owner entity instanse</summary>
		private BXEntity ownerEntity = null;

		/// <summary>owner entity instanse</summary>>
		public BXEntity OwnerEntity
		{
			get
			{
				return ownerEntity;
			}
			set
			{
				// Assigning the same instance keeps every cache; any other value invalidates what
				// was derived from the previous owner.
				if (ReferenceEquals(ownerEntity, value))
				{
					return;
				}

				ownerEntity = value;
				// The owner key, the field definitions, the value Id and the cached wrappers all
				// depend on the owner, so each is reset; the raw field values in values are kept.
				ownerEntityId = null;
				customFields = null;
				
				// handle Id
				this.values.Remove("ValueId");
				ClearInnerItems();
			}
		}
		#endregion

		#region public int Id { get; private set; }
		/// <summary>Property value ID</summary>
		public int Id
		{
			get
			{
				object id = null;
				// The Id lives in values under ValueId and reads as 0 when absent; the cast
				// expects a boxed int there.
				return (values.TryGetValue("ValueId", out id)) ? (int)id : 0;
			}
			private set
			{
				this.values["ValueId"] = value;
			}
		}
		#endregion
		#endregion

		#region Contructors
		///<summary>
		///Initializes new instance of BXCustomPropertySet
		///</summary>
		public BXCustomPropertySet()
			: base()
		{
		}

		///<summary>
		///Initializes new instance of BXCustomPropertySet. 
		///</summary>
		/// <param name="fields">Fields selected for retrieving</param>
		public BXCustomPropertySet(BXSchemeBase fields)
			: this()
		{
			if (fields == null)
			{
				throw new ArgumentNullException("fields");
			}
			this.fields = fields;
		}
		#endregion
		/// <summary>
		/// Key for the cached wrapper dictionary inside values, which also holds the raw field
		/// values and ValueId.
		/// </summary>
		private static readonly string ItemKey = "_BX_ORM_CUSTOM_PROPERTY_SET_ITEMS";

		#region private void EnsureId()
		/// <summary>
		/// Takes the value ID from the primary key of the owner entity if it is not set yet
		/// </summary>
		private void EnsureId()
		{
			// A positive Id that is already set wins. Otherwise each lookup below throws
			// InvalidOperationException with its own module message.
			if (this.Id > 0)
			{
				return;
			}

			if (ownerEntity == null)
			{
				throw (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.Error.OwnerEntityScheme")));
			}

			BXSchemeBase ownerFields = OwnerEntity.GetFields();
			if (ownerFields == null)
			{
				throw (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.Error.OwnerEntityScheme")));
			}

			BXSchemeFieldBase primaryKeyField;
			if (!ownerFields.TryGetPrimaryKeyField(out primaryKeyField))
			{
				throw (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.Error.OwnerEntityPrimaryKeyField")));
			}

			IDictionary<string, object> ownerValues = OwnerEntity.GetValues();
			if (ownerValues == null)
			{
				throw (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.Error.OwnerEntityValues")));
			}

			object primaryKeyValue;
			if (!ownerValues.TryGetValue(primaryKeyField.Key, out primaryKeyValue))
			{
				throw (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.Error.OwnerEntityPrimaryKeyValueNotFound")));
			}

			// Example: an owner primary key of "42" converts to 42 and becomes the Id; a key of 0
			// or below is rejected.
			int valueId = Convert.ToInt32(primaryKeyValue);
			if (valueId <= 0)
			{
				throw (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.Error.OwnerEntityPrimaryKeyValueNotValid")));
			}

			this.Id = valueId;
		}
		#endregion

		#region Verify
		/// <summary>
		/// Creates the status only when the first error arrives, so callers can test status for
		/// null to learn whether anything was recorded.
		/// </summary>
		private void AddVerificationError(ref BXModifyStatus status, Exception exc)
		{
			(status ?? (status = new BXModifyStatus())).AddException(BXModifyStatusResult.Error, exc);	
		}

		#region protected override BXModifyStatus VerifyEntry()
		/// <summary>
		/// Checks run in order and stop at the first failure: a field scheme, then an owner with a
		/// non-empty key, then a resolvable Id. Base verification runs only when all of them pass.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			BXModifyStatus status = null;
			
			if (fields == null)
			{
				AddVerificationError(
						ref status
						, (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.VerificationError.Fields")))
						);
				return status;
			}

			// Testing ownerEntity first keeps the OwnerEntityId getter, which reads the owner,
			// from running when there is none.
			if (ownerEntity == null || String.IsNullOrEmpty(this.OwnerEntityId))
			{
				AddVerificationError(
						ref status
						, (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.VerificationError.OwnerEntityId")))
						);
				return status;
			}

			if (this.Id <= 0)
			{
				// An exception from EnsureId is reported as the inner exception of a verification
				// error instead of propagating.
				try
				{
					EnsureId();
				}
				catch(Exception exc)
				{
					AddVerificationError(
							ref status
							, (new InvalidOperationException(BXMain.GetModuleMessage("BXCustomPropertySet.VerificationError.CouldNotGetValueId"), exc))
							);
				}

				if (status != null)
				{
					return status;
				}
			}

			return base.VerifyEntry();
		}
		#endregion

		#region public override void Update(BXSqlConnection con, BXSqlTransaction tran)
		/// <summary>
		/// Updates the entry in the database metching the current instance
		/// </summary>
		/// <param name="con">Connection object</param>
		/// <param name="tran">Transaction object</param>
		public override void Update(BXSqlConnection con, BXSqlTransaction tran)
		{
			EnsureId();

			// The stored copy is loaded by Id with this instance's scheme; it is compared with
			// this instance to find file ids that the new values no longer reference.
			BXCustomPropertySet existed = BXCustomPropertySet.GetById(this.Id, TextEncoder, this.GetFields());
			if (existed == null)
			{
				throw (new InvalidOperationException(String.Format("Could not find BXCustomPropertySet: Id='{0}'", this.Id.ToString())));
			}
			// Gives the loaded copy this owner so that its InnerItems can look up the owner's
			// field definitions.
			existed.OwnerEntity = this.OwnerEntity;



			// resolving deleted files
			List<int> filesIdToDelete = null;
			// For each stored file-type field, an id is scheduled for deletion when this
			// instance's value for that field no longer contains it. If the new value holds no
			// ids, every stored id is scheduled, and fields missing from this instance's items are
			// skipped. Example: stored [5, 7] and new [7] schedules 5; stored [5, 7] and new []
			// schedules both.
			foreach (KeyValuePair<string, BXCustomProperty> pair in existed.InnerItems)
			{
				string fieldName = pair.Key;
				BXCustomProperty existedCustomValue = pair.Value;
				if (existedCustomValue.IsFile)
				{
					int[] existedIds = existedCustomValue.GetValuesAsInt32(true);
					if (existedIds.Length > 0)
					{
						BXCustomProperty customValue = null;
						if (this.InnerItems.TryGetValue(fieldName, out customValue))
						{
							int[] ids = customValue.GetValuesAsInt32(true);
							if (ids.Length > 0)
							{
								foreach (int existedId in existedIds)
								{
									int existedIdValue = existedId;
									if (Array.FindIndex(
											ids
											, delegate(int v)
											{
												return (v == existedIdValue);
											}
											) < 0)
									{
										if (filesIdToDelete == null)
										{
											filesIdToDelete = new List<int>();
										}
										filesIdToDelete.Add(existedIdValue);
									}
								}
							}
							else
							{
								if (filesIdToDelete == null)
								{
									filesIdToDelete = new List<int>();
								}
								filesIdToDelete.AddRange(existedIds);
							}
						}
					}
				}
			}

			if (filesIdToDelete != null && filesIdToDelete.Count > 0)
			{
				BXFilter filter = new BXFilter(
						new BXFilterItem(BXFile.Fields.Id, BXSqlFilterOperators.In, filesIdToDelete)
						);
				// Only the Id column is selected, and each file is deleted with the caller's
				// connection and transaction.
				foreach(BXFile existedFile in BXFile.GetList(filter, (BXOrderBy)null, new BXSelect(BXSelectFieldPreparationMode.Normal, BXFile.Fields.Id), (BXQueryParams)null))
				{
					existedFile.Delete(con, tran);
				}
			}

			// The base update runs only after the file deletions.
			base.Update(con, tran);
		}
		#endregion

		#region public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		/// <summary>
		/// Deletes the entry from the database metching the current instance.
		/// </summary>
		/// <param name="con">Connection object</param>
		/// <param name="tran">Transaction object</param>
		public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		{
			this.EnsureId();

			BXCustomPropertySet existed = BXCustomPropertySet.GetById(this.Id, TextEncoder, this.GetFields());
			if (existed == null)
			{
				throw (new InvalidOperationException(String.Format("Could not find BXCustomPropertySet: Id='{0}'", this.Id.ToString())));
			}
			existed.OwnerEntity = this.OwnerEntity;

			// resolving deleted files
			List<int> filesIdToDelete = null;
			// Unlike Update, every id of every stored file-type field is scheduled, so all files
			// held by the set are removed.
			foreach(KeyValuePair<string, BXCustomProperty> pair in existed.InnerItems)
			{
				string fieldName = pair.Key;
				BXCustomProperty existedCustomValue = pair.Value;
				if (existedCustomValue.IsFile)
				{
					int[] existedIds = existedCustomValue.GetValuesAsInt32();
					if (existedIds.Length > 0)
					{
						if (filesIdToDelete == null)
						{
							filesIdToDelete = new List<int>();
						}
						filesIdToDelete.AddRange(existedIds);
					}
				}
			}
			if (filesIdToDelete != null && filesIdToDelete.Count > 0)
			{
				BXFilter filter = new BXFilter(
						new BXFilterItem(BXFile.Fields.Id, BXSqlFilterOperators.In, filesIdToDelete)
						);
				foreach(BXFile existedFile in BXFile.GetList(filter, (BXOrderBy)null, new BXSelect(BXSelectFieldPreparationMode.Normal, BXFile.Fields.Id), (BXQueryParams)null))
				{
					existedFile.Delete(con, tran);
				}
			}

			// The base delete runs only after the files are deleted.
			base.Delete(con, tran);
		}
		#endregion
		#endregion

		#region GetFields
		/// <summary>Retrieves the field list specified by the user.</summary>
		/// <returns>Field specification</returns>
		public override BXSchemeBase GetFields()
		{
			return fields;
		}
		#endregion

		#region TrySetFields
		/// <summary>
		/// Sets field list for SQL Queries
		/// </summary>
		/// <param name="fields">Field specification</param>
		/// <returns>True if succeshull, false - otherwise</returns>
		public override bool TrySetFields(BXSchemeBase fields)
		{
			// Any value is accepted, null included, and the result is always true.
			this.fields = fields;
			return true;
		}
		#endregion

		#region protected override void SaveEntityLinks(BXSqlConnection con, BXSqlTransaction tran, bool deleteExisted)
		protected override void SaveEntityLinks(BXSqlConnection con, BXSqlTransaction tran, bool deleteExisted)
		{
		}
		#endregion

		#region protected override void CreateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		/// <summary>
		/// Creation, modification and deletion are handed to BXCustomEntityManager together with
		/// this set and the caller's connection and transaction.
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXCustomEntityManager.HandlePropertySetCreation(this, con, tran);
		}
		#endregion
		#region protected override void UpdateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		protected override void UpdateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXCustomEntityManager.HandlePropertySetModification(this, con, tran);
		}
		#endregion
		#region protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXCustomEntityManager.HandlePropertySetDeletion(this, con, tran);
		}
		#endregion

		#region Values
		#region private Dictionary<string, BXCustomProperty> InnerItems { get; }
		private BXCustomFieldCollection customFields = null;
		/// <summary>
		/// Field definitions for the owner key, fetched on first use and cached until the owner
		/// changes; an empty owner key gives null and nothing is cached.
		/// </summary>
		private BXCustomFieldCollection InnerCustomFields
		{
			get
			{
				if (this.customFields != null)
				{
					return this.customFields;
				}

				string ownerId = this.OwnerEntityId;
				int len = ownerId.Length;
				if (len <= 0)
				{
					return null;
				}
				return customFields = BXCustomEntityManager.GetFields(ownerId);
			}
		}

		/// <summary>
		/// Returns null when there are no definitions or the collection's TryGetValue finds no
		/// match, so name matching follows the collection's rules.
		/// </summary>
		private BXCustomField FindCustomFieldByName(string name)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw (new ArgumentException("Is not defined!", "name"));
			}

			int count = (InnerCustomFields != null) ? InnerCustomFields.Count : 0;
			if (count <= 0)
			{
				return null;
			}

			BXCustomField foundField;
			this.InnerCustomFields.TryGetValue(name, out foundField);
			return foundField;
		}

		/// <summary>
		/// Wrappers are built only for fields whose raw value is present in values, and each is
		/// keyed by the field name from its definition. Single-valued fields turn DBNull into null,
		/// while multiple-valued fields deserialize the stored string. An unknown custom type falls
		/// back to NVarChar and non-file. The result is cached under ItemKey until ClearInnerItems
		/// runs.
		/// </summary>
		private Dictionary<string, BXCustomProperty> InnerItems
		{
			get
			{
				object ivalues = null;
				if (this.values.TryGetValue(ItemKey, out ivalues))
				{
					return (Dictionary<string, BXCustomProperty>)ivalues;
				}

				if (InnerCustomFields == null)
				{
					return null;
				}

				Dictionary<string, BXCustomProperty> _items = new Dictionary<string, BXCustomProperty>();
				for (int i = 0; i < InnerCustomFields.Count; i++ )
				{
					BXCustomField customField = InnerCustomFields[i];
					object val = null;
					if (this.values.TryGetValue(customField.Name, out val))
					{
						BXCustomProperty CustomItem = null;
						{
							BXCustomType type = BXCustomTypeManager.GetCustomType(customField.CustomTypeId);
							if (!customField.Multiple)
							{
								val = Convert.IsDBNull(val) ? null : val;
								CustomItem = new BXCustomProperty(
										customField.Name
										, customField.Id
										, ((type != null) ? type.DbType : SqlDbType.NVarChar)
										, false
										, val
										, ((type != null) ? type.IsFile : false)
										);
							}
							else
							{
								CustomItem = new BXCustomProperty(
										customField.Name
										, customField.Id
										, ((type != null) ? type.DbType : SqlDbType.NVarChar)
										, true
										, ((val != null) && !Convert.IsDBNull(val)) ? Nordenex.Services.BXSerializer.Deserialize(val.ToString()) : null
										, ((type != null) ? type.IsFile : false)
										);
							}
						}
						if (CustomItem != null)
						{
							CustomItem.UserLikeName = customField.EditFormLabel;
							_items.Add(customField.Name, CustomItem);
						}
					}
				}
				// Caching the dictionary means later edits must go through the indexer or call
				// ClearInnerItems to be seen.
				this.values[ItemKey] = _items;
				return _items;
			}
		}
		#endregion

		/// <summary>
		/// Drops only the cached wrappers; the next InnerItems read rebuilds them from the raw
		/// values.
		/// </summary>
		private void ClearInnerItems()
		{
			this.values.Remove(ItemKey);
		}

		///<summary>
		///Sets the value of an element with specified name.
		///</summary>
		///<param name="name">Element name</param>
		///<returns>
		///Element value
		///</returns>
		public BXCustomProperty this[string name]
		{
			get
			{
				if (String.IsNullOrEmpty(name))
				{
					return null;
				}
				
				BXCustomProperty item;
				// The wrapper dictionary uses the default case-sensitive comparer, so this lookup
				// by the upper-cased name finds only entries whose key is already upper case.
				return ((InnerItems != null) && InnerItems.TryGetValue(name.ToUpperInvariant(), out item)) ? item : null;
			}
			set
			{
				if (String.IsNullOrEmpty(name))
				{
					throw (new ArgumentException("Is not defined!", "name"));
				}

				// The setter needs a known field. It writes the raw value under the definition's
				// name and stores the wrapper itself, so later reads return this same instance
				// without a rebuild.
				BXCustomField customField = this.FindCustomFieldByName(name);
				if (customField == null)
				{
					throw (new InvalidOperationException((String.Format("Could not find custom field '{0}'!", name))));
				}

				Dictionary<string, BXCustomProperty> _items = InnerItems;
				if (_items == null)
				{
					throw (new InvalidOperationException("Could not find InnerItems!"));
				}
				// Whether the value is serialized depends on the property's own IsMultiple; a null
				// property stores null.
				this.values[customField.Name] = (value != null) ? (value.IsMultiple ? Nordenex.Services.BXSerializer.Serialize(value.Values) : value.Value) : (null);
				_items[name.ToUpperInvariant()] = value;
			}
		}
		#endregion

		#region public BXCustomPropertyCollection ToCustomPropertyCollection()
		/// <summary>
		/// Copies the current wrappers by key without cloning them, and returns an empty collection
		/// when there are no field definitions.
		/// </summary>
		public BXCustomPropertyCollection ToCustomPropertyCollection()
		{
			BXCustomPropertyCollection col = new BXCustomPropertyCollection();

			IDictionary<string, BXCustomProperty> _items = InnerItems;
			if (_items != null)
			{
				foreach(KeyValuePair<string, BXCustomProperty> pair in _items)
				{
					col.Add(pair.Key, pair.Value);
				}
			}

			return col;
		}
		#endregion

		#region public void Assign(BXCustomPropertyCollection col)
		/// <summary>
		/// Replaces every defined field: fields missing from col become null, and a null or empty
		/// col clears them all. Entries in col without a definition are ignored, and nothing
		/// happens when the owner has no definitions. Example: with fields A and B and a col
		/// holding only A, A gets its value and B is cleared.
		/// </summary>
		public void Assign(BXCustomPropertyCollection col)
		{
			int count = (InnerCustomFields != null) ? InnerCustomFields.Count : 0;
			if (count == 0)
			{
				return;
			}

			if (col != null && col.Count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					BXCustomField customField = InnerCustomFields[i];
					BXCustomProperty customValue;
					this.values[customField.Name] = (col.TryGetValue(customField.Name, out customValue))
							? (customField.Multiple ? Nordenex.Services.BXSerializer.Serialize(customValue.Values) : customValue.Value)
							: (null)
							;
				}
			}
			else
			{
				for (int i = 0; i < count; i++)
				{
					this.values[InnerCustomFields[i].Name] = null;
				}
			}

			// Wrappers are dropped so that they are rebuilt from the new raw values, and the entry
			// is marked dirty for saving.
			ClearInnerItems();
			this.IsDirty = true;
		}
		#endregion

		#region public void Override(BXCustomPropertyCollection col)
		/// <summary>
		/// Unlike Assign, only fields present in col are written and the rest keep their values. A
		/// null or empty col changes nothing and does not mark the entry dirty. Example: with
		/// fields A and B and a col holding only A, B keeps its value.
		/// </summary>
		public void Override(BXCustomPropertyCollection col)
		{
			int count = (InnerCustomFields != null) ? InnerCustomFields.Count : 0;
			if (count == 0)
			{
				return;
			}
			if (col == null || col.Count == 0)
			{
				return;
			}

			for (int i = 0; i < count; i++)
			{
				BXCustomField customField = InnerCustomFields[i];
				BXCustomProperty customValue;
				if (col.TryGetValue(customField.Name, out customValue))
				{
					this.values[customField.Name] = (customField.Multiple ? Nordenex.Services.BXSerializer.Serialize(customValue.Values) : customValue.Value);
				}
			}
			ClearInnerItems();
			this.IsDirty = true;
		}
		#endregion

		/// <summary>
		/// Scheme whose table name, alias and fields are given at construction rather than fixed by
		/// the type.
		/// </summary>
		public new class Scheme : BXScheme<Scheme>
		{
			#region Constructors		
			public Scheme()
			{ }
			/// <summary>
			/// Each field is registered with this scheme's table and alias, and HandleFielsChange
			/// runs once after all of them, only when an array was given.
			/// </summary>
			public Scheme(string tableName, string tableAlias, BXSchemeFieldBase[] fields)
			{
				if ((String.IsNullOrEmpty(tableName)))
				{
					throw new ArgumentException("Is not defined!", "tableName");
				}
				if ((String.IsNullOrEmpty(tableAlias)))
				{
					throw new ArgumentException("Is not defined!", "tableAlias");
				}

				this.tableName = tableName;
				this.tableAlias = tableAlias;
				if (fields != null)
				{
					for (int i = 0; i < fields.Length; i++)
					{
						BXSchemeFieldBase fld = fields[i];
						AddField(fld.Key, fld, this.InnerFields, this.FieldsTable, this.FieldsTableAlias);
					}

					this.HandleFielsChange();
				}
			}
			#endregion

			#region FieldsTable
			/// <summary>Retrieves name of table where fields are stored.</summary>
			private string tableName = String.Empty;
			public override string FieldsTable
			{
				get
				{
					return this.tableName;
				}
			}
			#endregion

			#region FieldsTableAlias
			/// <summary>Retrieves table name alias where fields are stored.</summary>
			private string tableAlias = String.Empty;
			public override string FieldsTableAlias
			{
				get
				{
					return this.tableAlias;
				}
			}
			#endregion

			private Dictionary<string, BXSchemeFieldBase> fields = null;
			protected override Dictionary<string, BXSchemeFieldBase> InnerFields
			{
				get
				{
					// Field keys compare case-insensitively under the invariant culture.
					return fields ?? (fields = new Dictionary<string, BXSchemeFieldBase>(StringComparer.InvariantCultureIgnoreCase));
				}
			}

			internal override BXSchemeBase Clone(BXSchemeFieldBase.BXAssignField[] assignField)
			{
				Scheme scheme = new Scheme();
				scheme.tableName = this.tableName;
				scheme.tableAlias = this.tableAlias;
				// The field map is copied into a new dictionary, so adding fields to the clone
				// leaves the source untouched; the field objects themselves are shared.
				scheme.fields = new Dictionary<string, BXSchemeFieldBase>(this.fields, StringComparer.InvariantCultureIgnoreCase);

				scheme.assignField.AddRange(this.assignField);
				// The given assign fields are appended after the source's own.
				scheme.assignField.AddRange(assignField);

				return scheme;
			}

			internal override BXSchemeBase Clone(bool ignoreAssignFields)
			{
				Scheme scheme = new Scheme();
				scheme.tableName = this.tableName;
				scheme.tableAlias = this.tableAlias;
				scheme.fields = new Dictionary<string, BXSchemeFieldBase>(this.fields, StringComparer.InvariantCultureIgnoreCase);

				// The source's assign fields are carried over unless ignoreAssignFields is true.
				if (!ignoreAssignFields)
				{
					scheme.assignField.AddRange(this.assignField);
				}

				return scheme;
			}

		}
	}
}
