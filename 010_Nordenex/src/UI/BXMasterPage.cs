using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Nordenex.Configuration;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Базовый класс мастер-страниц (шаблонов) сайта.</para>
	/// <para>В режиме правки над основной областью страницы выводится панель с кнопкой правки страницы.</para>
	/// </summary>
	public class BXMasterPage : MasterPage
	{
		private bool? enableMainContentToolbar = null;

		/// <summary>
		/// <para>Идентификаторы областей (ContentPlaceHolder) шаблона.</para>
		/// </summary>
		public string[] GetContentPlaceholders()
		{
			List<string> result = new List<string>();
			foreach (object id in this.ContentPlaceHolders)
				result.Add(Convert.ToString(id));
			return result.ToArray();
		}

		/// <summary>
		/// <para>Выводить ли панель основной области: публичная страница в режиме правки и право на изменение ее файла.</para>
		/// </summary>
		public bool EnableMainContentToolbar()
		{
			if (this.enableMainContentToolbar == null)
			{
				BXPrincipal principal = BXPrincipal.Current;
				this.enableMainContentToolbar = this.Page is BXPublicPage
					&& (BXConfigurationUtility.ShowMode & BXShowMode.Editor) != 0
					&& principal != null
					&& principal.IsCanOperateFile(this.Page.AppRelativeVirtualPath, "WriteExecutable");
			}
			return this.enableMainContentToolbar.Value;
		}

		/// <summary>
		/// <para>Выводит панель основной области; wrapperID — идентификатор элемента, обрамляющего область.</para>
		/// </summary>
		public void RenderMainContentToolbar(HtmlTextWriter writer, string wrapperID)
		{
			string script = string.Format("(new BX.CDialogNet({{ 'content_url':'{0}?path={1}&returnUrl={2}&clientType=WindowManager', 'min_width':'780', 'min_height':'400', 'width':'968', 'height':'604' }})).Show();",
				BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/VisualPageEditor.aspx")),
				BXJSUtility.Encode(HttpUtility.UrlEncode(this.Page.AppRelativeVirtualPath)),
				BXJSUtility.Encode(HttpUtility.UrlEncode(this.Request.RawUrl)));

			writer.AddAttribute(HtmlTextWriterAttribute.Id, wrapperID + "_toolbar");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-content-toolbar");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:void(0)");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-content-toolbar-edit");
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, script + " return false;");
			writer.RenderBeginTag(HtmlTextWriterTag.A);
			writer.WriteEncodedText(BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoText.ModifyPageInVisualEditor"));
			writer.RenderEndTag();
			writer.RenderEndTag();
		}
	}
}
