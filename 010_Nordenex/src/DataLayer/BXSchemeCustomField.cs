/*
 * Describes a schema field whose values sit outside the owning entity's table, in a table named
 * from customFieldKey that is reached by a left join from joinField. It joins relationship
 * building through its AssignTo entry, but it cannot supply a nested scheme or a join adapter, and
 * both of those calls throw.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    public class BXSchemeCustomField : BXSchemeRelationshipField
    {
        #region Properties
        public override bool IsTableField { get { return false; } }
        public string CustomFieldKey { get { return customFieldKey; } }
        public BXSchemeFieldBase JoinField { get { return joinField; } }
        #endregion


        #region Members
        private string customFieldKey;
        private BXSchemeFieldBase joinField;
        #endregion


        #region Constructor & public methods
        public BXSchemeCustomField(string customFieldKey, string name, BXSchemeFieldBase joinField)
        {
            this.customFieldKey = customFieldKey;
            // Name holds the corrected form, while Key and the origin key keep the name as passed,
            // so lookups by the raw name still match.
            Name = BXCustomField.CorrectName(name);
            Key = name;
            this.joinField = joinField;
            Table = "b_cts_" + customFieldKey;
            TableAlias = "cccts";
            // Assigns joinField to the ValueId column under alias ct, as a left join that is not
            // run as a separate query.
            var a = new BXSchemeFieldBase.BXAssignField(joinField, "ValueId", "ct", false, BXSchemeJoinType.Left);
            a.SetOriginFieldKey(name);
            AssignTo.Add(a);
        }

        internal override BXSchemeFieldBase Clone(BXAssignField[] assignTo)
        {
            // The constructor adds its own join entry, and the assignments below then restore Key,
            // Table and alias from this instance.
            var field = new BXSchemeCustomField(CustomFieldKey, Name, JoinField);
            field.Key = Key;
            field.Table = Table;
            field.TableAlias = TableAlias;

            if (assignTo != null)
                field.AssignTo.AddRange(assignTo);

            return field;
        }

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
            return BXSchemeRelationship.OneToOne;
        }
        #endregion
    }
}
