using System;
using System.Collections;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.UI
{
	/// <summary>
	/// Базовый класс элемента фильтра администаривного раздела.
	/// </summary>
	[ToolboxItem(false)]
	[ParseChildren(true)]
	[PersistChildren(false)]
	public abstract class BXAdminFilterBaseItem : Control
	{
		/// <summary>
		/// Варианты поведения видимости элемента в публичном разделе
		/// </summary>
		public enum VisibilityMode
		{
			/// <summary>
			/// Настраиваемый элемент. Вначале, по умолчанию, скрыт. Пользователи может отобразить для изменения и скрыть обратно.
			/// </summary>
			StartHidden,
			/// <summary>
			/// Настраиваемый элемент. Вначале, по умолчанию, виден. Пользователи может отобразить для изменения и скрыть обратно.
			/// </summary>
			StartVisible,
			/// <summary>
			/// Всегда виден. Пользователь не может его отобразить или скрыть.
			/// </summary>
			AlwaysVisible
		}

		private string text = string.Empty;

		[DefaultValue(""), PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Category("Appearance")]
		public string Text
		{
			get { return this.text; }
			set { this.text = value; }
		}

		private VisibilityMode visibility;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[PersistenceMode(PersistenceMode.Attribute), Category("Appearance")]
		[DefaultValue(VisibilityMode.StartHidden)]
		public VisibilityMode Visibility
		{
			get { return this.visibility; }
			set { this.visibility = value; }
		}

		#region Методы производного класса

		/// <summary>
		/// Each derived item returns its conditions for the list query; an empty array means the
		/// item adds no restriction.
		/// </summary>
		public abstract BXFormFilterItem[] BuildFilter();

		public abstract void Reset();

		/// <summary>
		/// Инициализация базовым классом свойства Value. Как правило, производным классом имплементируется конкретыного типа свойство Value='.
		/// </summary>
		public abstract bool InitValue();

		/// <summary>
		/// State must round-trip through LoadState so the item can restore its value later.
		/// </summary>
		public abstract IDictionary SaveState();

		public abstract void LoadState(IDictionary state);

		#endregion

		/// <summary>
		/// Row, cell, anchor, hidden field and menu item built for this item by the hosting filter;
		/// they stay null until that host creates them.
		/// </summary>
		internal TableRow containerRow;
		internal TableRow delimiterRow;
		internal TableCell textCell;
		internal TableCell containerCell;
		internal HtmlAnchor hiderAnchor;
		internal HiddenField visibleField;
		internal BXPopupMenuItem menuItem;

		/// <summary>
		/// Turns one raw string into at most one typed filter condition. When the value cannot be
		/// parsed as the requested type, or the type is not listed, the result is an empty array
		/// rather than an exception, so an invalid entry simply drops the condition.
		/// </summary>
		protected static BXFormFilterItem[] BuildSingleValueFilter(string key, string value, BXSqlFilterOperators op, BXAdminFilterValueType type)
		{
			switch (type)
			{
				case BXAdminFilterValueType.String:
					return new BXFormFilterItem[]
					{
						new BXFormFilterItem(key, value, op)
					};
				case BXAdminFilterValueType.Integer:
					int intValue;
					// Parsing uses the current culture, so for Float and DateTime the accepted
					// separators and date order follow the request culture; for example "1,5"
					// parses as 1.5 only where comma is the decimal separator.
					if (Int32.TryParse(value, out intValue))
					{
						return new BXFormFilterItem[]
						{
							new BXFormFilterItem(key, intValue, op)
						};
					}
					break;
				case BXAdminFilterValueType.Float:
					double floatValue;
					if (Double.TryParse(value, out floatValue))
					{
						return new BXFormFilterItem[]
						{
							new BXFormFilterItem(key, floatValue, op)
						};
					}
					break;
				case BXAdminFilterValueType.Boolean:
					bool boolValue;
					// Boolean.TryParse accepts only "True" or "False" in any letter case; "1" or
					// "yes" yields no condition.
					if (Boolean.TryParse(value, out boolValue))
					{
						return new BXFormFilterItem[]
						{
							new BXFormFilterItem(key, boolValue, op)
						};
					}
					break;
				case BXAdminFilterValueType.DateTime:
					DateTime dtValue;
					if (DateTime.TryParse(value, out dtValue))
					{
						return new BXFormFilterItem[]
						{
							new BXFormFilterItem(key, dtValue, op)
						};
					}
					break;
			}
			return new BXFormFilterItem[0];
		}
	}
}
