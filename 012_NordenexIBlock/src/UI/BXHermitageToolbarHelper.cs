/*
 * Builds a context toolbar of standard infoblock actions from a set of command flags and a
 * settings object whose Data dictionary carries entities, ids, captions and URLs. CreateToolbar
 * first resolves an element id, a section id, the infoblock and its two identifiers from Data,
 * falling back from objects to raw values. It then adds one menu item for each requested flag.
 * Edit and create items open a BX.CDialogNet dialog on an admin edit page. Delete items ask for
 * confirmation, post an event with a CSRF token to the Hermitage handler, and then navigate or
 * reload. Every Data key is optional, so a missing key leaves an empty string in ids and URLs.
 */
using System;
using System.Web;
using System.Xml.XPath;
using _System = System;

using Nordenex.IBlock;
using Nordenex.Services.Text;
using Nordenex.Services.Js;
using Nordenex.Security;
using Nordenex.UI;
using Nordenex.UI.Hermitage;

namespace Nordenex.IBlock.UI
{
	/// <summary>
	/// Класс реализует создание стандарной клиентской панели управления сущностями инфоблоков.
	/// Панель базируется на API <see cref="BXHermitageToolbar"/>, однако создание стандартного
	/// набора кнопок и действий в отдельный класс позволяет расширять набор панелей и добавлять в них
	/// кнопки с идентичными действиями.
	/// </summary>
	public static class BXHermitageToolbarHelper
	{
		/// <summary>
		/// Создает экземпляр <see cref="BXHermitageToolbar"/> и добавляет в него стандартный набор кнопок.
		/// </summary>
		/// <param name="commands">Набор команд, которые необходимо отобразить.</param>
		/// <param name="settings">Параметры панели управления.</param>
		/// <returns>Возвращает созданный и заполненный кнопкам экземпляр <see cref="BXHermitageToolbar"/>.</returns>
		public static BXHermitageToolbar CreateToolbar(BXHermitageMenuCommand commands, BXHermitageToolbarSettings settings)
		{
			// settings is required because the toolbar and every lookup below depend on it.
			if (settings == null)
			{
				throw new _System.ArgumentNullException("settings");
			}

			var toolbar = new BXHermitageToolbar(settings);


			// iblocId ends up holding the infoblock TypeId and feeds type_id in the URLs.
			// iblockLegacyId holds the numeric Id and feeds iblock_id and the create and section
			// item ids.
			var iblocId = String.Empty;
			var iblockLegacyId = String.Empty;

			var elementId = String.Empty;
			var sectionId = String.Empty;

			object value;

			BXIBlockElement element = null;
			// An Element entry that is not a BXIBlockElement becomes null through the as cast and
			// is treated as absent, so the ElementId fallback is used.
			if (settings.Data.TryGetValue("Element", out value))
			{
				element = value as BXIBlockElement;
			}

			if (element != null)
			{
				elementId = element.Id.ToString();
			}
			else
			{
				// Convert.ToString turns any boxed id into text, so an int 42 becomes "42". A
				// missing key gives an empty id.
				elementId = settings.Data.TryGetValue("ElementId", out value) ? Convert.ToString(value) : String.Empty;
			}

			sectionId = settings.Data.TryGetValue("SectionId", out value) ? Convert.ToString(value) : String.Empty;

			
			// The infoblock is looked up in this order: the element's own IBlock, then an IBlock
			// entry in Data, then a lookup by IBlockId, and last only a raw IBlockTypeId.
			var iblock = element != null ? element.IBlock : null;
			if (iblock == null)
			{
				if (settings.Data.TryGetValue("IBlock", out value))
				{
					iblock = value as BXIBlock;
				}
			}

			if (iblock != null)
			{
				iblocId = iblock.TypeId.ToString();
				iblockLegacyId = iblock.Id.ToString();
			}
			else
			{

				if (settings.Data.TryGetValue("IBlockId", out value))
				{
					iblockLegacyId = Convert.ToString(value).ToString();
				}

				int _iblockLegacyId;
				// The lookup runs only for a positive integer. "12" calls GetById(12), while "0"
				// or "abc" skip it but still stay in iblockLegacyId and reach the URLs.
				if (!String.IsNullOrEmpty(iblockLegacyId) && Int32.TryParse(iblockLegacyId, out _iblockLegacyId) && _iblockLegacyId > 0)
				{
					iblock = BXIBlock.GetById(_iblockLegacyId);
				}

				if (iblock != null)
				{
					// When no block object is found, the IBlockTypeId entry supplies type_id as
					// given; without it, type_id stays empty.
					iblocId = iblock.TypeId.ToString();
				}
				else if (settings.Data.TryGetValue("IBlockTypeId", out value))
				{
					iblocId = Convert.ToString(value).ToString();
				}
			}

			// Обработка команды изменения элемента: (свойства, содержание и т.д.)
			if ((commands & BXHermitageMenuCommand.ModifyElement) != 0)
			{
				var changeElementText = settings.Data.TryGetValue("ChangeElement", out value) ? Convert.ToString(value) : String.Empty;

				// Menu item ids include the element id, so different elements on one page get
				// distinct items. With no element, the id ends in an empty suffix.
				var menuItem = toolbar.CreateMenuItem("CATALOGUE_ELEMENT_EDIT_" + elementId);
				menuItem.IconCssClass = "bx-context-toolbar-edit-icon";
				menuItem.Sort = 10;
				// Captions set on the infoblock win over the text passed in Data and are
				// HTML-decoded first. The Data text is used only when no infoblock was resolved.
				menuItem.Text = iblock != null ? BXTextEncoder.HtmlTextEncoder.Decode(iblock.CaptionsInfo.ChangeElement) : changeElementText;
				// Doubled braces are literal braces for String.Format. section_id here is the
				// element's first section or 0, not the SectionId entry.
				menuItem.ClientClickScript = String.Format(
												"(new BX.CDialogNet({{ 'content_url':'{0}?id={1}&iblock_id={2}&type_id={3}&section_id={4}&clientType=WindowManager&mode=dlg', 'adminStyle':true, 'width':'800', 'height':'600', 'resizable':true }})).Show();",
												VirtualPathUtility.ToAbsolute("~/nordenex/admin/IBlockElementEdit.aspx"),
												elementId,
												iblockLegacyId,
												iblocId,
												element != null && element.Sections.Count > 0 ? element.Sections[0].SectionId : 0
											);
			}

			// Обработка команды добавления элемента
			if ((commands & BXHermitageMenuCommand.CreateElement) != 0)
			{
				// Unlike the other entries, a non-string ElementDetailUrl value becomes empty
				// through the as cast instead of being converted.
				var currentPageUrl = settings.Data.TryGetValue("ElementDetailUrl", out value) ? value as String ?? String.Empty : String.Empty;

				var addElementText = settings.Data.TryGetValue("AddElement", out value) ? Convert.ToString(value) : String.Empty;

				var menuItem = toolbar.CreateMenuItem("CATALOGUE_ELEMENT_CREATE_" + iblockLegacyId);
				menuItem.IconCssClass = "bx-context-toolbar-create-icon";
				menuItem.Sort = 20;
				menuItem.Text = iblock != null ? BXTextEncoder.HtmlTextEncoder.Decode(iblock.CaptionsInfo.AddElement) : addElementText;
				// back_url is URL-encoded so it survives inside the query string, so "/catalog/a
				// b/" becomes "%2fcatalog%2fa+b%2f". section_id takes the SectionId entry first,
				// then the element's first section, then "0".
				menuItem.ClientClickScript = String.Format(
												"(new BX.CDialogNet({{ 'content_url':'{0}?iblock_id={1}&type_id={2}&section_id={3}&{4}={5}&clientType=WindowManager&mode=dlg', 'adminStyle':true, 'width':'800', 'height':'600', 'resizable':true }})).Show();",
												VirtualPathUtility.ToAbsolute("~/nordenex/admin/IBlockElementEdit.aspx"),
												iblockLegacyId,
												iblocId,
												!String.IsNullOrEmpty(sectionId) ? sectionId : (element != null && element.Sections.Count > 0 ? element.Sections[0].SectionId : 0).ToString(),
												"back_url",
												HttpUtility.UrlEncode(currentPageUrl)
											);
			}

			// Обработка команды удаления элемента
			if ((commands & BXHermitageMenuCommand.DeleteElement) != 0)
			{
				// окрываем что-то типа модального окна
				var deleteElementConirmation = settings.Data.TryGetValue("ElementDeletionConfirmation", out value) ? Convert.ToString(value) : String.Empty;
				// An empty post-delete URL makes the script reload the page after deletion instead
				// of navigating.
				var elementPostDeleteUrl = settings.Data.TryGetValue("ElementPostDeleteUrl", out value) ? Convert.ToString(value) : String.Empty;

				var deleteElementText = settings.Data.TryGetValue("DeleteElement", out value) ? Convert.ToString(value) : String.Empty;
				

				var menuItem = toolbar.CreateMenuItem("CATALOGUE_ELEMENT_DELETE_" + elementId);
				menuItem.IconCssClass = "bx-context-toolbar-delete-icon";
				menuItem.Text = iblock != null ? BXTextEncoder.HtmlTextEncoder.Decode(iblock.CaptionsInfo.DeleteElement) : deleteElementText;
				menuItem.Sort = 30;
				// Texts and URLs pass through BXJSUtility.Encode before going into the quoted
				// script literals. The request field is named by BXCsrfToken.TokenKey, while its
				// value is read in the browser from Nordenex.SecurityHelper.getToken(). The event
				// string carries the element id after the colon.
				menuItem.ClientClickScript = String.Format(
												"if(window.confirm('{0}')){{ BX.ajax({{ 'method':'POST', 'dataType':'JSON', 'url':'{1}', 'processData':false, 'data':{{ 'event':'Nordenex.Nordenex.IBlocklElementDelete:{2}', '{3}':Nordenex.SecurityHelper.getToken() }}, 'onsuccess':function(){{ {4} }} }}); }};",
												BXJSUtility.Encode(deleteElementConirmation),
												BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/handlers/Main/HermitageEventHandler.ashx")),
												elementId,
												BXJSUtility.Encode(BXCsrfToken.TokenKey),
												!String.IsNullOrEmpty(elementPostDeleteUrl) ? "window.location.assign('" + BXJSUtility.Encode(elementPostDeleteUrl) + "');" : "window.location.reload(true);"
											);

				
			}

			// Обработка команды изменения раздела: (свойства, содержание и т.д.)
			if ((commands & BXHermitageMenuCommand.ModifySection) != 0)
			{
				var changeSectionText = settings.Data.TryGetValue("ChangeSection", out value) ? Convert.ToString(value) : String.Empty;

				// Section items key on both the infoblock id and the section id, so an id looks
				// like "CATALOGUE_SECTION_EDIT_12_7".
				var menuItem = toolbar.CreateMenuItem("CATALOGUE_SECTION_EDIT_" + iblockLegacyId + "_" + sectionId);
				menuItem.IconCssClass = "bx-context-toolbar-edit-icon";
				menuItem.Text = iblock != null ? iblock.CaptionsInfo.ChangeSection : changeSectionText;
				menuItem.Sort = 30;
				// Placeholder {3} appears twice, so sectionId is sent as both section_id and id.
				menuItem.ClientClickScript = String.Format(
												"(new BX.CDialogNet({{ 'content_url':'{0}?iblock_id={1}&type_id={2}&section_id={3}&id={3}&clientType=WindowManager&mode=dlg', 'adminStyle':true, 'width':'800', 'height':'600', 'resizable':true }})).Show();",
												VirtualPathUtility.ToAbsolute("~/nordenex/admin/IBlockSectionEdit.aspx"),
												iblockLegacyId,
												iblocId,
												sectionId
											);
			}

			// Обработка команды создания раздела
			if ((commands & BXHermitageMenuCommand.CreateSection) != 0)
			{
				var createSectionText = settings.Data.TryGetValue("AddNewSection", out value) ? Convert.ToString(value) : String.Empty;
				// The SectionPostCreateUrl entry becomes the dialog's back_url and is URL-encoded
				// like the one in the element create item.
				var createSectionUrl = settings.Data.TryGetValue("SectionPostCreateUrl", out value) ? Convert.ToString(value) : String.Empty;

				var menuItem = toolbar.CreateMenuItem("CATALOGUE_SECTION_CREATE_" + iblockLegacyId);
				menuItem.IconCssClass = "bx-context-toolbar-create-icon";
				menuItem.Text = iblock != null ? BXTextEncoder.HtmlTextEncoder.Decode(iblock.CaptionsInfo.AddSection) : createSectionText;
				menuItem.Sort = 40;
				menuItem.ClientClickScript = String.Format(
												"(new BX.CDialogNet({{ 'content_url':'{0}?iblock_id={1}&type_id={2}&section_id={3}&{4}={5}&clientType=WindowManager&mode=dlg', 'adminStyle':true, 'width':'800', 'height':'600', 'resizable':true }})).Show();",
												VirtualPathUtility.ToAbsolute("~/nordenex/admin/IBlockSectionEdit.aspx"),
												iblockLegacyId,
												iblocId,
												sectionId,
												"back_url",
												HttpUtility.UrlEncode(createSectionUrl)
											);
			}

			// Обработка команды удаления раздела
			if ((commands & BXHermitageMenuCommand.DeleteSection) != 0)
			{
				var deleteSectionText = settings.Data.TryGetValue("DeleteSection", out value) ? Convert.ToString(value) : String.Empty;

				var sectionDeleteConfirmationText = settings.Data.TryGetValue("SectionDeletionConfirmation", out value) ? Convert.ToString(value) : String.Empty;
				var sectionDelteteUrl = settings.Data.TryGetValue("SectionPostDeleteUrl", out value) ? Convert.ToString(value) : String.Empty;

				var menuItem = toolbar.CreateMenuItem("CATALOGUE_SECTION_DELETE_" + iblockLegacyId + "_" + sectionId);
				menuItem.IconCssClass = "bx-context-toolbar-delete-icon";
				menuItem.Text = iblock != null ? iblock.CaptionsInfo.DeleteSection : deleteSectionText;
				menuItem.Sort = 50;
				// This follows the same confirm-then-post pattern as element deletion. The section
				// id goes into the event, and SectionPostDeleteUrl decides between navigating and
				// reloading.
				menuItem.ClientClickScript = String.Format(
												"if(window.confirm('{0}')){{ BX.ajax({{ 'method':'POST', 'dataType':'JSON', 'url':'{1}', 'processData':false, 'data':{{ 'event':'Nordenex.Nordenex.IBlocklSectionDelete:{2}', '{3}':Nordenex.SecurityHelper.getToken() }}, 'onsuccess':function(){{ {4} }} }}); }};",
												BXJSUtility.Encode(sectionDeleteConfirmationText),
												BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/handlers/Main/HermitageEventHandler.ashx")),
												sectionId,
												BXJSUtility.Encode(BXCsrfToken.TokenKey),
												!String.IsNullOrEmpty(sectionDelteteUrl) ? "window.location.assign('" + BXJSUtility.Encode(sectionDelteteUrl) + "');" : "window.location.reload(true);"
											);
			}

			// The toolbar holds items only for the flags that are set, with Sort values from 10 to
			// 50. With no flags set, it is returned empty.
			return toolbar;
		}
	}
}
