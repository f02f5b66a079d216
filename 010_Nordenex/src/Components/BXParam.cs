/*
 * Holds one editable component parameter: its title, editor type, default and selected values,
 * allowed choices, category, visibility and optional client-side action. Changing SelectedValue to
 * a different string marks the parameter dirty. The constructors chain to the five-argument one,
 * which sets up all state and then clears the dirty flag.
 */
using System;
using System.Collections.Generic;
using Nordenex;
using Nordenex.UI;
using System.Drawing;

namespace Nordenex.Components
{
	public class BXParam : IBXChangeable
	{
        /// <summary>
        /// Set by the SelectedValue setter or directly through IsDirty; nothing else in this class
        /// changes it after construction.
        /// </summary>
        bool isDirty;

		private String title;
		private String selectedValue;
        private Boolean refreshdirty;
        private String value; 
        /// <summary>
        /// Replaced by the constructor with its own list, so the initializer only matters until the
        /// constructor body runs.
        /// </summary>
        private List<BXParamValue> values = new List<BXParamValue>();
        private BXParamType type = BXParamType.Text;
        private BXCategory category;

        private Boolean _visible = true;

        #region ctor

        public BXParam(String title, BXParamType type, String value, BXCategory category, IEnumerable<BXParamValue> possibleValues)
		{
            this.category = category;
            // A null title leaves the field null, the same as assigning it.
            if (title != null)
                this.Title = title;
            this.Type = type;
            // Assigning through the property may set isDirty, because null differs from any
            // non-null value; the reset at the end of the constructor undoes that.
            this.SelectedValue = value;
            this.value = value;

            // The supplied choices are copied into a new list, so later changes to the caller's
            // collection do not affect this parameter. A null argument gives an empty list.
            if (possibleValues == null)
                this.Values = new List<BXParamValue>();
            else
            this.Values = new List<BXParamValue>(possibleValues);
			      
            // Must stay after every property assignment above so that a freshly built parameter
            // starts clean.
            isDirty = false;
		}

        public BXParam(String title, BXParamType type, String value, BXCategory category)
            : this(title, type, value, category, null)
        {
        }

        #endregion

        #region IBXChangeable Members

        public Boolean IsDirty
        {
            get { return isDirty; }
            set
            {
                // Only a change is stored; assigning the current value is a no-op.
                if (isDirty != value)
                {
                    isDirty = value;
                }
            }
        }

        #endregion

        public String Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// Backed by the same field the constructor fills with the initial value. Changing it later
        /// does not touch SelectedValue or the dirty flag.
        /// </summary>
        public String DefaultValue
        {
            get { return value; }
            set { this.value = value; }
        }

        public String SelectedValue
        {
            get { return selectedValue; }
            set
            {
                // мы сменили значение, это м.б. важно!
                if (!String.Equals(selectedValue, value))
                    isDirty = true;

                selectedValue = value;
            }
        }
        
        public Boolean RefreshOnDirty
        {
            get { return refreshdirty; }
            set { refreshdirty = value; }
        }

        /// <summary>
        /// Returns the live list, so callers can add or remove choices in place without affecting
        /// the dirty flag.
        /// </summary>
        public List<BXParamValue> Values
        {
            get { return values; }
            set { values = value; }
        }

		public BXParamType Type
		{
			get { return type; }
			set { type = value; }
		}        

        /// <summary>
        /// Read-only; it can only be set through a constructor.
        /// </summary>
        public BXCategory Category
        {
            get { return category; }
        }

        public Boolean Visible
        {
            get { return _visible; }
            set { _visible = value; }
        }

        private Nordenex.Components.Editor.ParamClientSideAction _clientSideAction = null;
        public Nordenex.Components.Editor.ParamClientSideAction ClientSideAction
        {
            get { return _clientSideAction; }
            set { _clientSideAction = value; }
        }

        /// <summary>
        /// Runs the full five-argument setup first, then attaches the client-side action, so the
        /// dirty flag is already cleared when this body runs.
        /// </summary>
        public BXParam(string title, BXParamType type, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues, Nordenex.Components.Editor.ParamClientSideAction clientSideAction)
            : this(title, type, value, category, possibleValues)
        {
            _clientSideAction = clientSideAction;
        }

        [Obsolete("this method does nothing")]
        public void AdjustPresentation(BXComponent component)
        {
        }
	}

    /// <summary>
    /// <para xml:lang="ru">Представляет параметр компонента, хранящий цвет.</para>
    /// <para xml:lang="en">Represents a component parameter with the color value.</para>
    /// </summary>
    public class BXParamColor : BXParam
	{
		/// <summary>
		/// <para xml:lang="ru">Конструктор класса.</para>
		/// <para xml:lang="en">Class contructor.</para>
		/// </summary>
		/// <param name="title">
		/// <para xml:lang="ru">Заголовок параметра.</para>
		/// <para xml:lang="en">Parameter title.</para>
		/// </param>
		/// <param name="value">
		/// <para xml:lang="ru">Значение цвета.</para>
		/// <para xml:lang="en">The color value.</para>
		/// </param>
		/// <param name="category">
		/// <para xml:lang="ru">Категория параметра.</para>
		/// <para xml:lang="en">The parameter category.</para>
		/// </param>
		public BXParamColor(String title, Color value, BXCategory category)
            : base(title, BXParamType.Text, value == Color.Empty ? String.Empty : ColorTranslator.ToHtml(value), category, null)
		{ }
	}
}
