/*
 * Keeps joined-entity mappers keyed by slash-separated path in a sorted list that ignores case, so
 * each path has at most one mapper. RegisterFieldforMapping builds or reuses the chain of mappers
 * along a field's join path and caches, per query table alias, which mapper owns the field.
 * BuildSelectList and BuildFromList then hand every mapper the query lists in key order. Sublist,
 * Descend and TransferValues cut out the mappers below a path and copy values from parent entities
 * to child entities. RootScheme must be set before fields are registered, and Add stamps the
 * current root scheme on each mapper.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Nordenex.DataLayer
{
	public class BXJoinedEntityMap: IBXJoinedEntityMap
	{
		/// <summary>
		/// Created lazily by Add, by enumeration or by Sublist; a null list means no mappers.
		/// </summary>
		private SortedList<string, IBXJoinedEntityMapper> _items = null;

        private BXSchemeBase _rootScheme = null;
        /// <summary>
        /// One reused path, refilled by SetByField on each registration that misses the cache.
        /// </summary>
        private BXJoinedEntityPath _path = null;
        /// <summary>
        /// Maps a query table alias to its join path and owning mapper path; it is filled only by
        /// RegisterFieldforMapping.
        /// </summary>
        private Dictionary<string, TableInfo> _tableInfoDictionary = null;

		public BXJoinedEntityMap()
		{
		}

        public BXJoinedEntityMap(BXSchemeBase rootScheme)
        {
            this.RootScheme = rootScheme;
        }

		/// <summary>
		/// A path that differs only in case counts as a duplicate and throws. The item's RootScheme
		/// is overwritten with this map's root scheme, even when that is null.
		/// </summary>
		public IBXJoinedEntityMap Add(IBXJoinedEntityMapper item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			if (this._items == null)
			{
				this._items = new SortedList<string, IBXJoinedEntityMapper>(StringComparer.InvariantCultureIgnoreCase);
			}
			else if (this._items.ContainsKey(item.Path))
			{
				throw new InvalidOperationException(string.Format("BXJoinedEntityMapper with path '{0}' already exists!", item.Path));
			}

            item.RootScheme = this._rootScheme;
			this._items.Add(item.Path, item);
			return this;
		}

		/// <summary>
		/// Stops at the first failing item; items added before it stay in the map.
		/// </summary>
		public IBXJoinedEntityMap Add(IEnumerable<IBXJoinedEntityMapper> items)
		{
			if (items == null)
				throw new ArgumentNullException("items");

			foreach (IBXJoinedEntityMapper item in items)
			{
				this.Add(item);
			}

			return this;
		}

		/// <summary>
		/// Removes by path, so any mapper with an equal path is removed, not only this instance; an
		/// absent path is a no-op. The alias cache is not touched.
		/// </summary>
		public IBXJoinedEntityMap Remove(IBXJoinedEntityMapper item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			if (this._items != null)
				this._items.Remove(item.Path);

			return this;
		}

        /// <summary>
        /// Also drops the alias cache, which keeps IsFieldRegisteredForMapping from finding aliases
        /// whose mappers are gone.
        /// </summary>
        public void Clear()
        {
            if (this._items != null)
                this._items.Clear();

            if (this._tableInfoDictionary != null)
                this._tableInfoDictionary.Clear();
        }

		public IBXJoinedEntityMapper FindByPath(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			if (this._items == null || this._items.Count == 0)
				return null;

			IBXJoinedEntityMapper item;
			if (!this._items.TryGetValue(path, out item))
				return null;

			return item;
		}

        /// <summary>
        /// A mapper of another type makes the cast throw InvalidCastException; a missing path still
        /// returns null.
        /// </summary>
        public Mapper FindByPath<Mapper>(string path) where Mapper: class, IBXJoinedEntityMapper
        {
            IBXJoinedEntityMapper x = this.FindByPath(path);
            return (Mapper)x;
        }

		/// <summary>
		/// An empty path returns a full clone, and an unknown path returns an empty map. Otherwise
		/// keys after the path's position are scanned until one does not start with path + "/".
		/// Each match is cloned with the prefix stripped. For example, keys "Author",
		/// "Author/Address", "Books" with path "Author" give one mapper with path "Address". The
		/// result has no root scheme and no alias cache.
		/// </summary>
		public BXJoinedEntityMap Sublist(string path)
		{
			if (string.IsNullOrEmpty(path))
				return (BXJoinedEntityMap)this.Clone();

            string pathPrefix = path.EndsWith("/", StringComparison.Ordinal) ? path : (path + "/");
			BXJoinedEntityMap result = new BXJoinedEntityMap();
			if (this._items == null)
				return result;

			int i = -1;
			if ((i = this._items.IndexOfKey(path)) < 0)
				return result;

			for (int j = i + 1; j < this._items.Keys.Count; j++)
			{
				string key = this._items.Keys[j];
				if (!key.StartsWith(pathPrefix, StringComparison.InvariantCultureIgnoreCase))
					break;

				if (result._items == null)
					result._items = new SortedList<string, IBXJoinedEntityMapper>(StringComparer.InvariantCultureIgnoreCase);

				IBXJoinedEntityMapper item = (IBXJoinedEntityMapper)this._items.Values[j].Clone();

				key = key.Substring(pathPrefix.Length);
				item.Path = key;

				result._items.Add(key, item);
			}

			return result;
		}

        /// <summary>
        /// Each entry is cast to BXJoinedEntityMapper by the foreach, so another
        /// IBXJoinedEntityMapper implementation would throw InvalidCastException here.
        /// </summary>
        public void TransferValues(BXEntity parent, BXEntity child)
        {
            if (this._items == null)
                return;

            foreach (BXJoinedEntityMapper item in this._items.Values)
            {
                item.TransferValues(parent, child);
            }
        }

        /// <summary>
        /// The child receives the mappers below childPath, either as its new map or added to its
        /// existing one, and then those mappers copy values from the parent to the child.
        /// </summary>
        public void Descend(BXEntity parent, BXEntity child, string childPath)
        {
            BXJoinedEntityMap childMap = this.Sublist(childPath);
            if (child.JoinedEntityMap == null)
                child.JoinedEntityMap = childMap;
            else
                child.JoinedEntityMap.Add(childMap);

            if (childMap == null)
                return;

            childMap.TransferValues(parent, child);
        } //public void Descend(BXEntity parent, BXEntity child, string childPath)

        public BXSchemeBase RootScheme
        {
            get
            {
                return this._rootScheme;
            }
            set
            {
                this._rootScheme = value;
            }
        } //public BXSchemeBase RootScheme

        /// <summary>
        /// register field for mapper 
        /// </summary>
        public bool RegisterFieldforMapping(BXSchemeFieldBase field)
        {
            if (field == null)
                throw new ArgumentNullException("field");
            if (this._rootScheme == null)
                throw new System.InvalidOperationException("Root scheme is not found!");

            BXSchemeFieldBase.BXAssignField assignTo = field.AssignTo.Count > 0 ? field.AssignTo[0] : null;
            if (assignTo == null)
                return false;

            string path = string.Empty;
            BXJoinedEntityMapper mapper = null;

            TableInfo info;
            if (this._tableInfoDictionary != null && this._tableInfoDictionary.TryGetValue(field.QueryTableAlias, out info))
            {
                mapper = this.FindByPath<BXJoinedEntityMapper>(info.MapperPath);
                path = info.Path;
            }

            if (mapper == null)
            {
                if (this._path == null)
                    this._path = new BXJoinedEntityPath();
                this._path.SetByField(field);

                BXJoinedEntityMapper segmentMapper = null;
                BXJoinedEntityMapper mapperTop = null;

                for (int i = 0; i < this._path.Length; i++)
                {
                    string subPath = this._path.ToString(i + 1);
                    if (mapper == null || mapper.Relationship == BXSchemeRelationship.OneToOne)
                    {
                        //запоминается предыдущий маппер
                        if (segmentMapper != null)
                            mapperTop = segmentMapper;

                        segmentMapper = this.FindByPath<BXJoinedEntityMapper>(subPath);
                        if (segmentMapper == null)
                        {
                            BXSchemeRelationship relationship = BXSchemeRelationship.Undefined;
                            if (assignTo.IsDynamic)
                            {
                                // Dynamic assignments carry their own relationship and scheme.
                                // Static ones ask the root scheme for the full prefix, and fall
                                // back to the previous mapper's scheme for the single segment.
                                relationship = assignTo.JoinRelationship;
                            }
                            else
                            {
                                relationship = this._rootScheme.GetRelationship(subPath);
                                if (relationship == BXSchemeRelationship.Undefined && mapperTop != null && mapperTop.GetScheme() != null)
                                    relationship = mapperTop.GetScheme().GetRelationship(this._path[i]);
                            }

                            if (relationship == BXSchemeRelationship.OneToOne)
                            {
                                // One-to-one segments become a custom-entity mapper or a
                                // state-injection mapper; collection relationships use the XML
                                // mapper; any other relationship throws.
                                segmentMapper = (BXSchemeBase.IsCustomEntityPath(subPath)) ? (BXJoinedEntityMapper) new BXCustomEntityMapper(subPath) : (BXJoinedEntityMapper) new BXJoinedEntityStateInjectionMapper(subPath);
                            }
                            else if (relationship == BXSchemeRelationship.OneToMany || relationship == BXSchemeRelationship.ManyToMany)
                            {
                                segmentMapper = new BXJoinedEntityStateXmlMapper(subPath, relationship);
                            }
                            else
                                throw new System.InvalidOperationException(string.Format("Relationship '{0}' is not supported in current context", relationship.ToString("F")));

                            if (assignTo.IsDynamic)
                                segmentMapper.SetScheme(assignTo.JoinScheme);

                            // Links each new mapper to the one for the previous segment; the first
                            // segment gets null.
                            segmentMapper.TopMapper = mapperTop;
                            this.Add(segmentMapper); //cache builded mapper					
                        }

                        mapper = segmentMapper;
                    }
                }

                path = this._path.ToString();

                if (this._tableInfoDictionary == null)
                    this._tableInfoDictionary = new Dictionary<string, TableInfo>();

                // Caches the alias with both the full join path and the owning mapper path; these
                // differ when a collection mapper covers deeper segments.
                this._tableInfoDictionary.Add(field.QueryTableAlias, new TableInfo(field.QueryTableAlias, path, mapper.Path));
            }

            mapper.RegisterField(field, path);

            return true;
        }

        /// <summary>
        /// An unknown alias gives false. A cached alias whose mapper has since been removed throws
        /// InvalidOperationException instead.
        /// </summary>
        public bool IsFieldRegisteredForMapping(BXSchemeFieldBase field)
        {
            if (field == null)
                throw new ArgumentNullException("field");

            TableInfo info;
            if (this._tableInfoDictionary == null || !this._tableInfoDictionary.TryGetValue(field.QueryTableAlias, out info))
                return false;

            BXJoinedEntityMapper mapper = this.FindByPath<BXJoinedEntityMapper>(info.MapperPath);
            if (mapper == null)
                throw new InvalidOperationException(string.Format("Could not find mapper '{0}'!", info.MapperPath));

            return mapper.IsFieldRegistered(field, info.Path);
        }

        /// <summary>
        /// Mappers contribute in sorted path order, so a parent path such as "Author" comes before
        /// "Author/Address".
        /// </summary>
        public void BuildSelectList(BXSelectList list)
        {
            if (this._items == null || this._items.Count == 0)
                return;

            foreach (BXJoinedEntityMapper item in this._items.Values)
            {
                item.BuildSelectList(list);
            }
        }

        public void BuildFromList(IList<BXFrom> list)
        {
            if (this._items == null || this._items.Count == 0)
                return;

            foreach (BXJoinedEntityMapper item in this._items.Values)
            {
                item.BuildFromList(list);
            }
        }

		#region IEnumerable<IBXJoinedEntityMapper> Members

		/// <summary>
		/// Enumerating an empty map creates the backing list as a side effect.
		/// </summary>
		public IEnumerator<IBXJoinedEntityMapper> GetEnumerator()
		{
			if (this._items == null)
				this._items = new SortedList<string, IBXJoinedEntityMapper>(StringComparer.InvariantCultureIgnoreCase);

			return this._items.Values.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			if (this._items == null)
                this._items = new SortedList<string, IBXJoinedEntityMapper>(StringComparer.InvariantCultureIgnoreCase);

			return this._items.Values.GetEnumerator();
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// Deep copy, because each mapper is cloned; the root scheme, the alias cache and the
		/// shared path are not copied.
		/// </summary>
		public object Clone()
		{
			BXJoinedEntityMap result = new BXJoinedEntityMap();
			if (this._items == null)
				return result;

			result._items = new SortedList<string, IBXJoinedEntityMapper>(StringComparer.InvariantCultureIgnoreCase);
			foreach (KeyValuePair<string, IBXJoinedEntityMapper> item in this._items)
			{
				result._items.Add(item.Key, (IBXJoinedEntityMapper)item.Value.Clone());
			}

			return result;
		}

		#endregion

        //*****************************************************************
        //***********************TableInfo*********************************
        class TableInfo
        {
            private string _queryAlias = string.Empty;
            private string _path = string.Empty;
            private string _mapperPath = string.Empty;

            /// <summary>
            /// Each property setter rejects null, so a cached entry always holds three non-null
            /// strings.
            /// </summary>
            public TableInfo(string queryAlias, string path, string mapperPath)
            {
                this.QueryAlias = queryAlias;
                this.Path = path;
                this.MapperPath = mapperPath;
            }

            public string QueryAlias
            {
                get
                {
                    return this._queryAlias;
                }
                set
                {
                    if (value == null)
                        throw new ArgumentNullException("value");

                    this._queryAlias = value;
                } //public string QueryAlias
            }

            public string Path
            {
                get
                {
                    return this._path;
                }
                set
                {
                    if (value == null)
                        throw new ArgumentNullException("value");

                    this._path = value;
                } //public string Path
            }

            public string MapperPath
            {
                get
                {
                    return this._mapperPath;
                }
                set
                {
                    if (value == null)
                        throw new ArgumentNullException("value");

                    this._mapperPath = value;
                } //public string MapperPath
            }
        } //class TableInfo
    }
}
