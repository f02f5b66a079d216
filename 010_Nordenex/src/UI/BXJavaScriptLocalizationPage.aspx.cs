/*
 * Serves a page's localized messages as a JavaScript object literal, optionally assigned to a
 * named variable. Render picks the .lang file for the page path under the requested language. It
 * falls back to the default locale when that language is missing, invalid or yields no messages.
 * Each key and value is escaped and written as a quoted pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	public class BXJavaScriptLocalizationPage : System.Web.UI.Page
	{
		/// <summary>
		/// Accepts letters only, so an id such as "en" passes, while one containing dots or slashes
		/// never reaches the file path.
		/// </summary>
		private static readonly Regex langValidation = new Regex(@"^[a-z]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		private string javaScriptVariable;

		public string JavaScriptVariable
		{
			get
			{
				return this.javaScriptVariable;
			}
			set
			{
				this.javaScriptVariable = value;
			}
		}

		private string languageId;

		public string LanguageId
		{
			get
			{
				return this.languageId;
			}
			set
			{
				this.languageId = value;
			}
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			this.Response.ContentType = "text/javascript";
			this.EnableViewState = false;
		}

		protected override void Render(HtmlTextWriter writer)
		{
			//Выбор языка исходя из переменной LangId
			BXResourceFile langMessages = null;
			string possiblyLangId = this.LanguageId;
			if (!String.IsNullOrEmpty(possiblyLangId))
			{
				possiblyLangId = possiblyLangId.Trim();
				if (langValidation.IsMatch(possiblyLangId))
					langMessages = new BXResourceFile(MapPath(string.Format("~/nordenex/lang/{0}{1}.lang", possiblyLangId, this.AppRelativeVirtualPath.Replace("~/nordenex", ""))));
			}
			//Если файл не был инициализирован выборов прошлого блока, то подгружаем язык по умолчанию
			if (langMessages == null || langMessages.Count == 0)
				langMessages = new BXResourceFile(MapPath(string.Format("~/nordenex/lang/{0}{1}.lang", BXLoc.DefaultLocale, this.AppRelativeVirtualPath.Replace("~/nordenex", ""))));

			if (!string.IsNullOrEmpty(JavaScriptVariable))
			{
				writer.Write(JavaScriptVariable);
				writer.WriteLine(" = ");
			}
			bool isFirstRow = true;
			writer.WriteLine("{");
			foreach (KeyValuePair<string, string> x in langMessages)
			{
				// A comma goes before every pair except the first, so the literal has no trailing
				// comma.
				if (!isFirstRow)
				{
					writer.WriteLine(",");
				}
				else
				{
					isFirstRow = false;
				}
				writer.Write("\t'{0}': '{1}'", BXJSUtility.Encode(x.Key), BXJSUtility.Encode(x.Value));
			}
			writer.WriteLine();
			writer.Write("}");
			// The semicolon is written only when a variable is assigned; without a name the output
			// is a bare object literal.
			if (!string.IsNullOrEmpty(JavaScriptVariable))
			{
				writer.Write(";");//Ставим ";" переменная определяется  javascript присвоением
			}
		}
	}
}
