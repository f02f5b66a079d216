/*
 * Describes one entity's fields, table and relationships, and resolves field keys, names and paths
 * against them. Each closed BXScheme<T> type keeps its own static field dictionary, table, alias
 * and entity type, filled by a derived class through SetTable and AddField; AddField's short form
 * needs SetTable to have run first. Instances can override InnerFields, carry assign fields that
 * Clone copies into a new T, and lazily build a custom field set. Lookups by key, name or dotted
 * path return clones bound to the calling scheme. Join paths separated by '/' are resolved
 * recursively, one segment per nested scheme.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;

#endregion

namespace Nordenex.DataLayer
{
	public abstract class BXScheme<T> : BXSchemeBase, IEnumerable<KeyValuePair<string, BXSchemeFieldBase>>
		where T : BXScheme<T>, new()
	{
		private static Dictionary<string, BXSchemeFieldBase> fields = new Dictionary<string, BXSchemeFieldBase>(StringComparer.InvariantCultureIgnoreCase);
		
		private static string table = null;
		private static string tableAlias = null;
		private static Type entityType = null;
		
		private static BXSchemeFieldBase sharedPrimaryKeyField;
		private static bool sharedPrimaryKeyFieldIsSearched = false;
		private static object sharedPrimaryKeyLock = new object();

		private BXSchemeFieldBase primaryKeyField;
		private bool primaryKeyFieldIsSearched;
		private BXSchemeCustomFieldSet customFieldSet;
		private static Dictionary<string, string> _fieldsNameKeyMap = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		protected virtual Dictionary<string, BXSchemeFieldBase> InnerFields
		{
			get { return fields; }
		}
		protected List<BXSchemeFieldBase.BXAssignField> assignField = new List<BXSchemeFieldBase.BXAssignField>();

		#region BXSchemeBase

		internal override BXSchemeFieldBase.BXAssignField[] AssignField
		{
			get { return assignField.ToArray(); }
		}

		internal override bool HasAssignField
		{
			get { return assignField.Count > 0 ; }
		}

		internal override BXSchemeBase Clone(BXSchemeFieldBase.BXAssignField[] assignField)
		{
			// The new scheme gets this scheme's assign fields first, then the ones passed in, so
			// with two here and one passed it holds three, in that order.
			var scheme = new T();
			if (this.assignField.Count > 0)
				scheme.AddAssignFields(this.assignField);

			scheme.AddAssignFields(assignField);
			return scheme;
		}

		internal override BXSchemeBase Clone(bool ignoreAssignFields)
		{
			var scheme = new T();

			// With no assign fields, or when asked to ignore them, the result is a plain new T.
			if (ignoreAssignFields || assignField.Count == 0)
				return scheme;

			scheme.AddAssignFields(assignField);
			return scheme;
		}

		private void AddAssignFields(IEnumerable<BXSchemeFieldBase.BXAssignField> assignFields)
		{
			if (assignFields == null)
				return;

			foreach (var a in assignFields)
				this.assignField.Add(a);
		}

		internal override BXSchemeFieldBase this[string key]
		{
			get { return InnerFields[key]; }
		}

		internal override bool ContainsKey(string key)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			return InnerFields.ContainsKey(key);
		}

		#endregion

		protected static object DateTimeDefaultValueGenerator(BXTableField field)
		{
			return DateTime.Now;
		}

		public static BXSchemeFieldBase GetPrimaryKeyField()
		{
			// Double-checked lock: a found key is returned without locking, and the second check
			// inside the lock stops two threads from both searching.
			if (sharedPrimaryKeyField != null)
				return sharedPrimaryKeyField;

			lock (sharedPrimaryKeyLock)
			{
				if (sharedPrimaryKeyField != null)
					return sharedPrimaryKeyField;
				// A search that already found nothing returns null without scanning again.
				if (sharedPrimaryKeyFieldIsSearched)
					return null;

				sharedPrimaryKeyFieldIsSearched = true;
				return (sharedPrimaryKeyField = FindPrimaryKeyField(fields));
			}
		}

		private static BXSchemeFieldBase FindPrimaryKeyField(IDictionary<string,BXSchemeFieldBase> fields)
		{
			if (fields == null)
				throw new ArgumentNullException("fields");

			// Returns the first BXTableField flagged as primary key in enumeration order; other
			// field kinds are ignored.
			foreach (var f in fields)
			{
				var field = f.Value as BXTableField;
				if (field != null && field.IsPrimaryKey)
					return field;
			}

			return null;
		}

		public override bool TryGetPrimaryKeyField(out BXSchemeFieldBase f)
		{
			// Reference comparison tells whether InnerFields is still the shared static
			// dictionary, in which case the shared, locked cache is used instead of the
			// per-instance one.
			if ((object)fields == (object)InnerFields)
				return (f = GetPrimaryKeyField()) != null;

			if (primaryKeyField != null)
			{
				f = primaryKeyField;
				return true;
			}

			if (primaryKeyFieldIsSearched)
			{
				f = null;
				return false;
			}

			primaryKeyFieldIsSearched = true;
			return (f = primaryKeyField = FindPrimaryKeyField(InnerFields)) != null;
		}

		protected virtual void HandleFielsChange()
		{
			// Resetting both values makes the next TryGetPrimaryKeyField search InnerFields again.
			primaryKeyField = null;
			primaryKeyFieldIsSearched = false;
		}

		public override BXSchemeFieldBase GetRawFieldByName(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined!", "name");

			string key;
			
			// Only the shared dictionary is cached, because an overridden InnerFields can differ
			// per instance.
			if ((object)fields == (object)InnerFields)
			{
				lock (_fieldsNameKeyMap)
				{
					if(_fieldsNameKeyMap.TryGetValue(name, out key))
						return GetRawFieldByKey(key);
					
					foreach (var pair in fields)
					{
						// Matches the field's Name property, not its dictionary key; on a hit the
						// key is remembered so the next call for the same name goes through
						// GetRawFieldByKey.
						if (String.Equals(pair.Value.Name, name, StringComparison.InvariantCultureIgnoreCase))
						{
							key = pair.Value.Key;
							_fieldsNameKeyMap[name] = key;
							return pair.Value;
						}
					}
				}
			}
			else
			{
				foreach (var pair in InnerFields)
				{
					if (String.Equals(pair.Value.Name, name, StringComparison.InvariantCultureIgnoreCase))
					{
						key = pair.Value.Key;
						return pair.Value;
					}
				}
			}

			return null;
		}

		public override BXSchemeFieldBase GetFieldByKey(string key)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not specified!", "key");

			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			BXSchemeFieldBase field;
			// A key that is missing or mapped to null gives null; otherwise the field is cloned
			// against this scheme.
			if (!InnerFields.TryGetValue(key, out field) || field == null)
				return null;

			return field.Clone(this);
		}

		public override BXSchemeFieldBase GetFieldByName(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("Is not specified!", "name");

			var field = GetRawFieldByName(name);
			if (field == null)
				return null;

			return field.Clone(this);
		}

		public override BXSchemeFieldBase GetRawFieldByKey(string key)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not specified!", "key");

			BXSchemeFieldBase field;
			// Looks in the static fields only, not in InnerFields.
			if (!fields.TryGetValue(key, out field))
				return null;

			return field;
		}

		internal override BXSchemeFieldBase SearchField(string key)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			// The key is a dotted path; empty segments are dropped, so "a..b" becomes ["a", "b"]
			// and "..." leaves nothing and throws.
			var keys = key.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			if (keys.Length <= 0)
				throw new ArgumentOutOfRangeException("key");

			var scheme = (BXSchemeBase)this;
			BXSchemeFieldBase field = null;

			foreach (var k in keys)
			{
				// A segment starting with '@' ends the walk and goes to the custom field set of
				// the scheme reached so far: "@a:b" gives prefix "a" and suffix "b", "@b" gives a
				// null prefix and suffix "b".
				if (k[0] == '@')
				{
					int idx = k.IndexOf(':');
					string prefix = idx >= 0 ? k.Substring(1, idx - 1) : null;
					string suffix = idx >= 0 ? k.Substring(idx + 1) : k.Substring(1);

					return scheme.CustomFields.GetField(new BXCustomFieldIdentifier(prefix, suffix));
				}

				// Segments the current scheme does not contain are skipped, not reported.
				if (scheme.ContainsKey(k))
				{
					var ff = scheme.GetFieldByKey(k);
					var schemeField = ff as BXSchemeField;
					// Scheme and linked fields move the walk into their scheme; the first plain
					// field ends it. For "x.y", if x is a BXSchemeField, y is then resolved in x's
					// scheme and cloned against it. A path that ends on a scheme or linked field
					// returns null.
					if (schemeField != null)
						scheme = schemeField.Scheme;
					else
					{
						var linkedField = ff as BXLinkedField;
						if (linkedField != null)
							scheme = linkedField.Scheme;
						else
						{
							field = ff.Clone(scheme);
							break;
						}
					}
				}
			}

			return field;
		}

		protected static void SetTable(string table)
		{
			BXScheme<T>.table = table;
		}

		protected static void SetTable(string table, string tableAlias)
		{
			BXScheme<T>.table = table;
			BXScheme<T>.tableAlias = tableAlias;
		}

		public override string FieldsTable
		{
			get { return BXScheme<T>.table; }
		}

		public override string FieldsTableAlias
		{
			get { return BXScheme<T>.tableAlias; }
		}

		internal static Type EntityType
		{
			get
			{
				return BXScheme<T>.entityType;
			}
			set
			{
				BXScheme<T>.entityType = value;
			}
		}

		internal override string GetDefaultCustomFieldOwnerEntityId()
		{
			return EntityType == null
				? null
				: GetDefaultCustomFieldOwnerEntityId(EntityType);
		}

		protected static BXSchemeFieldBase SelectField(string key)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			return fields.ContainsKey(key) ? fields[key] : null;
		}

		protected static void AddField(string key, BXSchemeFieldBase field)
		{
			// Uses the static table and alias, so SetTable must have been called, or the checks
			// below throw.
			AddField(key, field, fields, table, tableAlias);
		}

		protected static void AddField(string key, BXSchemeFieldBase field, Dictionary<string, BXSchemeFieldBase> fields, string tableName, string tableAlias)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			if (field == null)
				throw new ArgumentNullException("field");

			if (fields == null)
				throw new ArgumentNullException("fields");

			if (string.IsNullOrEmpty(tableName))
				throw new ArgumentException("Is not defined!", "tableName");

			if (string.IsNullOrEmpty(tableAlias))
				throw new ArgumentException("Is not defined!", "tableAlias");

			// The field is stamped with its key and, unless already set, with this table and alias
			// before being stored.
			field.Key = key;
			if (field.Table == null)
				field.Table = tableName;
			if (field.TableAlias == null)
				field.TableAlias = tableAlias;
			// Dictionary.Add throws on a duplicate key, including one differing only in case,
			// since the comparer ignores case.
			fields.Add(key.ToLowerInvariant(), field);

			if (field.AssignTo != null)
			{
				// Each assign field that targets another field learns the key of the field it came
				// from.
				foreach (BXSchemeFieldBase.BXAssignField f in field.AssignTo)
					f.SetOriginFieldKey(key);
			}
		}

		protected override BXSchemeFieldBase GetField(string key)
		{
			if(string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			BXSchemeFieldBase field;
			if (!InnerFields.TryGetValue(key, out field))
				throw new ArgumentOutOfRangeException("key", string.Format("Could not find key '{0}'.", key));
				
			// When this scheme has assign fields, asking for a primary key field returns the
			// target of the first assign field instead of a clone of the key itself.
			if (field is BXTableField && ((BXTableField)field).IsPrimaryKey && assignField.Count != 0 )
				return assignField[0].AssignTo;
			return field.Clone(this);
		}

		public override IEnumerator<KeyValuePair<string, BXSchemeFieldBase>> GetEnumerator()
		{
			return InnerFields.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return InnerFields.GetEnumerator();
		}

		public override IBXJoinedEntityAdapter CreateJoinStateAdapter(string[] joinNames)
		{
			if (joinNames == null || joinNames.Length == 0) return null;
			string joinName = String.Empty;
			int idx = 0;
			// Leading null or empty names are skipped; "/a/b" split into ["", "a", "b"] starts at
			// "a".
			for (; idx < joinNames.Length; ++idx)
			{
				joinName = joinNames[idx];
				if (!String.IsNullOrEmpty(joinName)) break;
			}
			if (String.IsNullOrEmpty(joinName)) return null;

			// Custom entity paths are handled by the base overload and need EntityType to be set.
			if (IsCustomEntityPath(joinName))
			{
				if (EntityType == null) throw new InvalidOperationException("Could not find EntityType!");

				return CreateJoinStateAdapter(EntityType, joinName);
			}

			BXSchemeFieldBase field = null;
			if (!InnerFields.TryGetValue(joinName, out field))
				throw new InvalidOperationException(String.Format("Could not find '{0}' field!", joinName));

			BXSchemeRelationshipField relField = field as BXSchemeRelationshipField;
			// A field that is not a relationship ends the chain with null, not an exception.
			if (relField == null) return null;

			BXSchemeBase joinedScheme = relField.GetScheme();
			if (joinedScheme == null) throw new InvalidOperationException("Could not find joined scheme!");

			IBXJoinedEntityAdapter curAdapter = relField.CreateJoinStateAdapter();
			// The names after the current one are passed to the joined scheme, and its adapter, if
			// any, is linked as Next, building one adapter per relationship segment.
			if (idx + 1 < joinNames.Length)
			{
				var tail = new string[joinNames.Length - idx - 1];
				Array.Copy(joinNames, (idx + 1), tail, 0, joinNames.Length - idx - 1);
				IBXJoinedEntityAdapter nextAdapter = joinedScheme.CreateJoinStateAdapter(tail);
				if (nextAdapter != null) curAdapter.Next = nextAdapter;
			}

			return curAdapter;
		}

		public override IBXJoinedEntityAdapter CreateJoinStateAdapter(string joinPath)
		{
			if (String.IsNullOrEmpty(joinPath)) return null;

			return CreateJoinStateAdapter(joinPath.Split(new char[] { '/' }));
		}

		public override BXSchemeBase GetNestedScheme(string path)
		{
			string currPath = path;
			if (String.IsNullOrEmpty(currPath)) return null;
			// Leading and trailing slashes are trimmed, so "/a/b/" is treated as "a/b" and only
			// the first segment "a" is resolved here.
			while (currPath.StartsWith("/", StringComparison.Ordinal))
				currPath = currPath.Substring(1);
			while (currPath.EndsWith("/", StringComparison.Ordinal))
				currPath = currPath.Substring(0, currPath.Length - 1);
			if (String.IsNullOrEmpty(currPath)) return null;

			string relName = currPath;
			int sepIdx = currPath.IndexOf('/');
			if (sepIdx >= 0)
				relName = currPath.Substring(0, sepIdx);
			if (relName.Length == 0) return null;

			BXSchemeBase joinedScheme = null;
			if (IsCustomEntityPath(relName))
			{
				// A custom entity segment must contain '$'; the text after it names the property
				// set, whose scheme is cloned with this scheme's assign fields.
				int paramIdx = relName.IndexOf('$');
				if (paramIdx < 0) return null;

				string propertySetName = relName.Substring(paramIdx + 1);
				joinedScheme = CustomFields.GetPropertySetScheme(propertySetName, true).Clone(assignField.ToArray());
			}
			else
			{
				BXSchemeFieldBase relField;
				// Ordinary segments are looked up in the static fields and must be relationship
				// fields; anything else gives null.
				if (!fields.TryGetValue(relName, out relField)) return null;

				var relationshipField = relField as BXSchemeRelationshipField;
				if (relationshipField == null) return null;
				relationshipField = (BXSchemeRelationshipField)relationshipField.Clone(this);

				joinedScheme = relationshipField.GetScheme();
			}
			// The remaining segments are resolved by the joined scheme itself, one level per
			// recursive call.
			string rest = sepIdx >= 0 ? currPath.Substring(sepIdx + 1) : string.Empty;
			if (!String.IsNullOrEmpty(rest))
				return joinedScheme.GetNestedScheme(rest);

			return joinedScheme;
		}

		public override BXSchemeRelationship GetRelationship(string path)
		{
			if (String.IsNullOrEmpty(path)) throw new ArgumentException("Is not defined!", "path");
			string located = path;
			while (located.StartsWith("/", StringComparison.Ordinal))
				located = located.Substring(1);
			while (located.EndsWith("/", StringComparison.Ordinal))
				located = located.Substring(0, located.Length - 1);
			if (String.IsNullOrEmpty(located)) throw new ArgumentException("Is not valid!", "path");
			string key = String.Empty;
			// The last segment is the relationship to classify and the rest locates its scheme:
			// "a/b/c" resolves scheme "a/b" and key "c", while "c" alone uses this scheme.
			int idx = located.LastIndexOf('/');
			if (idx >= 0)
			{
				key = located.Substring(idx + 1);
				located = located.Substring(0, idx);
			}
			else
			{
				key = located;
				located = String.Empty;
			}
			BXSchemeBase scheme = String.IsNullOrEmpty(located) ?
				this : GetNestedScheme(located);
			// A path that cannot be resolved gives Undefined rather than an exception.
			if (scheme == null) return BXSchemeRelationship.Undefined;

			// A custom entity segment always counts as one-to-one.
			if (IsCustomEntityPath(key)) return BXSchemeRelationship.OneToOne;

			BXSchemeRelationshipField relationshipField = scheme.GetRawFieldByKey(key) as BXSchemeRelationshipField;
			if (relationshipField == null) return BXSchemeRelationship.Undefined;

			return relationshipField.GetRelationship();
		}

		internal override bool ContainsRelationships(BXJoinedEntityPath path, IList<BXSchemeRelationship> relationships)
		{
			if (path == null) throw new ArgumentNullException("path");
			if (relationships == null) throw new ArgumentNullException("relationships");
			if (relationships.Count == 0) throw new ArgumentException("Is empty!", "relationships");

			// The path is copied into rest, so trimming segments does not change the caller's
			// path.
			BXJoinedEntityPath rest = new BXJoinedEntityPath(path);
			while (true)
			{
				string key = String.Empty;
				string located = String.Empty;

				// Each pass takes a key from rest with TruncateTail and resolves the scheme at
				// whatever path remains; the loop ends false once no key is left.
				if (String.IsNullOrEmpty(key = rest.TruncateTail())) return false;
				if (IsCustomEntityPath(key))
				{
					return relationships.Contains(BXSchemeRelationship.OneToOne);
				}

				located = rest.ToString();
				BXSchemeBase scheme = String.IsNullOrEmpty(located) ? this : GetNestedScheme(located);
				// Unlike GetRelationship, an unresolvable scheme or a non-relationship key throws
				// here.
				if (scheme == null)
					throw new InvalidOperationException(String.Format("Could not find nested scheme by path '{0}'!", located));


				BXSchemeRelationshipField relationshipField = scheme.GetRawFieldByKey(key) as BXSchemeRelationshipField;
				if (relationshipField == null)
					throw new InvalidOperationException(String.Format("Could field by key '{0}' in scheme with path '{1}'!", key, located));

				foreach (var relationship in relationships)
				{
					// A relationship of any listed kind at this segment is enough to return true;
					// otherwise the loop tries the next one.
					if (relationshipField.GetRelationship() == relationship) return true;
				}
			}
		}

		protected virtual BXSchemeCustomFieldSet CreateCustomFieldSet()
		{
			return new BXSchemeCustomFieldSet(this);
		}

		public override BXSchemeCustomFieldSet CustomFields
		{
			get
			{
				// The custom field set is created once per instance on first access; derived
				// schemes can supply their own through CreateCustomFieldSet.
				return customFieldSet ?? (customFieldSet = CreateCustomFieldSet());
			}
		}
	}
}
