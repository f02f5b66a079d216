/*
 * Renders a dialog description in one of two layouts, chosen by ClientType when the control
 * renders. The jsPopup layout is a one-row table with an optional icon cell and a text cell. The
 * WindowManager9 layout is a plain div with the texts only. Both share RenderTexts, which writes
 * the title, the content, each paragraph and the notes, in that order, as raw HTML and skips empty
 * ones. Every setter turns null into an empty value, so rendering never meets a null string or
 * array.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Стандартное описание диалога: пиктограмма, заголовок, текст, примечания и параграфы.</para>
	/// <para>Title, Content, AdditionalNotes и параграфы выводятся как HTML (параграфы ошибок уже содержат разметку).</para>
	/// </summary>
	public class BXDialogStandardDescription : Control
	{
		private string _iconClass = string.Empty;
		private string _iconImageUrl = string.Empty;
		private string[] _paragraphs = new string[0];
		private string _title = string.Empty;
		private string _content = string.Empty;
		private string _additionalNotes = string.Empty;
		/// <summary>
		/// Any value other than jsPopup and WindowManager9 makes Render throw.
		/// </summary>
		private BXPageAsDialogClientType _clientType = BXPageAsDialogClientType.jsPopup;

		public BXDialogStandardDescription()
		{
		}

		public BXDialogStandardDescription(string iconClass, string iconImageUrl, string[] paragraphs)
		{
			this._iconClass = iconClass ?? string.Empty;
			this._iconImageUrl = iconImageUrl ?? string.Empty;
			// Goes through the setter, so a null array becomes an empty one.
			this.Paragraphs = paragraphs;
		}

		public BXPageAsDialogClientType ClientType
		{
			get { return this._clientType; }
			set { this._clientType = value; }
		}

		public string[] Paragraphs
		{
			get { return this._paragraphs; }
			set { this._paragraphs = value ?? new string[0]; }
		}

		public string Title
		{
			get { return this._title; }
			set { this._title = value ?? string.Empty; }
		}

		public string Content
		{
			get { return this._content; }
			set { this._content = value ?? string.Empty; }
		}

		public string AdditionalNotes
		{
			get { return this._additionalNotes; }
			set { this._additionalNotes = value ?? string.Empty; }
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The layout is picked at render time, so ClientType may change up to then.
			if (this._clientType == BXPageAsDialogClientType.jsPopup)
				this.RenderJsPopup(writer);
			else if (this._clientType == BXPageAsDialogClientType.WindowManager9)
				this.RenderWindowManager(writer);
			else
				throw new NotSupportedException(string.Format("BXPageAsDialogClientType:{0} is unknown in current context!", this._clientType.ToString("G")));
		}

		/// <summary>
		/// Table with the icon on the left and the texts on the right.
		/// </summary>
		private void RenderJsPopup(HtmlTextWriter writer)
		{
			// AddAttribute collects attributes for the next RenderBeginTag, so each attribute set
			// must come directly before its tag.
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);

			// The icon cell is left out when neither a class nor a URL is set, so the text cell
			// then takes the whole row.
			if (!string.IsNullOrEmpty(this._iconClass) || !string.IsNullOrEmpty(this._iconImageUrl))
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description-icon");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				// When both are set, the image URL wins and the class is not used.
				if (!string.IsNullOrEmpty(this._iconImageUrl))
				{
					// ResolveClientUrl turns a "~/"-relative path into one the browser can load
					// from this page.
					writer.AddAttribute(HtmlTextWriterAttribute.Src, this.ResolveClientUrl(this._iconImageUrl));
					writer.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
					writer.RenderBeginTag(HtmlTextWriterTag.Img);
					// Closes the img; the next RenderEndTag closes the icon cell.
					writer.RenderEndTag();
				}
				else
				{
					writer.AddAttribute(HtmlTextWriterAttribute.Class, this._iconClass);
					writer.RenderBeginTag(HtmlTextWriterTag.Div);
					writer.RenderEndTag();
				}
				writer.RenderEndTag();
			}

			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description-text");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			this.RenderTexts(writer);
			writer.RenderEndTag();

			// Closes the row, then the table.
			writer.RenderEndTag();
			writer.RenderEndTag();
		}

		/// <summary>
		/// The icon goes into its own sections for this client, so only the texts are written.
		/// </summary>
		private void RenderWindowManager(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			this.RenderTexts(writer);
			writer.RenderEndTag();
		}

		private void RenderTexts(HtmlTextWriter writer)
		{
			if (!string.IsNullOrEmpty(this._title))
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description-title");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.Write(this._title);
				writer.RenderEndTag();
			}
			if (!string.IsNullOrEmpty(this._content))
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description-content");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.Write(this._content);
				writer.RenderEndTag();
			}
			// Null and empty entries are skipped. For example, {"a", "", null, "b"} gives two p
			// elements.
			foreach (string paragraph in this._paragraphs)
			{
				if (string.IsNullOrEmpty(paragraph))
					continue;
				writer.RenderBeginTag(HtmlTextWriterTag.P);
				writer.Write(paragraph);
				writer.RenderEndTag();
			}
			if (!string.IsNullOrEmpty(this._additionalNotes))
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description-notes");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.Write(this._additionalNotes);
				writer.RenderEndTag();
			}
		}
	}
}
