/*
 * Builds a one-to-one child entity, a custom property set, from values already loaded into a
 * parent entity. RegisterField records each custom field and maps its key to the field's query
 * alias. BuildSelectList and BuildFromList then make the query fetch those columns, along with
 * both sides of every constraint. After loading, Map reads the parent's values under those aliases
 * into a new child and keeps it only if every constraint holds. Map returns null when there is
 * nothing to map, and an empty array when a constraint fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	public class BXCustomEntityMapper : BXJoinedEntityMapper
	{
		public BXCustomEntityMapper(string path)
			: base(path)
		{ }

		public override BXSchemeRelationship Relationship
		{
			get { return BXSchemeRelationship.OneToOne; }
		}

		private int _mappedValueCount = 0;
		public override BXEntity[] Map<EntityType, EntityCollectionType, EntryScheme>()
		{
			// _items maps a child field key to the key under which the parent holds its value.
			// RegisterField fills it with field key to query alias.
			if (_parent == null)
				throw new InvalidOperationException("Could not find parent!");

			//If no fields exist, return null
            if (_items == null || _items.Count == 0)
                return null;

			//Parse path to get the name of the scheme
			string schemeName = BXSchemeBase.ResolveOwnerEntityId(BXJoinedEntityPath.Parse(Path).Tail);
			// The scheme name comes from the last segment of Path. No name, no property set
			// scheme, or no mappings gives null, not an empty array, and leaves MappedValueCount
			// at its previous value.
			if (String.IsNullOrEmpty(schemeName))
				return null;

			//Create child scheme
            EntryScheme parentFields = BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields;
            BXSchemeBase childScheme = parentFields.CustomFields.GetPropertySetScheme(schemeName, true);
			if (childScheme == null)
				return null;

            // The child is marked as not new and shares the parent's text encoder, so it behaves
            // as an already loaded entity.
            BXCustomPropertySet child = new BXCustomPropertySet(childScheme);
            child.IsNew = false;
			child.TextEncoder = _parent.TextEncoder;

			//Get parent and child values
			IDictionary<string, object> parentValues = _parent.GetValues();
			IDictionary<string, object> childValues = child.GetValues();

			//Copy mapped values
			_mappedValueCount = 0;
			foreach (KeyValuePair<string, BXSchemeFieldBase> kvp in childScheme)
			{
				BXTableField tableField = null;
				// Only table fields are copied. A field is skipped when _items has no mapping for
				// it or the parent has no value under the mapped key.
				if (kvp.Value.IsTableField)
				{
					tableField = kvp.Value as BXTableField;
					if (tableField != null)
					{
						//Find mapped key
						string mappedKey; object valueToMap;
						if (_items.TryGetValue(tableField.Key, out mappedKey) && parentValues.TryGetValue(mappedKey, out valueToMap))
						{
							//Check value != null for non-nullable
							if (valueToMap != null || (tableField.AllowNull && !_ignoreNulls))
							{
								// A null value is stored only when the field allows null and nulls
								// are not ignored. Otherwise the child keeps its own default for
								// that key.
								childValues[tableField.Key] = valueToMap;
								_mappedValueCount++;
							}
						}
					}
				}
			}

			//Check constraints
			if (!CheckConstraints(_parent, child))
				return new BXEntity[0] {};

			//Return
			return new BXEntity[] { child };
		}

		/// <summary>
		/// This is the number of values copied by the last Map call that reached the copy loop. For
		/// example, three mapped table fields with one null value and _ignoreNulls set give 2.
		/// </summary>
		public int MappedValueCount
		{
			get { return _mappedValueCount; }
		}

		/// <summary>
		/// All constraints must pass. With no constraints the check passes, and the first failing
		/// constraint stops it.
		/// </summary>
		public bool CheckConstraints(BXEntity parent, BXEntity child)
		{
			if (_constraints == null || _constraints.Count == 0)
				return true;

			foreach (BXJoinedEntityConstraint constraint in _constraints)
				if (!constraint.Check(parent, child))
					return false;

			return true;
		}

		#region Custom Fields Resolution
		/// <summary>
		/// Registered fields, keyed by field key. A second registration with the same key is
		/// ignored.
		/// </summary>
		protected Dictionary<string, BXSchemeFieldBase> _fields = null;

		public override void RegisterField(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			if (String.IsNullOrEmpty(fieldPath))
				throw new ArgumentException("Is not specified!", "fieldPath");

			// Only fields whose path equals this mapper's path, ignoring case, are accepted.
			// Nested paths are rejected.
			if (!String.Equals(_path, fieldPath, StringComparison.InvariantCultureIgnoreCase))
				throw new InvalidOperationException(String.Format("CustomEntityMapper '{0}' could not process field with path '{1}'!", _path, fieldPath));

			//If already exists, return
			if (_fields != null && _fields.ContainsKey(field.Key))
				return;

			if (_fields == null)
				_fields = new Dictionary<string, BXSchemeFieldBase>();
			_fields.Add(field.Key, field);

			//Check for mapping
			if (!this.ContainsMapping(field.Key))
				this.AddMapping(field.Key, field.GetQueryAlias(false));
		}

		/// <summary>
		/// fieldPath is not consulted; only the field key is looked up.
		/// </summary>
		public override bool IsFieldRegistered(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			return (_fields != null && _fields.ContainsKey(field.Key));
		}

		/// <summary>
		/// Fields and constraint fields are added only when their alias is not already in the list.
		/// This lets several mappers share one select list without duplicates.
		/// </summary>
		public override void BuildSelectList(BXSelectList list)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			//Fields
			if (_fields != null && _fields.Count > 0)
			{
				BXSchemeFieldBase field;
				foreach (KeyValuePair<string, BXSchemeFieldBase> kvp in _fields)
				{
					field = kvp.Value;
					if (!list.Contains(BXSelectListItemField.GetAlias(field)))
						list.Add(new BXSelectListItemField(field));
				}
			}

			//Constraints
			if (_constraints != null && _constraints.Count > 0)
			{
				BXSchemeFieldBase parentField;
				BXSchemeFieldBase childField;
				foreach (BXJoinedEntityConstraint constraint in _constraints)
				{
					parentField = constraint.ParentField;
					if (!list.Contains(BXSelectListItemField.GetAlias(parentField)))
						list.Add(new BXSelectListItemField(parentField));

					childField = constraint.ChildField;
					if (!list.Contains(BXSelectListItemField.GetAlias(childField)))
						list.Add(new BXSelectListItemField(childField));
				}
			}
		}

		/// <summary>
		/// Fields that are not usable in a select add no FROM entries. FROM entries already in the
		/// list are not added again.
		/// </summary>
		public override void BuildFromList(IList<BXFrom> list)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			if (_fields != null && _fields.Count > 0)
			{
				BXSchemeFieldBase field;
				List<BXFrom> from;
				foreach (KeyValuePair<string, BXSchemeFieldBase> kvp in _fields)
				{
					field = kvp.Value;
					if (!field.IsUsableInSelect)
						continue;

					from = BXFrom.GetFrom(field);
					foreach (BXFrom frm in from)
						if (!list.Contains(frm))
							list.Add(frm);
				}
			}
		}
		#endregion

		#region ICloneable Members

		/// <summary>
		/// The field dictionary is copied into a new one, so registering fields on the clone does
		/// not change the original.
		/// </summary>
		public override object Clone()
		{
			BXCustomEntityMapper clone = new BXCustomEntityMapper(this._path);
			CopyTo(clone);
			if (_fields != null)
				clone._fields = new Dictionary<string, BXSchemeFieldBase>(_fields);
			return clone;
		}

		#endregion
	}
}
