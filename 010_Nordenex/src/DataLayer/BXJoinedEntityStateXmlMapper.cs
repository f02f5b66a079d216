/*
 * Loads one-to-many or many-to-many joined entities through a single SQL Server FOR XML column
 * instead of extra rows. RegisterField builds a tree of BXSelectForXmlQuery nodes, one per path
 * segment, with the requested fields and the join field each level needs. BuildSelectList adds
 * that tree as one select item whose expression comes from Build. After loading, Map parses the
 * XML stored in the parent under the mapped alias. It creates one entity per matching element from
 * its attributes and saves each nested element's XML under "<tag>_JoinedEntityXml" for a child
 * mapper of the same class. Build generates nested sub-selects; ancestors set their table names
 * before children build, so children can correlate with outer tables.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	public class BXJoinedEntityStateXmlMapper : BXJoinedEntityMapper
	{
		/// <summary>
		/// This suffix is added to a path or tag name to form the key under which XML text is held.
		/// For example, "Orders" becomes "Orders_JoinedEntityXml".
		/// </summary>
		protected static readonly string _aliasSuffix = "_JoinedEntityXml";

		/// <summary>
		/// The single-argument constructor leaves the relationship at its default of OneToMany.
		/// </summary>
		public BXJoinedEntityStateXmlMapper(string path)
			: base(path)
		{ }

		/// <summary>
		/// Only OneToMany and ManyToMany are accepted, because the XML column can carry any number
		/// of entities.
		/// </summary>
		public BXJoinedEntityStateXmlMapper(string path, BXSchemeRelationship relationship)
			: base(path)
		{
			if (relationship != BXSchemeRelationship.OneToMany && relationship != BXSchemeRelationship.ManyToMany)
				throw new NotSupportedException(String.Format("BXSchemeRelationship '{0}' is not supported in current context!", relationship.ToString("G")));

			_relationship = relationship;
		}

		private BXSchemeRelationship _relationship = BXSchemeRelationship.OneToMany;
		public override BXSchemeRelationship Relationship
		{
			get { return _relationship; }
		}

		/// <summary>
		/// Returns false only when the reader is not on an element whose name equals the mapper
		/// path, ignoring case; the caller then skips that element. Attributes whose names are not
		/// scheme keys are ignored.
		/// </summary>
		protected bool TryReadEntityFromXml(XmlReader xr, BXEntity entity, BXSchemeBase scheme)
		{
			if (xr == null)
				throw new ArgumentNullException("xr");
			if (entity == null)
				throw new ArgumentNullException("entity");
			if (scheme == null)
				throw new ArgumentNullException("scheme");

			if (xr.NodeType != XmlNodeType.Element || !String.Equals(xr.Name, _path, StringComparison.InvariantCultureIgnoreCase))
				return false;

			if (!xr.HasAttributes)
				return true;

			IDictionary<string, object> values = entity.GetValues();
			while (xr.MoveToNextAttribute())
			{
				string attrName = xr.Name;
				if (scheme.ContainsKey(attrName))
				{
					BXSchemeFieldBase field = scheme[attrName];
					if (field == null)
						throw new InvalidOperationException(String.Format("Scheme field for key '{0}' is null!", attrName));

					// Fields typed as object keep the attribute string. Other types are converted
					// with Convert.ChangeType.
					object value = xr.Value;
					Type dataType = field.DataType;
					if (!Object.Equals(dataType, typeof(object)))
					{
						try
						{
							// Booleans accept "true" or "false" and also integers, where any value
							// above zero means true. For example, "1" gives true and "0" gives
							// false.
							if (dataType == typeof(bool))
							{
								bool xv;
								if (Boolean.TryParse((string)value, out xv))
								{
									value = xv;
								}
								else
								{
									int v;
									if (Int32.TryParse((string)value, out v))
										value = v > 0;
								}
							}
							// If conversion throws InvalidCastException or ArgumentException, the
							// value stays whatever it was before the failing call, usually the
							// attribute string.
							value = Convert.ChangeType(value, dataType);
						}
						catch (InvalidCastException)
						{ }
						catch (ArgumentException)
						{ }
					}
					values[attrName] = value;
				}
			}
			// The reader must return to the element itself, because Map then checks IsEmptyElement
			// and Depth on it.
			xr.MoveToElement();

			return true;
		}

		/// <summary>
		/// Appends the child element's outer XML to a StringBuilder in the entity's values under
		/// tag name plus suffix. Repeated tags accumulate in the same builder. It also makes sure
		/// the entity's joined map holds a state XML mapper for that tag, so the nested entities
		/// can be mapped from this text later.
		/// </summary>
		protected void ReadEntityChildrenFromXml(XmlReader xr, BXEntity entity)
		{
			if (xr == null)
				throw new ArgumentNullException("xr");
			if (entity == null)
				throw new ArgumentNullException("entity");

			IDictionary<string, object> values = entity.GetValues();

			//Find all child nodes
			string tagName = xr.Name;
			string aliasKey = tagName + _aliasSuffix;
			object xmlData;
			StringBuilder joinedEntityNode = null;
			if (values.TryGetValue(aliasKey, out xmlData))
				joinedEntityNode = xmlData as StringBuilder;
			// An existing builder is reused, so all sibling elements with the same tag end up in
			// one text.
			if (xmlData == null)
			{
				joinedEntityNode = new StringBuilder();
				values[aliasKey] = joinedEntityNode;
			}

			// Disposing the subtree reader leaves xr on the child's closing node, so the Read in
			// Map's loop moves on to the next sibling.
			using (XmlReader sub = xr.ReadSubtree())
			{
				if (sub.MoveToContent() == XmlNodeType.None)
					return;

				//Get or create custom mapper
				if (entity.JoinedEntityMap == null)
					entity.JoinedEntityMap = new BXJoinedEntityMap();
				IBXJoinedEntityMapper childMapper = entity.JoinedEntityMap.FindByPath(tagName);
				if (childMapper == null)
				{
					// The new mapper's single mapping points at the alias key. Its Map therefore
					// finds the gathered text in this entity's values.
					childMapper = new BXJoinedEntityStateXmlMapper(tagName);
					childMapper.AddMapping(tagName, aliasKey);
					entity.JoinedEntityMap.Add(childMapper);
				}

				//Copy child node
				joinedEntityNode.Append(sub.ReadOuterXml());
			}
		}

		/// <summary>
		/// Reads the joined entities from the XML the parent holds under the mapped alias (the
		/// FOR XML column, or the text gathered by ReadEntityChildrenFromXml): one entity per
		/// element named after the path, its child elements kept for the nested mappers.
		/// </summary>
		public override BXEntity[] Map<EntityType, EntityCollectionType, EntryScheme>()
		{
			if (Parent == null)
				throw new InvalidOperationException("Parent entity is not found!");

			IDictionary<string, object> parentData = Parent.GetValues();
			object raw = null;
			// The first mapping whose parent value is present and non-null supplies the XML. If
			// none does, raw stays null.
			foreach (KeyValuePair<string, string> item in Items)
				if (parentData.TryGetValue(item.Value, out raw) && raw != null)
					break;
			if (raw == null || raw == DBNull.Value)
				return new BXEntity[0];

			string xml = raw is StringBuilder ? raw.ToString() : Convert.ToString(raw);
			if (String.IsNullOrEmpty(xml))
				return new BXEntity[0];

			// The scheme used to read attributes depends on RootScheme: when set, it comes from
			// GetScheme; otherwise it is the static Fields of the entity type.
			BXSchemeBase scheme = RootScheme != null ? GetScheme() : BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields;
			List<BXEntity> result = new List<BXEntity>();

			XmlReaderSettings settings = new XmlReaderSettings();
			// Fragment conformance allows several top-level elements, one per joined row, with no
			// wrapping root.
			settings.ConformanceLevel = ConformanceLevel.Fragment;
			settings.IgnoreWhitespace = true;
			using (XmlReader xr = XmlReader.Create(new System.IO.StringReader(xml), settings))
			{
				xr.MoveToContent();
				while (!xr.EOF)
				{
					if (xr.NodeType != XmlNodeType.Element)
					{
						xr.Read();
						continue;
					}

					EntityType entity = new EntityType();
					if (!TryReadEntityFromXml(xr, entity, scheme))
					{
						// Skip moves past the whole unmatched element, including its children.
						xr.Skip();
						continue;
					}

					if (xr.IsEmptyElement)
						xr.Read();
					else
					{
						// Nested elements are consumed until the closing tag at the entity's own
						// depth. The final Read then moves past that closing tag.
						int depth = xr.Depth;
						xr.Read();
						while (!xr.EOF && !(xr.Depth == depth && xr.NodeType == XmlNodeType.EndElement))
						{
							if (xr.NodeType == XmlNodeType.Element)
								ReadEntityChildrenFromXml(xr, entity);
							xr.Read();
						}
						xr.Read();
					}

					// Entities are marked as loaded through state injection with the parent's text
					// encoder, not as new records.
					entity.MarkAsLoaded(BXEntityOriginContext.StateInjection, Parent.TextEncoder);
					result.Add(entity);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Root of the FOR XML query tree. It is created on the first RegisterField call and stays
		/// null until a field is registered.
		/// </summary>
		private BXSelectForXmlQuery _query = null;
		public string GetQueryAlias()
		{
			return _path + _aliasSuffix;
		}

		public override void RegisterField(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
				throw new ArgumentNullException("field");
			if (String.IsNullOrEmpty(fieldPath))
				throw new ArgumentException("Is not specified!", "fieldPath");
			// The prefix check is an ordinal-free, culture-sensitive StartsWith. The path itself
			// is then split into segments for the depth walk.
			if (!fieldPath.StartsWith(_path))
				throw new InvalidOperationException(String.Format("JoinedEntityStateXmlMapper '{0}' could not process field with path '{1}'!", _path, fieldPath));

			BXJoinedEntityPath mapperPath = BXJoinedEntityPath.Parse(_path);
			BXJoinedEntityPath fullPath = BXJoinedEntityPath.Parse(fieldPath);

			//Sanity checks
			if (fullPath.Length == 0)
				throw new InvalidOperationException(String.Format("Field path '{0}' is invalid!", fieldPath));
			if (mapperPath.Length == 0)
				throw new InvalidOperationException(String.Format("JoinedEntityStateXmlMapper path '{0}' is invalid!", _path));

			//Get root scheme
			BXSchemeBase rootScheme = RootScheme;
			if (rootScheme == null)
				throw new InvalidOperationException("Could not find root scheme!");

			//Build query
			if (_query == null)
			{
				// The root query's tag is the last segment of the mapper path. Alias output is
				// turned off because BXSelectListItemXmlQuery supplies the parentheses and the
				// list item carries the alias.
				_query = new BXSelectForXmlQuery(mapperPath[mapperPath.Length - 1]);
				_query.RootScheme = rootScheme;
				_query.Path = _path;
				_query.Alias = GetQueryAlias();
				_query.EnableAliasOutput = false;
				// The mapping from tag name to alias tells Map which parent value holds the XML.
				AddMapping(_query.TagName, _query.Alias);

				//Add fields required by keys
				BXSchemeBase mapperScheme = rootScheme.GetNestedScheme(_query.Path);
				if (mapperScheme == null)
					throw new InvalidOperationException(String.Format("Could not find scheme for path '{0}'!", _query.Path));
				// Only the first assign entry of the joined scheme is used. Its join field is
				// always selected so the level can be joined to its parent.
				BXSchemeFieldBase.BXAssignField mapperAssignField = mapperScheme.AssignField.Length > 0 ? mapperScheme.AssignField[0] : null;
				if (mapperAssignField == null)
					throw new InvalidOperationException(String.Format("Could not find join info in joined scheme '{0}'!", _query.Path));

				//Find mapper join field
				BXSchemeFieldBase mapperJoinField = mapperScheme.GetFieldByName(mapperAssignField.JoinField);
				if (mapperJoinField == null)
					throw new InvalidOperationException(String.Format("Could not find field '{0}' in joined scheme '{1}'!", mapperAssignField.JoinField, _query.Path));

				//Register join field
				if (!_query.ContainsField(mapperJoinField.Key))
					_query.AddField(mapperJoinField);
			}

			BXSelectForXmlQuery currentQuery = _query;
			// Each path segment beyond the mapper path becomes one sub-query level, created on
			// demand with its own join field. For example, a 2-segment mapper path and a 4-segment
			// field path give sub-queries for segments 2 and 3. The field goes into the deepest
			// one.
			for (int i = mapperPath.Length; i < fullPath.Length; i++)
			{
				//Find/create sub-query
				string tagName = fullPath[i];
				BXSelectForXmlQuery subQuery = currentQuery.FindSubQueryByTagName(tagName);
				if (subQuery == null)
				{
					//Create sub-query
					subQuery = new BXSelectForXmlQuery(tagName);
					subQuery.Path = fullPath.ToString(i + 1);
					currentQuery.AddSubQuery(subQuery);

					//Add fields required by keys
					BXSchemeBase scheme = rootScheme.GetNestedScheme(fullPath.ToString(i + 1));
					if (scheme == null)
						throw new InvalidOperationException(String.Format("Could not find scheme for path '{0}'!", fullPath.ToString(i + 1)));
					BXSchemeFieldBase.BXAssignField assignField = scheme.AssignField.Length > 0 ? scheme.AssignField[0] : null;
					if (assignField == null)
						throw new InvalidOperationException(String.Format("Could not find join info in joined scheme '{0}'!", fullPath.ToString(i + 1)));

					//Find root join field
					BXSchemeFieldBase joinField = scheme.GetFieldByName(assignField.JoinField);
					if (joinField == null)
						throw new InvalidOperationException(String.Format("Could not find field '{0}' in joined scheme '{1}'!", assignField.JoinField, fullPath.ToString(i + 1)));

					//Register join field
					if (!subQuery.ContainsField(joinField.Key))
						subQuery.AddField(joinField);
				}

				//Go deeper
				currentQuery = subQuery;
			}

			//Register field
			if (!currentQuery.ContainsField(field.Key))
				currentQuery.AddField(field);
		}

		public override bool IsFieldRegistered(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
				throw new ArgumentNullException("field");
			if (String.IsNullOrEmpty(fieldPath))
				throw new ArgumentException("Is not specified!", "fieldPath");

			if (!fieldPath.StartsWith(_path))
				return false;

			BXJoinedEntityPath mapperPath = BXJoinedEntityPath.Parse(_path);
			BXJoinedEntityPath fullPath = BXJoinedEntityPath.Parse(fieldPath);

			//Sanity checks
			if (fullPath.Length == 0)
				throw new InvalidOperationException(String.Format("Field path '{0}' is invalid!", fieldPath));
			if (mapperPath.Length == 0)
				throw new InvalidOperationException(String.Format("JoinedEntityStateXmlMapper path '{0}' is invalid!", _path));

			//Get root scheme
			BXSchemeBase rootScheme = RootScheme;
			if (rootScheme == null)
				throw new InvalidOperationException("Could not find root scheme!");

			// This walks the same levels as RegisterField without creating any. A missing level,
			// or no root query yet, means the field is not registered.
			BXSelectForXmlQuery currentQuery = _query;
			for (int i = mapperPath.Length; currentQuery != null && i < fullPath.Length; i++)
				currentQuery = currentQuery.FindSubQueryByTagName(fullPath[i]);
			return (currentQuery != null && currentQuery.ContainsField(field.Key));
		}

		public override void BuildSelectList(BXSelectList list)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			//If no fields to select, return
			if (_query == null)
				return;

			//Check whether already exists
			if (list.Contains(BXSelectListItemXmlQuery.GetAlias(_query)))
				throw new InvalidOperationException(String.Format("Could not add select item '{0}': Alias already is used!", BXSelectListItemXmlQuery.GetAlias(_query)));
			
			list.Add(new BXSelectListItemXmlQuery(_query));
		}

		public override void BuildFromList(IList<BXFrom> list)
		{
			//FROM is built in the query itself
		}

		#region ICloneable Members

		public override object Clone()
		{
			BXJoinedEntityStateXmlMapper clone = new BXJoinedEntityStateXmlMapper(this._path, this._relationship);
			CopyTo(clone);
			return clone;
		}

		#endregion
	}

	/// <summary>
	/// One level of a nested FOR XML select. Its fields become XML attributes in path mode, and its
	/// sub-queries become nested typed XML columns.
	/// </summary>
	internal class BXSelectForXmlQuery
	{
		public BXSelectForXmlQuery(string tagName)
		{
			this.TagName = tagName;
		}

		private string _path = String.Empty;
		public string Path
		{
			get { return _path; }
			set { _path = value; }
		}

		private string _tagName = String.Empty;
		public string TagName
		{
			get { return _tagName; }
			set { _tagName = value; }
		}

		private string _alias = String.Empty;
		public string Alias
		{
			get { return _alias; }
			set { _alias = value; }
		}

		private bool _enableAliasOutput = true;
		public bool EnableAliasOutput
		{
			get { return _enableAliasOutput; }
			set { _enableAliasOutput = value; }
		}

		private BXSchemeBase _rootScheme = null;
		public BXSchemeBase RootScheme
		{
			// Every node resolves the scheme of the topmost query, so only the root needs
			// RootScheme set.
			get
			{
				if (_parent == null)
					return _rootScheme;
				return _parent.RootScheme;
			}
			set { _rootScheme = value; }
		}

		public BXSchemeBase GetScheme()
		{
			BXSchemeBase rootScheme = RootScheme;
			if (rootScheme == null)
				return null;
			// An empty path means the query targets the root scheme itself.
			if (String.IsNullOrEmpty(_path))
				return rootScheme;
			return rootScheme.GetNestedScheme(_path);
		}

		private Dictionary<string, BXSchemeFieldBase> _fields = null;
		public BXSelectForXmlQuery AddField(BXSchemeFieldBase field)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			if (_fields == null)
				_fields = new Dictionary<string, BXSchemeFieldBase>();
			// Duplicates throw, so callers check ContainsField first.
			if (_fields.ContainsKey(field.Key))
				throw new ArgumentException(String.Format("Field '{0}' already exists!", field.Key));

			_fields.Add(field.Key, field);

			return this;
		}

		public BXSelectForXmlQuery RemoveField(string fieldKey)
		{
			if (String.IsNullOrEmpty(fieldKey) || _fields == null || _fields.Count == 0)
				return this;

			_fields.Remove(fieldKey);

			return this;
		}

		public bool ContainsField(string fieldKey)
		{
			return (_fields != null && _fields.ContainsKey(fieldKey));
		}

		private List<BXSelectForXmlQuery> _subQueries = null;
		public BXSelectForXmlQuery AddSubQuery(BXSelectForXmlQuery subQuery)
		{
			if (subQuery == null)
				throw new ArgumentNullException("subQuery");

			if (_subQueries == null)
				_subQueries = new List<BXSelectForXmlQuery>();
			_subQueries.Add(subQuery);
			// Linking the child to this node gives it the inherited RootScheme and lets
			// FindParentByTableName walk upward.
			subQuery.Parent = this;

			return this;
		}

		public BXSelectForXmlQuery FindSubQueryByTagName(string tagName)
		{
			if (_subQueries == null || _subQueries.Count == 0)
				return null;

			int index = _subQueries.FindIndex(delegate(BXSelectForXmlQuery obj) { return String.Equals(obj.TagName, tagName, StringComparison.InvariantCultureIgnoreCase); });
			if (index < 0)
				return null;
			return _subQueries[index];
		}

		public BXSelectForXmlQuery RemoveSubQuery(BXSelectForXmlQuery subQuery)
		{
			if (subQuery == null || _subQueries == null || _subQueries.Count == 0)
				return this;

			int index = _subQueries.IndexOf(subQuery);
			if (index >= 0)
				_subQueries.RemoveAt(index);
			// The parent link is cleared even when the sub-query was not in the list.
			subQuery.Parent = null;
			return this;
		}

		private BXSelectForXmlQuery _parent = null;
		public BXSelectForXmlQuery Parent
		{
			get { return _parent; }
			private set { _parent = value; }
		}

		/// <summary>
		/// Only ancestors are searched, not this node. Their TableName is set at the start of their
		/// own Build, which runs before they build children.
		/// </summary>
		private BXSelectForXmlQuery FindParentByTableName(string tableName)
		{
			if (String.IsNullOrEmpty(tableName))
				return null;

			for (BXSelectForXmlQuery query = _parent; query != null; query = query.Parent)
				if (String.Equals(query.TableName, tableName, StringComparison.InvariantCultureIgnoreCase))
					return query;
			return null;
		}

		private string _tableName = String.Empty;
		public string TableName
		{
			get { return _tableName; }
			private set { _tableName = value; }
		}
		private string _tableAlias = String.Empty;
		public string TableAlias
		{
			get { return _tableAlias; }
			private set { _tableAlias = value; }
		}

		/// <summary>
		/// Returns how many sub-queries produced SQL, and puts their comma-separated expressions in
		/// subQueries.
		/// </summary>
		private int BuildSubQueries(out string subQueries)
		{
			if (_subQueries == null || _subQueries.Count == 0)
			{
				subQueries = String.Empty;
				return 0;
			}

			StringBuilder sql = new StringBuilder();
			int added = 0;
			for (int i = 0; i < _subQueries.Count; i++)
			{
				string subQueryExpr = _subQueries[i].Build();
				if (!String.IsNullOrEmpty(subQueryExpr))
				{
					if (i > 0)
						sql.Append(", ");
					sql.Append(subQueryExpr);
					added++;
				}
			}
			subQueries = sql.ToString();
			return added;
		}

		public string Build()
		{
			int built = 0;
			// A non-empty tag name selects FOR XML PATH with attribute-style columns. An empty one
			// selects FOR XML AUTO.
			bool inPathMode = !String.IsNullOrEmpty(_tagName);
			StringBuilder sql = new StringBuilder();

			//Get current scheme
			BXSchemeBase scheme = GetScheme();
			if (scheme == null)
				throw new InvalidOperationException(String.Format("Could not find scheme for path '{0}'", _path));

			// These are set before sub-queries build, so descendants can find this table through
			// FindParentByTableName.
			TableName = scheme.FieldsTable;
			TableAlias = scheme.FieldsTableAlias;

			//Select fields
			if (_fields != null)
			{
				BXTableField tableField;
				string fieldName;
				foreach (KeyValuePair<string, BXSchemeFieldBase> kvp in _fields)
				{
					tableField = kvp.Value as BXTableField;
					if (tableField != null)
					{
						if (sql.Length > 0)
							sql.Append(", ");
						fieldName = tableField.Name;
						if (String.Equals(tableField.Name.ToUpperInvariant(), "[DEFAULT]", StringComparison.Ordinal))
							fieldName = fieldName.Substring(1, 7);
						// In path mode an "@" alias makes SQL Server emit the column as an
						// attribute. For example, alias t, name ID and key Id give "[t].[ID] AS
						// [@Id]".
						sql.AppendFormat(inPathMode ? "[{0}].[{1}] AS [@{2}]" : "[{0}].[{1}] AS [{2}]", TableAlias, fieldName, tableField.Key);
						built++;
					}
				}
			}

			//Select sub-queries
			string subQueries;
			int subQueriesCount = BuildSubQueries(out subQueries);
			if (subQueriesCount > 0)
			{
				if (built > 0)
					sql.Append(", ");
				sql.Append(subQueries);
				built += subQueriesCount;
			}

			//FROM
			if (built > 0)
				sql.Append(" FROM [" + TableName + "] " + TableAlias);

			// A query with nothing to select is rejected unless it has a tag name.
			if (built == 0 && !inPathMode)
				throw new InvalidOperationException("Path mode is required!");

			sql.Insert(0, "SELECT ");

			//Joins
			if (built > 0)
			{
				// The join chain follows the first assign entry at each step. Each step joins the
				// target table on its key to the previous table's join field, then moves on to the
				// target's own first assign entry until none remains.
				List<BXSchemeFieldBase.BXAssignField> assignTo = new List<BXSchemeFieldBase.BXAssignField>(scheme.AssignField);
				BXSchemeFieldBase.BXAssignField assign = assignTo.Count > 0 ? assignTo[0] : null;
				BXSchemeFieldBase.BXAssignField parentAssign = null;
				if (assign == null)
					throw new InvalidOperationException("Could not find root join!");
				BXSchemeFieldBase assignTarget = assign.AssignTo;
				if (assignTarget == null)
					throw new InvalidOperationException("Could not find root assign field!");
				BXSchemeBase parentScheme = RootScheme;
				string parentAlias = TableAlias;
				do
				{
					if (assign.JoinType == BXSchemeJoinType.Cross)
						throw new NotSupportedException("Cross joins are not supported!");

					// If the target is the root scheme's table, the root is already in the outer
					// query. In that case a WHERE or AND correlation is written instead of a join.
					// AND is used when a previous step has already written WHERE.
					bool isParentTable = parentScheme != null ? String.Equals(parentScheme.FieldsTable, assignTarget.Table, StringComparison.InvariantCultureIgnoreCase) : false;
					BXSelectForXmlQuery realParent = FindParentByTableName(assignTarget.Table);
					if (realParent == null)
					{
						//Same level tables - join required
						if (!isParentTable)
							sql.AppendFormat(" {0} [{1}] ON [{1}].[{2}] = [{3}].[{4}]", BXSchemeFieldBase.BXAssignField.GetJoinType(assign.JoinType), assignTarget.Table, assignTarget.Name, parentAlias, assign.JoinField);
						else
							sql.AppendFormat(" {0} [{1}].[{2}] = [{3}].[{4}]", parentAssign != null ? "AND" : "WHERE", parentScheme.FieldsTableAlias, assignTarget.Name, parentAlias, assign.JoinField);
					}
					else
					{
						//We are inside some MS SQL select - join on same-level tables + 1
						sql.AppendFormat(" {0} [{1}] ON [{1}].[{2}] = [{3}].[{4}]", BXSchemeFieldBase.BXAssignField.GetJoinType(assign.JoinType), assignTarget.Table, assignTarget.Name, parentAlias, assign.JoinField);
						if (isParentTable)
							sql.AppendFormat(" AND [{0}].[{1}] = [{2}].[{1}]", parentScheme.FieldsTableAlias, assignTarget.Name, parentScheme.FieldsTable);
						else if (realParent != null)
							sql.AppendFormat(" AND [{0}].[{1}] = [{2}].[{1}]", realParent.TableAlias, assignTarget.Name, realParent.TableName);
					}

					//Go deeper
					parentAlias = assignTarget.Table;
					parentAssign = assign;
					assign = (assignTarget.AssignTo.Count > 0) ? assignTarget.AssignTo[0] : null;
					assignTarget = (assign != null) ? assign.AssignTo : null;
				}
				while (assign != null && assignTarget != null);
			}

			//FOR XML
			if (inPathMode)
			{
				//Use 'PATH' mode if tag name is required
				sql.Append(" FOR XML PATH ('" + _tagName + "')");
			}
			else
			{
				//Use 'AUTO' mode if no tag name is required
				sql.Append(" FOR XML AUTO");
			}

			//Enable 'TYPE' if required
			if (_parent != null)
				sql.Append(", TYPE, ELEMENTS");

			//Add parent brackets and alias
			if (_parent == null && !String.IsNullOrEmpty(_alias) && _enableAliasOutput)
				sql.Insert(0, "(").Append(") AS [" + _alias + "]");

			//Add brackets
			if (_parent == null)
				return sql.ToString();
			else
				return sql.Insert(0, "(").Append(")").ToString();
		}
	}

	/// <summary>
	/// Adapts a query tree into one select list column. It uses the root query's alias and a
	/// parenthesised Build result.
	/// </summary>
	internal class BXSelectListItemXmlQuery : IBXSelectListItem
	{
		private BXSelectForXmlQuery _query = null;

		public BXSelectListItemXmlQuery(BXSelectForXmlQuery query)
		{
			this.Query = query;
		}

		public BXSelectForXmlQuery Query
		{
			get { return _query; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				_query = value;
			}
		}

		public static string GetAlias(BXSelectForXmlQuery query)
		{
			if (query == null)
				throw new ArgumentNullException("query");
			return query.Alias;
		}

		#region IBXSelectListItem Members

		public string Alias
		{
			get { return _query.Alias; }
		}

		public string Expression
		{
			// The SQL is generated again on every access, so fields registered after the item was
			// created still appear.
			get { return "(" + _query.Build() + ")"; }
		}
		#endregion

	}
}
