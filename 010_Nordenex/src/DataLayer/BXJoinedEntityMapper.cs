/*
 * Maps rows of a joined query onto nested BXEntity objects. A mapper is bound to a nested scheme,
 * found by a slash-separated Path under RootScheme, and keeps a case-insensitive dictionary from
 * child field keys to parent value keys (query aliases). Setting RootScheme resolves that scheme
 * and builds the join constraint, adding mapping entries to this mapper and to TopMapper. The
 * state-injection subclass registers fields and adds them and the join fields to the SELECT and
 * FROM lists. After a row is read, it builds one child entity from the parent's values and drops
 * it on an all-null row or a failed constraint.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Base for joined-entity mappers; subclasses supply the relationship, field registration,
	/// query-list building, cloning and the Map step.
	/// </summary>
	public abstract class BXJoinedEntityMapper : IBXJoinedEntityMapper, ICloneable
	{
		/// <summary>
		/// Mapper of the enclosing join. When set, PrepareConstraints takes the parent join field
		/// from its scheme and adds a mapping to it, so it must be assigned before RootScheme.
		/// </summary>
		protected BXJoinedEntityMapper _topMapper;
		protected BXEntity _parent;

		/// <summary>
		/// Определяет необходимость пропускать NULL-записи и игнорировать их.
		/// </summary>
		protected bool _ignoreNulls;

		/// <summary>
		/// Словарь, содержащий данные для заполнения полей родительского объекта.
		/// </summary>
		protected Dictionary<string, string> _items;

		/// <summary>
		/// Корневая схема данных.
		/// </summary>
		private BXSchemeBase _rootScheme;

		/// <summary>
		/// Вложенная схема данных, выбранная из корневой по пути Path.
		/// </summary>
		private BXSchemeBase _scheme;

		/// <summary>
		/// Список объектов BXJoinedEntityConstraint, представлярющих собой набор условий соединения
		/// объектов BXEntity, между собой в выборке.
		/// </summary>
		protected List<BXJoinedEntityConstraint> _constraints;

		protected string _path = String.Empty;
		public string Path
		{
			get { return _path; }
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				// The comparison ignores case, so changing "Catalog/Items" to "catalog/items"
				// keeps the old text and the cached scheme.
				if (String.Equals(_path, value, StringComparison.InvariantCultureIgnoreCase))
				{
					return;
				}

				_path = value;

				// A real change drops the cached scheme so the next GetScheme resolves the new
				// path under RootScheme.
				if (_scheme != null)
				{
					_scheme = null;
				}
			}
		}

		public BXJoinedEntityMapper(string path)
		{
			Path = path;
		}

		/// <summary>
		/// Определяет отображение ранее привязанных единиц.
		/// Позволяет связать с единицами родительских отображений и их полей.
		/// </summary>
		public BXJoinedEntityMapper TopMapper
		{
			get { return _topMapper; }
			set { _topMapper = value; }
		}

		#region Работа с путями схем

		/// <summary>
		/// Splits on '/' with no trimming: "a/b" gives ["a","b"], "a//b" gives ["a","","b"], and
		/// null or empty gives an empty array.
		/// </summary>
		public string[] GetSplitPath(string path)
		{
			if (String.IsNullOrEmpty(path))
			{
				return new string[0];
			}

			return path.Split('/');
		}

		/// <summary>
		/// Inverse of GetSplitPath: ["a","b"] gives "a/b"; null or an empty array gives an empty
		/// string.
		/// </summary>
		public string GetJoinedPath(string[] path)
		{
			if ((path == null) || (path.Length == 0))
			{
				return String.Empty;
			}

			return String.Join("/", path);
		}
		public string[] GetSplitPath()
		{
			return GetSplitPath(_path);
		}

		#endregion

		/// <summary>
		/// Определяет родительский объект BXEntity вложенной схемы данных BXSchemBase.
		/// </summary>
		/// <remarks>Свойство используется для преобразования значений полей схемы в полях объекта в соответствии с описанием объекта.</remarks>
		public BXEntity Parent
		{
			get { return _parent; }
			set
			{
				// Compared by reference; assigning a different entity clears the cached scheme.
				if (_parent == value)
				{
					return;
				}

				_parent = value;

				if (_scheme != null)
				{
					_scheme = null;
				}
			}
		}

		public bool IgnoreNulls
		{
			get { return _ignoreNulls; }
			set { _ignoreNulls = value; }
		}

		public IDictionary<string, string> Items
		{
			// Created on first access with a culture-invariant, case-insensitive comparer, so "Id"
			// and "ID" name the same mapping.
			get { return _items ?? (_items = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)); }
		}

		public IBXJoinedEntityMapper AddMapping(string childSchemeFieldKey, string parentValueKey)
		{
			if (String.IsNullOrEmpty(childSchemeFieldKey))
			{
				throw new ArgumentException("childSchemeFieldKey");
			}
			if (String.IsNullOrEmpty(parentValueKey))
			{
				throw new ArgumentException("parentValueKey");
			}

			// Duplicates are rejected case-insensitively; callers that may repeat a key test
			// ContainsMapping first, as PrepareConstraints and RegisterField do.
			if ((Items.Count > 0) && Items.ContainsKey(childSchemeFieldKey))
			{
				throw new InvalidOperationException(String.Format("Key '{0}' already exists!", childSchemeFieldKey));
			}

			Items.Add(childSchemeFieldKey, parentValueKey);

			return this;
		}

		public IBXJoinedEntityMapper RemoveMapping(string childSchemeFieldKey)
		{
			if (String.IsNullOrEmpty(childSchemeFieldKey))
			{
				throw new ArgumentException("childSchemeFieldKey");
			}

			Items.Remove(childSchemeFieldKey);

			return this;
		}
		
		public bool ContainsMapping(string childSchemeFieldKey)
		{
			if (String.IsNullOrEmpty(childSchemeFieldKey))
			{
				throw new ArgumentException("childSchemeFieldKey");
			}

			return ((Items.Count > 0) && Items.ContainsKey(childSchemeFieldKey));
		}


		public void TransferValues(BXEntity parent, BXEntity child)
		{
			if (parent == null)
			{
				throw new ArgumentNullException("parent");
			}
			if (child == null)
			{
				throw new ArgumentNullException("child");
			}

			// Nothing is copied without mappings; values are written as they are, DBNull included,
			// unlike in Map.
			if (Items.Count == 0)
			{
				return;
			}

			IDictionary<string, object> parentData = parent.GetValues();
			IDictionary<string, object> childData = child.GetValues();

			// Only the parent's values are copied, under the child field key, into the child's value
			// dictionary.
			foreach (KeyValuePair<string, string> item in Items)
			{
				string parentValueKey = item.Value;
				object val;
				// Parent keys missing from the parent's values leave the child entry untouched, so
				// earlier child values survive.
				if (parentData.TryGetValue(parentValueKey, out val))
				{
					childData[item.Key] = val;
				}
			}
		}

		public abstract BXSchemeRelationship Relationship { get; }

		public abstract BXEntity[] Map<EntityType, EntityCollectionType, EntryScheme>()
			where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
			where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
			where EntryScheme : BXScheme<EntryScheme>, new();

		#region Внутренние методы для работы со схемами

		/// <summary>
		/// Корневая схема данных.
		/// </summary>
		public BXSchemeBase RootScheme
		{
			get { return _rootScheme; }
			set
			{
				if (_rootScheme == value)
				{
					return;
				}

				// A scheme set before any root, as a dynamic join's, is kept.
				if (_rootScheme != null)
					_scheme = null;
				_rootScheme = value;

				// Constraints are rebuilt for the new root: the list is cleared, then
				// PrepareConstraints adds the one constraint for this scheme.
				InternalConstraints.Clear();
				PrepareConstraints();
			}
		}

		public BXSchemeBase GetScheme()
		{
			if (_scheme != null)
			{
				return _scheme;
			}

			// Resolution needs RootScheme; a scheme given through SetScheme is returned by the
			// early exit above without one.
			if (_rootScheme == null)
			{
				throw new InvalidOperationException("Could not find root scheme!");
			}
			if (_path == null)
			{
				throw new InvalidOperationException("Could not find path!");
			}

			// The resolved nested scheme is cached until Path, Parent or RootScheme changes.
			_scheme = _rootScheme.GetNestedScheme(_path);

			return _scheme;
		}

		/// <summary>
		/// Installs a scheme directly, bypassing path resolution; GetScheme then returns it until
		/// Path, Parent or a later root change clears it.
		/// </summary>
		internal void SetScheme(BXSchemeBase scheme)
		{
			_scheme = scheme;
		}

		#endregion

		#region Работа с ограничениями объединения в запросе

		protected List<BXJoinedEntityConstraint> InternalConstraints
		{
			// Created lazily, so the subclass's direct reads of _constraints treat null the same
			// as an empty list.
			get { return _constraints ?? (_constraints = new List<BXJoinedEntityConstraint>()); }
		}

		protected void PrepareConstraints()
		{
			// Only the first AssignField of the joined scheme describes the join; any others are
			// not read here.
			BXSchemeBase scheme = GetScheme();
			if (scheme == null)
			{
				return;
			}

			BXSchemeFieldBase.BXAssignField joinField = ((scheme.AssignField.Length) > 0 ? scheme.AssignField[0] : null);
			if (joinField == null)
			{
				throw new InvalidOperationException("Could not find join info in joined scheme!");
			}

			// The parent side comes from the enclosing mapper's scheme, or from the root scheme
			// for a first-level join.
			BXSchemeBase topScheme = (_topMapper != null ? _topMapper.GetScheme() : RootScheme);

			BXSchemeFieldBase parentField = topScheme.GetFieldByKey(joinField.AssignTo.Key);
			BXSchemeFieldBase childField = scheme.GetFieldByName(joinField.JoinField);
			if (childField == null)
			{
				throw new InvalidOperationException("Could not find join field!");
			}
			InternalConstraints.Add(new BXJoinedEntityConstraint(parentField, childField));

			if (String.IsNullOrEmpty(childField.Key))
			{
				throw new InvalidOperationException("Could not find join field key!");
			}
			// The child's join key is mapped to its query alias, so Map fills it on the child and
			// CheckConstraints can compare it.
			if (!ContainsMapping(childField.Key))
			{
				AddMapping(childField.Key, childField.GetQueryAlias(false));
			}

			// The enclosing mapper likewise maps the parent join key, so its own entity carries
			// the value the constraint is checked against.
			if (_topMapper != null)
			{
				if (!_topMapper.ContainsMapping(parentField.Key))
				{
					_topMapper.AddMapping(parentField.Key, parentField.GetQueryAlias(false));
				}
			}
		}

		#endregion

		public abstract void RegisterField(BXSchemeFieldBase field, string fieldPath);

		public abstract bool IsFieldRegistered(BXSchemeFieldBase field, string fieldPath);

		public abstract void BuildSelectList(BXSelectList list);

		public abstract void BuildFromList(IList<BXFrom> list);

		public abstract object Clone();

		/// <summary>
		/// Gives the destination its own mapping dictionary and constraint list, so adding to
		/// either does not affect this mapper; the constraint objects themselves are shared, and
		/// other state is left to the caller.
		/// </summary>
		protected void CopyTo(BXJoinedEntityMapper destination)
		{
			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}

			if (_items != null)
			{
				destination._items = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				foreach (KeyValuePair<string, string> item in _items)
				{
					destination._items.Add(item.Key, item.Value);
				}
			}

			if (_constraints != null)
			{
				destination._constraints = new List<BXJoinedEntityConstraint>();
				foreach (var item in _constraints)
				{
					destination._constraints.Add(item);
				}
			}
		}
	}

	/// <summary>
	/// One-to-one mapper whose Map builds the joined entity solely from the parent entity's values.
	/// </summary>
	public class BXJoinedEntityStateInjectionMapper : BXJoinedEntityMapper
	{
		/// <summary>
		/// Counts the non-null values copied by the most recent Map call; it is reset to zero at
		/// the start of each call.
		/// </summary>
		private int _mappedValueCount;

		/// <summary>
		/// Словарь полей с которыми связывается объект.
		/// </summary>
		protected Dictionary<string, BXSchemeFieldBase> _fields; // field key, field

		public BXJoinedEntityStateInjectionMapper(string path)
			: base(path)
		{
		}

		/// <summary>
		/// Тип отношения между объединёными объектами.
		/// Необходим для определения загрузки при отложенной обработки объектов BXEntity.
		/// </summary>
		public override BXSchemeRelationship Relationship
		{
			get { return BXSchemeRelationship.OneToOne; }
		}

		public int MappedValueCount
		{
			get { return _mappedValueCount; }
		}

		#region Контроль условий объединения

		public bool CheckConstraints(BXEntity parent, BXEntity child)
		{
			// With no constraints every pair passes; otherwise all constraints must pass, and the
			// first failure stops the check.
			if ((_constraints == null) || (_constraints.Count == 0))
			{
				return true;
			}

			foreach (BXJoinedEntityConstraint constraint in _constraints)
			{
				if (!constraint.Check(parent, child))
				{
					return false;
				}
			}

			return true;
		}

		#endregion

		/// <summary>
		/// Возвращает клонированный экземпляр описателя процесса отображения.
		/// </summary>
		public override object Clone()
		{
			// The clone starts from the same Path and copies the mappings, constraints, registered
			// fields and last mapped count.
			BXJoinedEntityStateInjectionMapper clone = new BXJoinedEntityStateInjectionMapper(_path);
			CopyTo(clone);
			if (_fields != null)
			{
				clone._fields = new Dictionary<string, BXSchemeFieldBase>(_fields);
			}
			clone._mappedValueCount = _mappedValueCount;
			return clone;
		}

		/// <summary>
		/// Builds the one joined entity from the parent's values: each mapped child key takes the
		/// parent value stored under its query alias. With IgnoreNulls a row of nulls (an outer
		/// join that found nothing) gives no entity, and so does a row that breaks the join
		/// constraints.
		/// </summary>
		public override BXEntity[] Map<EntityType, EntityCollectionType, EntryScheme>()
		{
			// Parent must be set before Map; the child is a fresh EntityType filled through its
			// value dictionary.
			if (Parent == null)
			{
				throw new InvalidOperationException("Parent entity is not found!");
			}

			IDictionary<string, object> parentData = Parent.GetValues();
			EntityType child = new EntityType();
			IDictionary<string, object> childData = child.GetValues();

			_mappedValueCount = 0;
			foreach (KeyValuePair<string, string> item in Items)
			{
				object val;
				if (parentData.TryGetValue(item.Value, out val))
				{
					// DBNull becomes null and is not counted: with two mappings, one DBNull and
					// one 5, the count ends at 1 and the entity is kept even with IgnoreNulls.
					if (val == DBNull.Value)
					{
						val = null;
					}
					childData[item.Key] = val;
					if (val != null)
					{
						_mappedValueCount++;
					}
				}
			}

			if (IgnoreNulls && _mappedValueCount == 0)
			{
				return new BXEntity[0];
			}
			// Constraints are checked on the filled child before it is marked loaded, so a
			// rejected row leaves no loaded entity.
			if (!CheckConstraints(Parent, child))
			{
				return new BXEntity[0];
			}

			child.MarkAsLoaded(BXEntityOriginContext.StateInjection, Parent.TextEncoder);
			return new BXEntity[] { child };
		}

		#region Maping schemes

		public override void RegisterField(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
			{
				throw new ArgumentNullException("field");
			}
			if (String.IsNullOrEmpty(fieldPath))
			{
				throw new ArgumentException("Is not specified!", "fieldPath");
			}
			// Each mapper serves one path; a field for another path, compared ignoring case, is an
			// error.
			if (!String.Equals(_path, fieldPath, StringComparison.InvariantCultureIgnoreCase))
			{
				throw new InvalidOperationException(String.Format(
					"JoinedEntityStateInjectionMapper '{0}' could not process field with path '{1}'!", _path, fieldPath));
			}

			// _fields uses the default case-sensitive key comparer while Items ignores case; the
			// ContainsMapping test below keeps a case-only variant from making AddMapping throw.
			if ((_fields != null) && _fields.ContainsKey(field.Key))
			{
				return;
			}

			if (_fields == null)
			{
				_fields = new Dictionary<string, BXSchemeFieldBase>();
			}
			_fields.Add(field.Key, field);

			if (!ContainsMapping(field.Key))
			{
				AddMapping(field.Key, field.GetQueryAlias(false));
			}
		}

		public override bool IsFieldRegistered(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
			{
				throw new ArgumentNullException("field");
			}

			// Only the field key is consulted; fieldPath is not read.
			return ((_fields != null) && _fields.ContainsKey(field.Key));
		}

		public override void BuildSelectList(BXSelectList list)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}

			if ((_fields != null) && (_fields.Count > 0))
			{
				BXSchemeFieldBase field;
				foreach (KeyValuePair<string, BXSchemeFieldBase> item in _fields)
				{
					field = item.Value;

					// Fields not usable in SELECT stay registered but are left out of the list.
					if (field.IsUsableInSelect)
					{
						list.AddIfNotContains(new BXSelectListItemField(field));
					}
				}
			}

			// Both join fields are added whatever their IsUsableInSelect, so each join's two sides
			// are selected; AddIfNotContains avoids duplicates with registered fields.
			if ((_constraints != null) && (_constraints.Count > 0))
			{
				foreach (BXJoinedEntityConstraint constraint in _constraints)
				{
					list.AddIfNotContains(new BXSelectListItemField(constraint.ParentField));
					list.AddIfNotContains(new BXSelectListItemField(constraint.ChildField));
				}
			}
		}

		public override void BuildFromList(IList<BXFrom> list)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}

			if ((_fields != null) && (_fields.Count > 0))
			{
				BXSchemeFieldBase field;
				foreach (KeyValuePair<string, BXSchemeFieldBase> item in _fields)
				{
					field = item.Value;

					if (field.IsUsableInSelect)
					{
						RegisterFieldInFromList(field, list);
					}
				}
			}

			// Tables for both join fields are added too, so the FROM list covers every field
			// BuildSelectList adds.
			if ((_constraints != null) && (_constraints.Count > 0))
			{
				foreach (BXJoinedEntityConstraint constraint in _constraints)
				{
					RegisterFieldInFromList(constraint.ParentField, list);
					RegisterFieldInFromList(constraint.ChildField, list);
				}
			}
		}

		private void RegisterFieldInFromList(BXSchemeFieldBase field, IList<BXFrom> list)
		{
			if ((field == null) || (list == null))
			{
				return;
			}

			var froms = BXFrom.GetFrom(field);
			foreach (BXFrom from in froms)
			{
				// Each BXFrom is added once; the Contains check relies on BXFrom equality.
				if (!list.Contains(from))
				{
					list.Add(from);
				}
			}
		}

		#endregion
	}
}
