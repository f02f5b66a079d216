/*
 * Defines the common contract of entity schemes: an enumerable set of fields keyed by name, with
 * abstract lookup, cloning, join and relationship members that each scheme implements. On top of
 * the enumeration it derives the default-field list and a lazily built primary-key map. Static
 * helpers reach static members of an entity type's generic BXEntity`3 base through reflection.
 * Others build and read the path segment that marks a joined custom-field entity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Nordenex.Services.Text;
using Nordenex;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Base class for all entities schemes.
	/// </summary>
	public abstract class BXSchemeBase
		: IEnumerable<KeyValuePair<string, BXSchemeFieldBase>>
	{
		#region indexers

		internal abstract BXSchemeFieldBase this[string key] { get; }
		
		internal abstract bool ContainsKey(string key);
		
		internal abstract BXSchemeFieldBase SearchField(string key);

		internal abstract BXSchemeBase Clone(BXSchemeFieldBase.BXAssignField[] assignField);

		internal abstract BXSchemeBase Clone(bool ignoreAssignFields);

		internal abstract BXSchemeFieldBase.BXAssignField[] AssignField { get; }

		internal abstract bool HasAssignField { get; }

		public abstract string FieldsTable { get; }

		public abstract string FieldsTableAlias { get; }

		protected abstract BXSchemeFieldBase GetField(string key);

		public abstract IEnumerator<KeyValuePair<string, BXSchemeFieldBase>> GetEnumerator();
		
		public abstract IBXJoinedEntityAdapter CreateJoinStateAdapter(string joinPath);

		public abstract IBXJoinedEntityAdapter CreateJoinStateAdapter(string[] joinNames);

		#endregion

		#region methods

		/// <summary>
		/// Keeps enumeration order and returns each default field as GetField resolves its key, not
		/// the enumerated instance itself.
		/// </summary>
		public BXSchemeFieldBase[] GetDefaultFields()
		{
			List<BXSchemeFieldBase> fields = new List<BXSchemeFieldBase>();

			foreach (KeyValuePair<string, BXSchemeFieldBase> pair in this)
			{
				BXSchemeFieldBase field = pair.Value;
				if (field.IsDefault)
					fields.Add(GetField(((BXSchemeFieldBase)field).Key));
			}

			return fields.ToArray();
		}

		public abstract BXSchemeFieldBase GetFieldByKey(string key);

		public abstract BXSchemeFieldBase GetFieldByName(string name);

		public abstract BXSchemeFieldBase GetRawFieldByKey(string key);

		public abstract BXSchemeFieldBase GetRawFieldByName(string name);

		public abstract bool TryGetPrimaryKeyField(out BXSchemeFieldBase f);

		private Dictionary<string, BXTableField> pkFields = null;
		/// <summary>
		/// Built on the first read and cached in pkFields, so later reads return the same
		/// dictionary. It holds only table fields flagged as primary key, keyed by scheme key, and
		/// is empty when there are none.
		/// </summary>
		internal Dictionary<string, BXTableField> PrimaryKeyFields
		{
			get
			{
				if (pkFields != null)
					return pkFields;

				Dictionary<string, BXTableField> d =
					new Dictionary<string, BXTableField>();

				foreach (KeyValuePair<string, BXSchemeFieldBase> pair in this)
				{
					if (pair.Value.IsTableField)
					{
						BXTableField dbf = (BXTableField)pair.Value;
						if (dbf.IsPrimaryKey)
							d[pair.Key] = dbf;
					}
				}

				return (pkFields = d);
			}
		}

		#endregion

		#region relationships

		public abstract BXSchemeBase GetNestedScheme(string path);

		public abstract BXSchemeRelationship GetRelationship(string path);

		internal abstract bool ContainsRelationships(BXJoinedEntityPath path, IList<BXSchemeRelationship> relationships);

		internal abstract string GetDefaultCustomFieldOwnerEntityId();

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// The non-generic enumerator forwards to the abstract generic one.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<KeyValuePair<string, BXSchemeFieldBase>>)this).GetEnumerator();
		}

		#endregion
		
		#region custom schema

		public abstract BXSchemeCustomFieldSet CustomFields { get; }

		#endregion

		#region static helpers

		internal static IBXJoinedEntityAdapter CreateJoinStateAdapter(Type entityType, string joinName)
		{
			if (entityType == null)
				throw new ArgumentNullException("entityType");

			// Walks up the base types to the closed BXEntity<,,> type, whose Name is "BXEntity`3"
			// whatever its type arguments, so the invoked static belongs to that particular
			// instantiation.
			while (entityType != null && !"BXEntity`3".Equals(entityType.Name))
				entityType = entityType.BaseType;

			if (entityType == null)
				throw new InvalidOperationException("Could not find BXEntity`3 base type!");

			// Calls the non-public static CreateJoinStateAdapter with joinName as its only
			// argument, and exceptions thrown inside it surface wrapped in
			// TargetInvocationException.
			return (IBXJoinedEntityAdapter)entityType.InvokeMember(
				"CreateJoinStateAdapter",
				BindingFlags.NonPublic | BindingFlags.InvokeMethod | BindingFlags.Static,
				null, null, new object[] { joinName }
			);
		}

		internal static string GetDefaultCustomFieldOwnerEntityId(Type entityType)
		{
			if (entityType == null)
				throw new ArgumentNullException("entityType");

			while (entityType != null && !"BXEntity`3".Equals(entityType.Name))
				entityType = entityType.BaseType;

			if (entityType == null)
				throw new InvalidOperationException("Could not find BXEntity`3 base type!");

			// Uses the same lookup as above, but calls the public static parameterless
			// GetCustomFieldsKey and returns its string.
			return (string)entityType.InvokeMember(
				"GetCustomFieldsKey",
				BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public,
				null, null, new object[] {}
			);
		}

		static readonly string customEntityPathSuffix = "_BX_ORM_CUSTOM_FIELD$";

		/// <summary>
		/// Example: ownerEntityId "forum" gives "_BX_ORM_CUSTOM_FIELD$FORUM", and a null or empty
		/// id throws ArgumentException.
		/// </summary>
		internal static string PrepareCustomEntityPath(string ownerEntityId)
		{
			if (string.IsNullOrEmpty(ownerEntityId))
				throw new ArgumentException("Is not defined!", "ownerEntityId");
			else
				return customEntityPathSuffix + ownerEntityId.ToUpperInvariant();
		}

		/// <summary>
		/// Returns an empty string for non-custom paths. The prefix is cut from the start of the
		/// tail of the path, which is the part IsCustomEntityPath checks.
		/// </summary>
		internal static string ResolveOwnerEntityId(string path)
		{
			// For a path whose tail is "_BX_ORM_CUSTOM_FIELD$FORUM" this returns "FORUM", the
			// upper-cased id, not the casing that was given to PrepareCustomEntityPath.
			if (!IsCustomEntityPath(path))
				return string.Empty;
			else
				return BXJoinedEntityPath.Parse(path).Tail.Substring(customEntityPathSuffix.Length);
		}

		internal static bool IsCustomEntityPath(string path)
		{
			// Null or empty paths return false before any parsing, and the prefix test is ordinal,
			// so it is case-sensitive.
			return !string.IsNullOrEmpty(path) && BXJoinedEntityPath.Parse(path).Tail.StartsWith(customEntityPathSuffix, StringComparison.Ordinal);
		}

		#endregion
	}
}
