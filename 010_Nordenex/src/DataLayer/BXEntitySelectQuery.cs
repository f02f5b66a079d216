/*
 * Builds the SELECT column list for a query over an entity type whose scheme is reached through
 * the entity's static Fields property. Callers add or remove fields and may attach a list builder;
 * GetSql hands the requested fields and the scheme to the builder, and PrepareFilds turns the
 * result into the final non-empty column list. When no builder is set, or it returns null, every
 * table field of the scheme is selected instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Nordenex.DataLayer
{
    public class BXEntitySelectQuery<EntityType, EntityCollectionType, EntryScheme>
        where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntryScheme : BXScheme<EntryScheme>, new()
    {
        /// <summary>
        /// Created on first AddField and may still be null when passed to the list builder;
        /// duplicates are allowed.
        /// </summary>
        private List<BXSchemeFieldBase> _fields;
        private IBXEntitySelectListBuilder _listBuilder;

        public BXEntitySelectQuery<EntityType, EntityCollectionType, EntryScheme> AddField(BXSchemeFieldBase field)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }

            if (_fields == null)
            {
                _fields = new List<BXSchemeFieldBase>();
            }

            _fields.Add(field);

            return this;
        }

        /// <summary>
        /// Removes only the first occurrence; removing a field that was never added, or before any
        /// field exists, does nothing.
        /// </summary>
        public BXEntitySelectQuery<EntityType, EntityCollectionType, EntryScheme> RemoveField(BXSchemeFieldBase field)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }

            int index = -1;
            if (_fields != null)
            {
                if ((index = _fields.IndexOf(field)) >= 0)
                {
                    _fields.RemoveAt(index);
                }
            }

            return this;
        }

        public IBXEntitySelectListBuilder GetListBuilder()
        {
            return _listBuilder;
        }

        public void SetListBuilder(IBXEntitySelectListBuilder listBuilder)
        {
            _listBuilder = listBuilder;
        }

        public string GetSql()
        {
            // A missing scheme throws here, before the list builder runs.
            BXScheme<EntryScheme> scheme = (BXScheme<EntryScheme>)BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields;
            if (scheme == null)
            {
                throw new InvalidOperationException("Could not find scheme!");
            }

            ICollection<BXSchemeFieldBase> fields = null;
            if (_listBuilder != null)
            {
                fields = _listBuilder.Build(_fields, scheme);
            }

            fields = PrepareFilds(fields);
            StringBuilder sb = new StringBuilder();
            foreach (BXSchemeFieldBase field in fields)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                // Each column is written as alias, column name and result key; for example
                // TableAlias "T", Name "ID" and Key "Id" give [T].[ID] AS [Id]. The keyword is
                // prefixed only after the loop, so the comma check sees column text alone.
                sb.AppendFormat(
                    "[{0}].[{1}] AS [{2}]",
                    field.TableAlias,
                    field.Name,
                    field.Key);
            }

            sb.Insert(0, "SELECT ");
            return sb.ToString();
        }

        /// <summary>
        /// Copies the given fields minus null entries; with a null source it reads the scheme again
        /// and takes only entries whose IsTableField is true. An empty result from either path
        /// throws, so GetSql never returns a bare SELECT.
        /// </summary>
        protected ICollection<BXSchemeFieldBase> PrepareFilds(ICollection<BXSchemeFieldBase> sourceFields)
        {
            List<BXSchemeFieldBase> fieldList = new List<BXSchemeFieldBase>();
            if (sourceFields != null)
            {
                foreach (BXSchemeFieldBase field in sourceFields)
                {
                    if (field != null)
                    {
                        fieldList.Add(field);
                    }
                }
            }
            else
            {
                BXScheme<EntryScheme> scheme = (BXScheme<EntryScheme>)BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields;
                if (scheme == null)
                {
                    throw new InvalidOperationException("Could not find scheme!");
                }

                foreach (KeyValuePair<string, BXSchemeFieldBase> schemeField in scheme)
                {
                    BXSchemeFieldBase field = schemeField.Value;
                    if (field != null && field.IsTableField)
                    {
                        fieldList.Add(field);
                    }
                }
            }

            if (fieldList.Count == 0)
            {
                throw new InvalidOperationException("There are no fields for select!");
            }

            return fieldList;
        }
    }
}
