/*
 * Describes a column in an entity's own table: its SQL type, length, nullability, primary-key and
 * identity flags, and a default that is either a fixed value or produced by a generator delegate.
 * Copying goes through Set, which both the copy constructor and Clone use; Clone then replaces the
 * copied join entries with the ones passed in. BXCustomPropertySetTableField adds a binding to a
 * custom field. It derives, and caches, a b_ctm_ table name and the value column whose name
 * follows the custom type's SQL type.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Nordenex.DataLayer
{
    public class BXTableField : BXSchemeFieldBase
    {
        #region Members
        /// <summary>
        /// Columns are nullable unless a constructor or setter says otherwise.
        /// </summary>
        private bool allowNull = true;
        /// <summary>
        /// Zero when no constructor supplies a length.
        /// </summary>
        private int length;
        private bool isPrimaryKey;
        private bool isIdentity;
        private object defaultValue;
        private BXTableFieldDefaultValueGenerator _defaultValueGenerator;
        #endregion


        #region Constructors & public methods
        public BXTableField()
        { }
        /// <summary>
        /// Type is nullable, so a column may be declared without an SQL type.
        /// </summary>
        public BXTableField(string fieldName, SqlDbType? fieldType)
        {
            Name = fieldName;
            Type = fieldType;
        }
        public BXTableField(string fieldName, SqlDbType? fieldType, bool fieldAllowNull)
            : this(fieldName, fieldType)
        {
            allowNull = fieldAllowNull;
        }
        /// <summary>
        /// Each wider overload chains to a narrower one, so name, type and nullability are set
        /// before the extra settings.
        /// </summary>
        public BXTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, int fieldLength, bool fieldAllowNull)
            : this(fieldName, fieldType, fieldAllowNull)
        {
            length = fieldLength;
        }
        public BXTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, bool fieldAllowNull, object defaultValue)
            : this(fieldName, fieldType, fieldAllowNull)
        {
            this.defaultValue = defaultValue;
        }
        public BXTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, bool fieldAllowNull, BXTableFieldDefaultValueGenerator defaultValueGenerator)
            : this(fieldName, fieldType, fieldAllowNull)
        {
            this._defaultValueGenerator = defaultValueGenerator;
        }
        public BXTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, int fieldLength, bool fieldAllowNull, object defaultValue)
            : this(fieldName, fieldType, fieldLength, fieldAllowNull)
        {
            this.defaultValue = defaultValue;
        }
        public BXTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, int fieldLength, bool fieldAllowNull, bool fieldIsPrimaryKey, bool fieldIsIdentity)
            : this(fieldName, fieldType, fieldLength, fieldAllowNull)
        {
            isPrimaryKey = fieldIsPrimaryKey;
            isIdentity = fieldIsIdentity;
        }
        public BXTableField(BXTableField source)
        {
            Set(source);
        }
        #endregion


        #region Properties
        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        public object DefaultValue
        {
            // A stored default takes precedence; otherwise the generator, if any, is called with
            // this field on every read, and its result is not cached. For example, a stored
            // default of 0 is returned even when a generator is set, because the boxed 0 is not
            // null.
            get { return defaultValue == null ? (_defaultValueGenerator == null ? null : _defaultValueGenerator(this)) : defaultValue; }
            set { defaultValue = value; }
        }
        public BXTableFieldDefaultValueGenerator DefaultValueGenerator
        {
            get { return _defaultValueGenerator; }
            set { _defaultValueGenerator = value; }
        }

        public bool AllowNull
        {
            get { return allowNull; }
            set { allowNull = value; }
        }

        public bool IsPrimaryKey
        {
            get { return isPrimaryKey; }
            set { isPrimaryKey = value; }
        }

        public bool IsIdentity
        {
            get { return isIdentity; }
            set { isIdentity = value; }
        }

        public override bool IsTableField { get { return true; } }
        #endregion


        #region Internal methods
        /// <summary>
        /// Copies the name, type, key, table placement, column settings and stored default from the
        /// source, and takes over its join entries.
        /// </summary>
        internal void Set(BXTableField source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            this.Name = source.Name;
            this.Type = source.Type;
            this.Key = source.Key;
            this.Table = source.Table;
            this.TableAlias = source.TableAlias;
            this.length = source.length;
            this.allowNull = source.allowNull;
            this.isPrimaryKey = source.isPrimaryKey;
            this.isIdentity = source.isIdentity;
            this.defaultValue = source.defaultValue;
            // Cleared first so that a reused target does not keep its own earlier entries
            // alongside the source's.
            AssignTo.Clear();
            if (source.AssignTo.Count > 0)
                this.AssignTo.AddRange(source.AssignTo);
        }

        internal override BXSchemeFieldBase Clone(BXAssignField[] assignTo)
        {
            // The copy constructor brings the source's join entries along, so they are cleared and
            // only the caller's are kept. A null or empty array leaves the clone with no entries.
            var field = new BXTableField(this);
            field.AssignTo.Clear();

            if (assignTo != null && assignTo.Length > 0)
                field.AssignTo.AddRange(assignTo);

            return field;
        }
        #endregion
    }
    /// <summary>
    /// Table field tied to a custom field definition, whose owner entity id names the b_ctm_ table
    /// used below.
    /// </summary>
    internal sealed class BXCustomPropertySetTableField : BXTableField
    {
        #region Members
        private BXCustomField customField;
        private string entityId;
        private string multipleCustomPropertyTableName;
        private string multipleCustomPropertyColumnName;
        #endregion


        #region Constructors & public methods
        public BXCustomPropertySetTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, BXCustomField customField)
            : base(fieldName, fieldType) { CustomField = customField; }
        public BXCustomPropertySetTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, bool fieldAllowNull, BXCustomField customField)
            : base(fieldName, fieldType, fieldAllowNull) { CustomField = customField; }
        public BXCustomPropertySetTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, int fieldLength, bool fieldAllowNull, BXCustomField customField)
            : base(fieldName, fieldType, fieldLength, fieldAllowNull) { CustomField = customField; }
        public BXCustomPropertySetTableField(string fieldName, System.Nullable<System.Data.SqlDbType> fieldType, int fieldLength, bool fieldAllowNull, bool fieldIsPrimaryKey, bool fieldIsIdentity, BXCustomField customField)
            : base(fieldName, fieldType, fieldLength, fieldAllowNull, fieldIsPrimaryKey, fieldIsIdentity) { CustomField = customField; }
        /// <summary>
        /// Calls the subclass Set, which assigns customField directly and so does not pass through
        /// the null check in the CustomField setter.
        /// </summary>
        public BXCustomPropertySetTableField(BXCustomPropertySetTableField source)
        {
            Set(source);
        }
        #endregion


        #region Internal methods
        internal void Set(BXCustomPropertySetTableField source)
        {
            // Runs base.Set first, so the shared column state is copied before the custom-field
            // link.
            base.Set(source);
            this.customField = source.customField;
        }

        internal override BXSchemeFieldBase Clone(BXAssignField[] assignTo)
        {
            var field = new BXCustomPropertySetTableField(this);
            field.AssignTo.Clear();

            if (assignTo != null && assignTo.Length > 0)
                field.AssignTo.AddRange(assignTo);

            return field;
        }
        #endregion


        #region Properties
        public BXCustomField CustomField
        {
            get { return customField; }
            // Private setter, so each public constructor must supply a non-null custom field.
            private set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                customField = value;
            }
        }
        /// <summary>
        /// Read once from the custom field's OwnerEntityId and cached; for example, an owner id X
        /// yields the table name b_ctm_X.
        /// </summary>
        public string EntityId { get { return entityId ?? (entityId = customField.OwnerEntityId); } }
        internal string MultipleCustomPropertyTableName { get { return multipleCustomPropertyTableName ?? (multipleCustomPropertyTableName = "b_ctm_" + EntityId); } }
        internal string MultipleCustomPropertyColumnName
        {
            get
            {
                if (multipleCustomPropertyColumnName != null)
                    return multipleCustomPropertyColumnName;

                // Resolved once and cached. An unknown custom type id falls back to the Value
                // column.
                var baseType = BXCustomTypeManager.GetCustomType(customField.CustomTypeId);
                if (baseType == null)
                {
                    multipleCustomPropertyColumnName = "Value";
                }
                else
                {
                    // Int maps to ValueInt, Float to ValueDouble and DateTime to ValueDate, and
                    // every other SQL type maps to Value.
                    switch (baseType.DbType)
                    {
                        case SqlDbType.Int:
                            multipleCustomPropertyColumnName = "ValueInt";
                            break;
                        case SqlDbType.Float:
                            multipleCustomPropertyColumnName = "ValueDouble";
                            break;
                        case SqlDbType.DateTime:
                            multipleCustomPropertyColumnName = "ValueDate";
                            break;
                        default:
                            multipleCustomPropertyColumnName = "Value";
                            break;
                    }
                }
                return multipleCustomPropertyColumnName;
            }
        }
        #endregion
    }
}
