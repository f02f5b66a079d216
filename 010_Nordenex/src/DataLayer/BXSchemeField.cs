/*
 * Describes a one-to-one reference from one entity to another entity type, and finds that type's
 * field scheme by reflection on first use. The Scheme getter walks the referenced type's base
 * chain to the closed BXEntity<,,> type, reads its public static Fields value and caches a clone
 * that carries this field's AssignTo entries. Joins to the referenced entity are therefore
 * labelled from this field. Clone copies the join entries and rebases each one's target onto the
 * caller's assignment chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordenex.DataLayer
{
    public class BXSchemeField : BXSchemeRelationshipField
    {
        #region Members
        private Type entityType;
        private BXSchemeBase scheme;
        private object schemeLock = new object();
        #endregion


        #region Properties
        public override bool IsTableField { get { return false; } }

        public BXSchemeBase Scheme
        {
            get
            {
                // The fast path skips the lock once the clone exists. The check inside the lock is
                // repeated so that a thread which waited reuses the clone another thread built.
                if (scheme != null)
                    return scheme;

                lock (schemeLock)
                {
                    if (scheme != null)
                        return scheme;


                    var entityTypeScan = entityType;

                    // Stops at the first ancestor built from BXEntity<,,>; for example, a type
                    // deriving from BXEntity<A,B,C> stops there. Reaching a null base type means
                    // no such ancestor exists.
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

                    // The clone receives this field's own join entries, or an empty array when
                    // AssignTo is null, so each referencing field owns a separate scheme instance.
                    return scheme = fields.Clone(AssignTo != null ? AssignTo.ToArray() : new BXAssignField[0]);
                }
            }
        }
        #endregion


        #region Constructor & public methods
        /// <summary>
        /// Protected, so subclasses and Clone can create a field without an initial join entry,
        /// while the public overload requires one.
        /// </summary>
        protected BXSchemeField(string name, Type schemeType)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            if (schemeType == null)
                throw new ArgumentNullException("schemeType");

            Name = name;
            entityType = schemeType;
        }
        public BXSchemeField(string name, Type schemeType, BXAssignField assignTo)
            : this(name, schemeType)
        {
            if (assignTo == null)
                throw new ArgumentNullException("assignTo");

            AssignTo.Add(assignTo);
        }

        public override IBXJoinedEntityAdapter CreateJoinStateAdapter()
        {
            return BXSchemeBase.CreateJoinStateAdapter(entityType, Key);
        }

        public override BXSchemeBase GetScheme()
        {
            return Scheme;
        }

        public override BXSchemeRelationship GetRelationship()
        {
            return BXSchemeRelationship.OneToOne;
        }
        #endregion


        internal override BXSchemeFieldBase Clone(BXAssignField[] assignTo)
        {
            var field = new BXSchemeField(Name, entityType);

            foreach (var af in AssignTo)
            {
                // Each entry's target field is cloned with the caller's assignTo, so a nested copy
                // knows the full path it is reached through. The origin key is carried over
                // unchanged.
                var assignField = new BXAssignField(af.AssignTo.Clone(assignTo), af.JoinField, af.AssignAlias, af.SeparateQuery, af.JoinType);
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
    }
}
