/*
 * A grid column that shows or edits one custom field. In edit or insert rows with in-list editing,
 * the cell gets the custom type's edit control. Multiple clonable fields instead get a
 * multiplicator user control, placed in an UpdatePanel when the page has a ScriptManager. Other
 * data cells take text. On data binding the value is resolved by trying a supplied value
 * extractor, then the row item as an entity, then a property descriptor on the row item.
 * Extraction saves the edit control into a fresh property collection and copies the field's entry
 * into the values dictionary.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
    public class BXCustomFieldDataField : DataControlField
    {
        /// <summary>
        /// Data field name that makes BindCustomProperty skip the property lookup and reuse
        /// whatever descriptor boundField already holds.
        /// </summary>
        const string ThisExpression = "!";

        /// <summary>
        /// Kept across bindings and set only when DataFieldName is not "!". With "!" from the start
        /// it stays null and BindCustomProperty returns false.
        /// </summary>
        private PropertyDescriptor boundField;

        public String DataFieldName { get; set; }
        public BXCustomField CustomField { get; set; }
        public BXCustomFieldDataFieldValueExtractor ValueExtractor { get; set; }

        /// <summary>
        /// DataFieldName and CustomField are copied but ValueExtractor is not. A copied column
        /// therefore binds through the entity or property paths.
        /// </summary>
        protected override void CopyProperties(DataControlField newField)
        {
            base.CopyProperties(newField);

            BXCustomFieldDataField field = (BXCustomFieldDataField)newField;
            field.DataFieldName = DataFieldName;
            field.CustomField = CustomField;
        }

        protected override DataControlField CreateField()
        {
            return new BXCustomFieldDataField();
        }

        public override void ExtractValuesFromCell(IOrderedDictionary dictionary, DataControlFieldCell cell,
            DataControlRowState rowState, Boolean includeReadOnly)
        {
            object value = null;

            // Insert rows are skipped when the column is hidden on insert. All other rows read the
            // first control in the cell.
            if ((rowState & DataControlRowState.Insert) == 0 || InsertVisible)
            {
                if (cell.Controls.Count > 0)
                {
                    Control control = cell.Controls[0];
                    // Inside an UpdatePanel the edit control is the panel's first child if that
                    // implements IBXCustomTypeEdit. Otherwise it is that child's own first child.
                    if (control is UpdatePanel)
                    {
                        control = control.Controls[0];

                        if (!(control is IBXCustomTypeEdit))
                        {
                            control = control.Controls[0];
                        }
                    }
                    BXCustomPropertyCollection properties = new BXCustomPropertyCollection();
                    ((IBXCustomTypeEdit)control).Save(properties);
                    // The control writes all of its values into a new collection, and only the
                    // entry under the custom field's name is taken. A null entry leaves the
                    // dictionary untouched.
                    value = properties[CustomField.Name];
                }

                if (value != null)
                {
                    // The key is DataFieldName, or the custom field's name when DataFieldName is
                    // null or empty.
                    dictionary[String.IsNullOrEmpty(DataFieldName) ? CustomField.Name : DataFieldName] = value;
                }
            }
        }

        public override Boolean Initialize(Boolean sortingEnabled, Control control)
        {
            return base.Initialize(sortingEnabled, control);
        }

        public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType,
            DataControlRowState rowState, Int32 rowIndex)
        {
            String oldText = HeaderText;
            // The header is HTML-encoded only while the base class builds the cell and is restored
            // afterwards. Example: "A&B" renders as "A&amp;B" while HeaderText still reads "A&B".
            HeaderText = HttpUtility.HtmlEncode(HeaderText ?? "");
            base.InitializeCell(cell, cellType, rowState, rowIndex);
            HeaderText = oldText;

            if (cellType == DataControlCellType.DataCell)
            {
                Control control = null;
                Control fieldControl = null;

                // Создается контрол для вывода
                if (CustomField.EditInList && (rowState & (DataControlRowState.Edit | DataControlRowState.Insert)) != 0)
                {
                    // Reached only for in-list editing in edit or insert rows. Read-only rows take
                    // the text branch below.
                    BXCustomType customType = BXCustomTypeManager.GetCustomType(CustomField.CustomTypeId);
                    Control customTypeEditControl;
                    // Multiple clonable fields use the multiplicator user control. All others use
                    // the type's own Edit control.
                    if (CustomField.Multiple && customType.IsClonable)
                    {
                        customTypeEditControl = Control.Page.LoadControl("~/nordenex/controls/Main/CustomFieldMultiplicator.ascx");
                        // An UpdatePanel requires a ScriptManager on the page, so without one the
                        // control is added directly.
                        if (ScriptManager.GetCurrent(Control.Page) != null)
                        {
                            control = new UpdatePanel()
                            {
                                UpdateMode = UpdatePanelUpdateMode.Conditional,
                                ContentTemplateContainer = { Controls = { customTypeEditControl } }
                            };
                        }
                        else
                        {
                            control = customTypeEditControl;
                        }
                    }
                    else
                    {
                        control = customTypeEditControl = customType.Edit;
                    }
                    // Only edit rows hook the edit control to data binding. Insert rows leave it
                    // uninitialized from row data.
                    if (CustomField != null && (rowState & DataControlRowState.Edit) != 0)
                    {
                        fieldControl = customTypeEditControl;
                    }
                }
                else if (CustomField != null)
                {
                    // Read-only cells bind the TableCell itself, whose Text is set in
                    // OnDataBindField.
                    fieldControl = cell;
                }

                if (control != null)
                {
                    cell.Controls.Add(control);
                }

                // Hidden columns register no handler, so their cells are never filled.
                if (fieldControl != null && Visible)
                {
                    fieldControl.DataBinding += new EventHandler(OnDataBindField);
                }
            }
        }

        /// <summary>
        /// Gets the row item from the naming container. The binders run in order and the first that
        /// returns true wins. If none succeeds, a TableCell shows "&amp;nbsp;" and an edit control
        /// is left as it is.
        /// </summary>
        private void OnDataBindField(object sender, EventArgs e)
        {
            Control control = (Control)sender;
            object data = DataBinder.GetDataItem(control.NamingContainer);
            String text;

            if (DesignMode)
            {
                // Design mode shows a placeholder instead of touching row data.
                text = "###";
            }
            else
            {
                if (BindValue(data, control) || BindEntity(data, control) || BindCustomProperty(data, control)) return;
                text = "";
            }

            if (control is TableCell)
            {
                if (text.Length == 0)
                    text = "&nbsp;";

                ((TableCell)control).Text = text;
            }
        }

        /// <summary>
        /// Returns false only without an extractor or custom field. Otherwise it claims the binding
        /// even for a control that is neither a cell nor an editor, so later binders never run.
        /// </summary>
        private Boolean BindValue(object data, Control control)
        {
            if (ValueExtractor == null || CustomField == null) return false;

            String fieldName = DataFieldName;

            if (String.IsNullOrEmpty(DataFieldName))
            {
                fieldName = CustomField.Name;
            }

            // The extractor receives the row item and the resolved field name. A null result
            // renders as "&nbsp;" or initializes the editor with null.
            BXCustomProperty customProperty = ValueExtractor(data, fieldName);

            TableCell ctrlCell = control as TableCell;
            if (ctrlCell != null)
            {
                String text = customProperty != null ? customProperty.ToHtml("", "<br/>") : "";

                if (String.IsNullOrEmpty(text)) text = "&nbsp;";

                ctrlCell.Text = text;

                return true;
            }

            IBXCustomTypeEdit typeEdit = control as IBXCustomTypeEdit;
            if (typeEdit != null)
            {
                typeEdit.Initialize(CustomField, customProperty);
                return true;
            }

            return true;
        }

        private Boolean BindCustomProperty(object data, Control control)
        {
            if (DataFieldName != ThisExpression)
            {
                // Обычный
                PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(data);
                // The case-insensitive property search means "Title" matches a property named
                // title. An unknown name throws rather than falling through.
                boundField = properties.Find(DataFieldName, true);
                if (boundField == null)
                {
                    throw new InvalidOperationException("Unable to bind field: " + DataFieldName);
                }
            }

            BXCustomProperty fieldValue;
            // Null here only when the name is "!" and no earlier binding stored a descriptor.
            if (boundField == null) return false;
            object value = boundField.GetValue(data);

            // A null property value renders empty. A non-null value of any other type returns
            // false and leaves the cell to the blank "&nbsp;" fallback.
            if (value == null)
            {
                fieldValue = null;
            }
            else
            {
                fieldValue = boundField.GetValue(data) as BXCustomProperty;

                if (fieldValue == null) return false;
            }

            TableCell ctrlCell = control as TableCell;
            if (ctrlCell != null)
            {
                String text = fieldValue != null ? fieldValue.ToHtml("", "<br/>") : "";

                if (String.IsNullOrEmpty(text)) text = "&nbsp;";

                ctrlCell.Text = text;

                return true;
            }

            IBXCustomTypeEdit typeEdit = control as IBXCustomTypeEdit;
            if (typeEdit != null)
            {
                typeEdit.Initialize(CustomField, fieldValue);
                return true;
            }

            return true;
        }

        /// <summary>
        /// Applies only when a custom field is set and the row item is a BXEntity. Display text
        /// comes from CustomPublicValues, while editors start from CustomValues, so the two sources
        /// can differ.
        /// </summary>
        private Boolean BindEntity(object data, Control control)
        {
            if (CustomField == null) return false;

            Nordenex.DataLayer.BXEntity entity = data as Nordenex.DataLayer.BXEntity;
            if (entity == null) return false;

            TableCell ctrlCell = control as TableCell;
            if (ctrlCell != null)
            {
                String text = entity.CustomPublicValues.GetHtml(CustomField.Name, "", "<br/>");

                if (String.IsNullOrEmpty(text)) text = "&nbsp;";

                ctrlCell.Text = text;

                return true;
            }

            IBXCustomTypeEdit typeEdit = control as IBXCustomTypeEdit;
            if (typeEdit != null)
            {
                typeEdit.Initialize(CustomField, entity.CustomValues[CustomField.Name]);
                return true;
            }

            return true;
        }

    }
}
