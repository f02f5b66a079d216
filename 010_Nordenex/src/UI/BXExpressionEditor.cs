using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Редактор выражений.
	/// </summary>
	internal class BXExpressionEditor : System.Web.UI.Control, System.Web.UI.INamingContainer, System.Web.UI.IAttributeAccessor
	{
		#region private HtmlInputText _prefix
		private HtmlInputText _prefix;
		#endregion
		#region private HtmlInputText _expression
		private HtmlInputText _expression;
		#endregion

		#region protected override void CreateChildControls()
		/// <summary>
		/// Создаёт дочерние элементы.
		/// </summary>
		protected override void CreateChildControls()
		{
			// Clearing first means a repeated call leaves exactly the two inputs, never
			// duplicates.
			if (this.Controls.Count > 0)
				this.Controls.Clear();

			//Префикс
			this._prefix = new HtmlInputText();
			// Short fixed IDs; the naming container makes UniqueID unique per editor, and LoadData
			// looks values up by that UniqueID.
			this._prefix.ID = "Pref";
			this.Controls.Add(this._prefix);

			//Выражение
			this._expression = new HtmlInputText();
			this._expression.ID = "Exp";
			this.Controls.Add(this._expression);
		}
		#endregion

		#region public string PrefixText
		/// <summary>
		/// Префикс выражения.
		/// </summary>
		public string PrefixText
		{
			get
			{
				this.EnsureChildControls();
				// EnsureChildControls runs first, so the property works before the control tree is
				// built.
				return this._prefix.Value;
			}
			set
			{
				this.EnsureChildControls();
				this._prefix.Value = value;
			}
		}
		#endregion

		#region public string DefaultPrefixCssClass
		/// <summary>
		/// Css-класс префикса по умолчанию.
		/// </summary>
		public string DefaultPrefixCssClass
		{
			get
			{
				return "bx-expressionEditor-prefix";
			}
		}
		#endregion

		#region public string PrefixCssClass
		/// <summary>
		/// Css-класс префикса.
		/// </summary>
		public string PrefixCssClass
		{
			get
			{
				// Like the text properties, this calls EnsureChildControls before reading _prefix.
				this.EnsureChildControls();
				string value = this._prefix.Attributes["class"];
				return value ?? string.Empty;
			}
			set
			{
				this.EnsureChildControls();
				this._prefix.Attributes["class"] = value;
			}
		}
		#endregion

		#region public string ExpressionText
		/// <summary>
		/// Выражение.
		/// </summary>
		public string ExpressionText
		{
			get
			{
				this.EnsureChildControls();
				return this._expression.Value;
			}
			set
			{
				this.EnsureChildControls();
				this._expression.Value = value;
			}
		}
		#endregion

		#region public string ExpressionCssClass
		/// <summary>
		/// Css-класс выражения.
		/// </summary>
		public string ExpressionCssClass
		{
			get
			{
				this.EnsureChildControls();
				string value = this._expression.Attributes["class"];
				return value ?? string.Empty;
			}
			set
			{
				this.EnsureChildControls();
				this._expression.Attributes["class"] = value;
			}
		}
		#endregion

		#region public string DefaultExpressionCssClass
		/// <summary>
		/// Css-класс выражения по умолчанию.
		/// </summary>
		public string DefaultExpressionCssClass
		{
			get
			{
				return "bx-expressionEditor-expression";
			}
		}
		#endregion

		#region public string DelimiterCssClass
		/// <summary>
		/// Css-класс разделителя.
		/// </summary>
		public string DelimiterCssClass
		{
			get
			{
				return this._delimiterCssClass;
			}
			set
			{
				this._delimiterCssClass = value;
			}
		}
		#endregion
		#region private string _delimiterCssClass
		private string _delimiterCssClass = string.Empty;
		#endregion

		#region public string DefaultDelimiterCssClass
		/// <summary>
		/// Css-класс разделителя по умолчанию.
		/// </summary>
		public string DefaultDelimiterCssClass
		{
			get
			{
				return "bx-expressionEditor-delimiter";
			}
		}
		#endregion

		#region public bool DisplayExpressionTags
		/// <summary>
		/// Видимость тегов выражения.
		/// </summary>
		public bool DisplayExpressionTags
		{
			get
			{
				return this._displayExpressionTags;
			}
			set
			{
				this._displayExpressionTags = value;
			}
		}
		#endregion
		#region private bool _displayExpressionTags
		private bool _displayExpressionTags = true;
		#endregion

		#region public bool DisplayDelimiter
		/// <summary>
		/// Видимость разделителя.
		/// </summary>
		public bool DisplayDelimiter
		{
			get
			{
				return this._displayDelimiter;
			}
			set
			{
				this._displayDelimiter = value;
			}
		}
		#endregion
		#region private bool _displayDelimiter
		private bool _displayDelimiter = true;
		#endregion

		#region public string CssClass
		/// <summary>
		/// Css-класс.
		/// </summary>
		public string CssClass
		{
			get
			{
				return this._cssClass;
			}
			set
			{
				this._cssClass = value;
			}
		}
		#endregion
		#region private string _cssClass
		private string _cssClass = string.Empty;
		#endregion

		#region public AttributeCollection Attributes
		/// <summary>
		/// Коллекция дополнительных атрибутов.
		/// </summary>
		public AttributeCollection Attributes
		{
			get
			{
				if (this._attributes == null)
				{
					if (this._attributeStorage == null)
					{
						// The StateBag is created with case-insensitive keys, matching how HTML
						// treats attribute names.
						this._attributeStorage = new StateBag(true);
						// A bag created after view-state tracking has begun must start tracking
						// itself, or attribute changes would not persist across postbacks.
						if (this.IsTrackingViewState)
							((IStateManager)(this._attributeStorage)).TrackViewState();
					}
					this._attributes = new AttributeCollection(this._attributeStorage);
				}
				return this._attributes;
			}
		}
		#endregion
		#region private AttributeCollection _attributes
		private AttributeCollection _attributes;
		#endregion
		#region private StateBag _attributeStorage
		private StateBag _attributeStorage;
		#endregion


		#region string IAttributeAccessor.GetAttribute(string key)
		/// <summary>
		/// Возвращает дополнительный атрибут по имени.
		/// </summary>
		/// <param name="key">Имя атрибута.</param>
		/// <returns>Значение атрибута.</returns>
		string IAttributeAccessor.GetAttribute(string key)
		{
			// Reading does not create the storage; an editor never given an attribute answers
			// null.
			if (this._attributeStorage == null)
				return null;
			return (string)this._attributeStorage[key];
		}
		#endregion

		#region void IAttributeAccessor.SetAttribute(string key, string value)
		/// <summary>
		/// Определяет дополнительный атрибут.
		/// </summary>
		/// <param name="key">Имя атрибута.</param>
		/// <param name="value">Значение атрибута.</param>
		void IAttributeAccessor.SetAttribute(string key, string value)
		{
			this.Attributes[key] = value;
		}
		#endregion


		#region protected override void Render(HtmlTextWriter writer)
		/// <summary>
		/// Создает HTML разметку компонента.
		/// </summary>
		/// <param name="writer">Алгоритм визуализации HTML-кода на клиенте.</param>
		protected override void Render(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			this.EnsureChildControls();

			//Корневой тег
			writer.WriteBeginTag("span");
			// The root span carries ClientID so client script can address the whole editor.
			writer.WriteAttribute("id", System.Web.HttpUtility.HtmlAttributeEncode(this.ClientID));

			if (!string.IsNullOrEmpty(this._cssClass))
				writer.WriteAttribute("class", this._cssClass);

			this.Attributes.Render(writer);

			writer.Write(HtmlTextWriter.TagRightChar);

			//Начальный тег выражения
			if (this._displayExpressionTags)
			{
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				// The tags are HTML-encoded so the visible text reads as an expression wrapper and
				// is not parsed as markup.
				writer.Write(HttpUtility.HtmlEncode("<%$ "));
				writer.RenderEndTag();
			}

			// The default class is written into the child's attributes at render time, so after
			// rendering PrefixCssClass returns the default, not an empty string.
			if (String.IsNullOrEmpty(this._prefix.Attributes["class"]))
				this._prefix.Attributes["class"] = this.DefaultPrefixCssClass;
			this._prefix.RenderControl(writer);

			//Разделитель
			if (this._displayDelimiter)
			{
				writer.WriteBeginTag("label");
				// A delimiter class that is null or empty falls back to the default.
				writer.WriteAttribute("class", !string.IsNullOrEmpty(this._delimiterCssClass) ? this._delimiterCssClass : this.DefaultDelimiterCssClass);
				writer.Write(HtmlTextWriter.TagRightChar);
				writer.Write(":");
				writer.WriteEndTag("label");
			}

			if (String.IsNullOrEmpty(this._expression.Attributes["class"]))
				this._expression.Attributes["class"] = this.DefaultExpressionCssClass;
			this._expression.RenderControl(writer);

			//Конечный тег выражения
			if (this._displayExpressionTags)
			{
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				writer.Write(HttpUtility.HtmlEncode(" %>"));
				writer.RenderEndTag();
			}

			//Корневой тег
			writer.WriteEndTag("span");
		}
		#endregion

		#region public string GetExpressionText()
		/// <summary>
		/// Формирует выражение.
		/// </summary>
		/// <returns>Cтрока содержащая выражение.</returns>
		public string GetExpressionText()
		{
			// The editor's own values are passed to the helper with the last argument false.
			return BXDynamicExpressionHelper.GetExpressionText(this.PrefixText, this.ExpressionText, false);
		}
		#endregion

		#region public bool ParseExpressionText(string text, bool decode)
		/// <summary>
		/// Разбор выражения и загрузка его в редактор выражений.
		/// </summary>
		/// <param name="text">Редактируемое выражение.</param>
		/// <param name="decode">Признак необходимости использовать кодирование параметров в выражении.</param>
		/// <returns>Значение <see langword="true" /> если выражение успешно разобрано, в противном случае <see langword="false" />.</returns>
		public bool ParseExpressionText(string text, bool decode)
		{
			string prefix;
			string expression;
			bool success = BXDynamicExpressionHelper.ParseExpressionText(text, decode, out prefix, out expression);
			// Fields are overwritten even on failure, with whatever the helper returned through
			// out.
			this.PrefixText = prefix;
			this.ExpressionText = expression;
			return success;
		}
		#endregion

		#region public bool LoadData(BXParamsBag<string> paramsBag)
		/// <summary>
		/// Загружает редактируемое значение.
		/// </summary>
		/// <param name="paramsBag">Словарь, в котором в качестве ключа выступает свойство UniqueID соответствующего элемента управления.</param>
		/// <returns>Значение <see langword="true" /> в случае если выр. отражает информацию, значение <see langword="false" /> если оно осталось без изменния.</returns>
		public bool LoadData(Nordenex.DataTypes.BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
				throw new ArgumentNullException("paramsBag");

			this.EnsureChildControls();

			bool reloaded = false;

			//Префикс выр.
			string prefix = paramsBag[this._prefix.UniqueID];
			// Only a value that differs from the current one changes the field and counts as a
			// reload.
			if (!string.Equals(prefix, this.PrefixText))
			{
				this.PrefixText = prefix;
				reloaded = true;
			}

			//Выражение
			string expression = paramsBag[this._expression.UniqueID];
			if (!string.Equals(expression, this.ExpressionText))
			{
				this.ExpressionText = expression;
				// The result is true if either the prefix or the expression changed.
				if (!reloaded)
					reloaded = true;
			}

			return reloaded;
		}
		#endregion
	}
}
