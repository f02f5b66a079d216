/*
 * Tests whether a parent entity and a child entity are linked, by comparing the value of a parent
 * field with the value of a child field. Both fields may be left unset at construction, but Check
 * needs both of them.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	public class BXJoinedEntityConstraint
	{
        BXSchemeFieldBase _parentField = null;
        BXSchemeFieldBase _childField = null;

		public BXJoinedEntityConstraint()
		{
		}

        public BXJoinedEntityConstraint(BXSchemeFieldBase parentField, BXSchemeFieldBase childField)
        {
            this._parentField = parentField;
            this._childField = childField;
        }

        public BXSchemeFieldBase ParentField
        {
            get
            {
                return this._parentField;
            }
            set
            {
                this._parentField = value;
            }
        }

        public BXSchemeFieldBase ChildField
        {
            get
            {
                return this._childField;
            }
            set
            {
                this._childField = value;
            }
        }

        /// <summary>
        /// Null entities throw ArgumentNullException and unset fields throw
        /// InvalidOperationException. Differing DataType values, a missing key or a null value on
        /// either side give false, so two nulls never match. Otherwise the result is object.Equals,
        /// which for boxed values also needs the same runtime type: int 5 against long 5 is false.
        /// </summary>
        public bool Check(BXEntity parent, BXEntity child)
        {
            if (parent == null)
                throw new ArgumentNullException("parent");
            if (child == null)
				throw new ArgumentNullException("child");
            if (this._parentField == null)
                throw new InvalidOperationException("Could not find parent field!");
            if (this._childField == null)
                throw new InvalidOperationException("Could not find child field!");

			if (!object.Equals(this._parentField.DataType, this._childField.DataType))
				return false;

            IDictionary<string, object> parentValues = parent.GetValues();
            IDictionary<string, object> childValues = child.GetValues();

            object parentValue;
            if (!parentValues.TryGetValue(this._parentField.Key, out parentValue) || parentValue == null)
                return false;

            object childValue;
            if (!childValues.TryGetValue(this._childField.Key, out childValue) || childValue == null)
                return false;

            return object.Equals(parentValue, childValue);
        }
    }
}
