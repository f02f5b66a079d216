/*
 * Describes a one-to-many link from a parent entity to the child entities whose LinkedField equals
 * the parent's value under MainFieldKey. The non-generic BXLinkedField resolves the child type's
 * BXEntity<,,> ancestor and reaches its static Delete and GetList methods through reflection. The
 * sealed generic subclass calls those methods directly and also supplies the nested scheme and
 * join adapter that the base refuses. Both forms share the lazily built, cached Scheme clone
 * labelled by this field's AssignTo entries. Two small result types pair generated SQL text with
 * its parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordenex.Services.Text;

namespace Nordenex.DataLayer
{
    public class BXLinkedField : BXSchemeRelationshipField
    {
        #region Members
        private Type entityType;
        private string mainFieldKey;
        private BXSchemeFieldBase linkedField;
        /// <summary>
        /// Caches the BXEntity&lt;,,&gt; ancestor of entityType. It stays null when there is no
        /// such ancestor, so the scan repeats on each read.
        /// </summary>
        private Type baseEntityType;
        private object baseEntityTypeLock = new object();
        /// <summary>
        /// Scheme clone, built once under schemeCloneLock and then returned as is.
        /// </summary>
        private BXSchemeBase schemeClone;
        private object schemeCloneLock = new object();
        #endregion


        #region Properties
        public override bool IsTableField { get { return false; } }

        /// <summary>
        /// Key looked up in the parent's value dictionary to get the value that children are
        /// filtered on.
        /// </summary>
        public string MainFieldKey
        {
            get { return mainFieldKey; }
            set { mainFieldKey = value; }
        }

        public BXSchemeFieldBase LinkedField
        {
            get { return linkedField; }
            set { linkedField = value; }
        }

        /// <summary>
        /// Changing EntityType after BaseEntityType or Scheme has been read does not refresh those
        /// cached values.
        /// </summary>
        public Type EntityType
        {
            get { return entityType; }
            set { entityType = value; }
        }

        public Type BaseEntityType
        {
            get
            {
                if (baseEntityType != null)
                    return baseEntityType;

                lock (baseEntityTypeLock)
                {
                    if (baseEntityType != null)
                        return baseEntityType;


                    var entityTypeScan = entityType;

                    while (entityTypeScan != null && (!entityTypeScan.IsGenericType || entityTypeScan.GetGenericTypeDefinition() != typeof(BXEntity<,,>)))
                        entityTypeScan = entityTypeScan.BaseType;

                    // Storing null when no ancestor is found leaves the cache empty, so the next
                    // call scans again.
                    return baseEntityType = entityTypeScan;
                }
            }
        }

        public BXSchemeBase Scheme
        {
            get
            {
                // Lock-free read once built; the second check inside the lock stops a waiting
                // thread from building a second clone.
                if (schemeClone != null)
                    return schemeClone;

                lock (schemeCloneLock)
                {
                    if (schemeClone != null)
                        return schemeClone;


                    var entityTypeScan = entityType;

                    // Same ancestor walk as BaseEntityType, but here a missing ancestor throws
                    // instead of yielding null.
                    while (entityTypeScan != null && (!entityTypeScan.IsGenericType || entityTypeScan.GetGenericTypeDefinition() != typeof(BXEntity<,,>)))
                        entityTypeScan = entityTypeScan.BaseType;

                    if (entityTypeScan == null)
                        throw new InvalidOperationException("Could not find BXEntity`3 base type!");


                    var fieldsPropertyInfo = entityTypeScan.GetProperty("Fields", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

                    if (fieldsPropertyInfo == null)
                        throw new InvalidOperationException("Could not find 'Filds' property in BXEntity`3 type!");


                    var fields = fieldsPropertyInfo.GetValue(null, null) as BXSchemeBase;

                    if (fields == null)
                        throw new InvalidOperationException("Could not find value 'Filds' in ProprtyInfo of BXEntity`3 type!");

                    // The clone carries this field's join entries, or an empty array if AssignTo
                    // is null, so its joins are labelled from this link.
                    return schemeClone = fields.Clone(AssignTo != null ? AssignTo.ToArray() : new BXAssignField[0]);
                }
            }
        }
        #endregion


        #region Constructors & public methods
        /// <summary>
        /// Leaves mainFieldKey and linkedField unset, while the public overloads require both.
        /// </summary>
        protected BXLinkedField(string name, Type entityType)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            if (entityType == null)
                throw new ArgumentNullException("entityType");

            Name = name;
            this.entityType = entityType;
        }

        public BXLinkedField(string name, Type entityType, BXSchemeFieldBase linkedField, string mainFieldKey)
            : this(name, entityType)
        {
            if (String.IsNullOrEmpty(mainFieldKey))
                throw new ArgumentNullException("mainFieldKey");

            if (linkedField == null)
                throw new ArgumentNullException("linkedField");

            this.mainFieldKey = mainFieldKey;
            this.linkedField = linkedField;
        }
        public BXLinkedField(string name, Type entityType, BXSchemeFieldBase linkedField, string mainFieldKey, BXAssignField assignTo)
            : this(name, entityType, linkedField, mainFieldKey)
        {
            if (assignTo == null)
                throw new ArgumentNullException("assignTo");

            AssignTo.Add(assignTo);
        }

        /// <summary>
        /// The non-generic form cannot produce a scheme or a join adapter; the generic subclass
        /// overrides both calls.
        /// </summary>
        public override BXSchemeBase GetScheme()
        {
            throw new NotSupportedException();
        }

        public override IBXJoinedEntityAdapter CreateJoinStateAdapter()
        {
            throw new NotSupportedException();
        }
        public override BXSchemeRelationship GetRelationship()
        {
            return BXSchemeRelationship.OneToMany;
        }
        #endregion




        internal override BXSchemeFieldBase Clone(BXAssignField[] assignTo)
        {
            // Rebuilding through the four-argument constructor validates again, so MainFieldKey
            // and LinkedField must be set on this instance. Each join entry is rebuilt with its
            // target cloned onto the caller's chain.
            var field = new BXLinkedField(Name, entityType, linkedField, mainFieldKey);

            foreach (var af in AssignTo)
            {
                var assignField = new BXAssignField(af.AssignTo.Clone(assignTo), af.JoinField, af.AssignAlias, af.SeparateQuery);
                assignField.SetOriginFieldKey(af.GetOriginFieldKey());
                field.AssignTo.Add(assignField);
            }

            field.Key = Key;
            field.Table = Table;
            field.TableAlias = TableAlias;

            if (assignTo != null)
                field.AssignTo.AddRange(assignTo);

            return field;
        }

        internal virtual void DeleteEntities(IDictionary<string, object> parentEntityValues, BXSqlConnection con, BXSqlTransaction tran)
        {
            // Looks up the public Delete(BXFilter, BXSqlConnection, BXSqlTransaction) on the
            // BXEntity<,,> ancestor and invokes it with a null target, so it must be static.
            var meth = BaseEntityType.GetMethod("Delete", new[] { typeof(BXFilter), typeof(BXSqlConnection), typeof(BXSqlTransaction) });
            // With MainFieldKey "ID" and parent values {ID: 42}, this deletes the children whose
            // LinkedField equals 42 inside the given connection and transaction. If the key is
            // missing, the dictionary indexer throws before any delete runs.
            meth.Invoke(null, new object[] { new BXFilter(new BXFilterItem(LinkedField, BXSqlFilterOperators.Equal, parentEntityValues[MainFieldKey])), con, tran });
        }
        internal virtual T GetLinkedList<T>(IDictionary<string, object> parentEntityValues, IBXTextEncoder encoder = null)
        {
            // GetList receives only the filter and the encoder; ordering, selection and query
            // parameters are passed as null. The result is cast to T, so T must match what GetList
            // returns.
            var meth = BaseEntityType.GetMethod("GetList", new[] { typeof(BXFilter), typeof(BXOrderBy), typeof(BXSelect), typeof(BXQueryParams), typeof(IBXTextEncoder) });
            return (T)meth.Invoke(null, new object[] { new BXFilter(new BXFilterItem(LinkedField, BXSqlFilterOperators.Equal, parentEntityValues[MainFieldKey])), null, null, null, encoder });
        }
    }
    /// <summary>
    /// Binds the link to a concrete child entity type, so deletes and list reads are compiled calls
    /// rather than reflection.
    /// </summary>
    public sealed class BXLinkedField<TLEClass, TLECollection, TLEScheme> : BXLinkedField
        where TLEClass : BXLinkedEntity<TLEClass, TLECollection, TLEScheme>, new()
        where TLECollection : BXEntityCollection<TLEClass, TLECollection, TLEScheme>, new()
        where TLEScheme : BXScheme<TLEScheme>, new()
    {
        #region Constructors
        /// <summary>
        /// The entity type is fixed to TLEClass, so callers do not pass a Type.
        /// </summary>
        public BXLinkedField(string name, BXSchemeFieldBase linkedField, string mainFieldKey)
            : base(name, typeof(TLEClass), linkedField, mainFieldKey)
        {
        }
        public BXLinkedField(string name, BXSchemeFieldBase linkedField, string mainFieldKey, BXAssignField assignTo)
            : base(name, typeof(TLEClass), linkedField, mainFieldKey, assignTo)
        {
        }
        #endregion

        #region Internal methods
        internal override void DeleteEntities(IDictionary<string, object> parentEntityValues, BXSqlConnection con, BXSqlTransaction tran)
        {
            // Uses the same parent-value filter as the base method, called statically on the typed
            // BXEntity<,,>.
            BXEntity<TLEClass, TLECollection, TLEScheme>.Delete(new BXFilter(new BXFilterItem(LinkedField, BXSqlFilterOperators.Equal, parentEntityValues[MainFieldKey])), con, tran);
        }




        internal override BXSchemeFieldBase Clone(BXAssignField[] assignTo)
        {
            // Rebuilt as the same generic type, so the copy keeps the typed data calls and the
            // adapter.
            var field = new BXLinkedField<TLEClass, TLECollection, TLEScheme>(Name, LinkedField, MainFieldKey);

            foreach (var af in AssignTo)
            {
                var assignField = new BXAssignField(af.AssignTo.Clone(assignTo), af.JoinField, af.AssignAlias, af.SeparateQuery);
                assignField.SetOriginFieldKey(af.GetOriginFieldKey());
                field.AssignTo.Add(assignField);
            }

            field.Key = Key;
            field.Table = Table;
            field.TableAlias = TableAlias;

            if (assignTo != null)
                field.AssignTo.AddRange(assignTo);

            return field;
        }
        internal override T GetLinkedList<T>(IDictionary<string, object> parentEntityValues, IBXTextEncoder encoder = null)
        {
            // Casting through object lets the typed collection be returned as the caller's T; an
            // incompatible T fails the cast at run time.
            return (T)(object)BXEntity<TLEClass, TLECollection, TLEScheme>.GetList(new BXFilter(new BXFilterItem(LinkedField, BXSqlFilterOperators.Equal, parentEntityValues[MainFieldKey])), null, null, null, encoder);
        }
        #endregion
        #region Public methods
        public override IBXJoinedEntityAdapter CreateJoinStateAdapter()
        {
            // The adapter is keyed by this field's Key.
            IBXJoinedEntityAdapter joinedEntityAdapter = new BXJoinedEntityStateAdapter<TLEClass, TLECollection, TLEScheme>(Key);

            return joinedEntityAdapter;
        }

        public override BXSchemeBase GetScheme()
        {
            return Scheme;
        }

        public override BXSchemeRelationship GetRelationship()
        {
            return BXSchemeRelationship.OneToMany;
        }
        #endregion
    }


    /// <summary>
    /// Pairs a select-clause string with the SqlParameter values it refers to.
    /// </summary>
    public sealed class BXCalculatedFieldSelectResult
    {
        public string SelectString { get; set; }
        public System.Data.SqlClient.SqlParameter[] SqlParameters { get; set; }
    }

    /// <summary>
    /// Pairs an order-by string with the SqlParameter values it refers to.
    /// </summary>
    public sealed class BXCalculatedFieldOrderByResult
    {
        public string OrderString { get; set; }
        public System.Data.SqlClient.SqlParameter[] SqlParameters { get; set; }
    }
}
