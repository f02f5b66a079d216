/*
 * Dialog section item holding text. Null becomes the empty string, so Text never returns null, and
 * Render writes the text HTML-encoded.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Текстовый элемент секции диалога. Текст выводится в HTML-кодировке.</para>
	/// </summary>
	public class BXDialogDataItemString : BXDialogDataItemBase
	{
		public BXDialogDataItemString(string text)
			: base(text ?? string.Empty)
		{
		}

		public string Text
		{
			get { return (string)this.Charge; }
		}

		public override void Render(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.Write(HttpUtility.HtmlEncode(this.Text));
		}
	}
}
