using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;

using Nordenex.Catalog;
using Nordenex.DataLayer;
using Nordenex.Configuration;
using Nordenex.IBlock;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.UI.Popup;

namespace Nordenex.CommerceSite
{
	/// <summary>
	/// Реализует очень упрощенную версию модуля коммерческого сайта.
	/// </summary>
#pragma warning disable 0612
	[BXModuleAsEventListener(BXCommerceSiteModuleConfiguration.CreateIBlockSectionEventName, BXCommerceSiteModuleConfiguration.ConstantId)]
	[BXModuleAsEventListener(BXCommerceSiteModuleConfiguration.PopulatePublicPanelMenuEventName, BXCommerceSiteModuleConfiguration.ConstantId)]
	[BXModuleAsEventListener(BXCommerceSiteModuleConfiguration.UpdateIBlockSectionEventName, BXCommerceSiteModuleConfiguration.ConstantId)]
	[BXModuleAsEventListener(BXCommerceSiteModuleConfiguration.DeleteIBlockSectionEventName, BXCommerceSiteModuleConfiguration.ConstantId)]
	public class BXSaleModule : BXModule
	{
		#region Constructor

#pragma warning restore 1591

		#endregion


		#region Текстовые константы

		/// <summary>
		/// Возвращает строковый идентификатор модуля коммерческого сайта.
		/// По соглашению является именем метки парного демо-пакета модуля. 
		/// </summary>
		public override string ModuleId
		{
			get
			{
				return BXCommerceSiteModuleConfiguration.Id;
			}
		}

		/// <summary>
		/// Возвращает название модуля коммерческого сайта.
		/// </summary>
		public override string Name
		{
			get
			{
				return BXCommerceSiteModuleConfiguration.Name;
			}
		}

		/// <summary>
		/// Возвращает описание модуля коммерческого сайта.
		/// </summary>
		public override string Description
		{
			get
			{
				return BXCommerceSiteModuleConfiguration.Description;
			}
		}

		/// <summary>
		/// Возвращает содержимое локализационного сообщения с указанным
		/// ключом.
		/// </summary>
		/// <param name="key">
		/// Ключ сообщения.
		/// </param>
		public static string GetMessage(string key)
		{
			return GetMessage(null, key, false);
		}

		/// <summary>
		/// Возвращает содержимое локализационного сообщения с указанным
		/// ключом.
		/// </summary>
		/// <param name="key">
		/// Ключ сообщения.
		/// </param>
		/// <param name="encode">
		/// Указывает, необходимо ли преобразовать сообщение с использованием
		/// кодирования HTML.
		/// </param>
		public static string GetMessage(string key, bool encode)
		{
			return GetMessage(null, key, encode);
		}

		/// <summary>
		/// Возвращает содержимое локализационного сообщения в указанном файле с
		/// указанным ключом.
		/// </summary>
		/// <param name="file">
		/// Имя файла, содержащего локализационное сообщение.
		/// </param>
		/// <param name="key">
		/// Ключ сообщения.
		/// </param>
		public static string GetMessage(string file, string key)
		{
			return GetMessage(file, key, false);
		}

		/// <summary>
		/// Возвращает содержимое локализационного сообщения в указанном файле с
		/// указанным ключом.
		/// </summary>
		/// <param name="file">
		/// Имя файла, содержащего локализационное сообщение.
		/// </param>
		/// <param name="key">
		/// Ключ сообщения.
		/// </param>
		/// <param name="encode">
		/// Указывает, необходимо ли преобразовать сообщение с использованием
		/// кодирования HTML.
		/// </param>
		public static string GetMessage(string file, string key, bool encode)
		{
			// An empty key is rejected just like null, so callers cannot use an empty key to fetch
			// a whole file.
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			// Without a file the message comes from the module's own resources; otherwise the file
			// name is appended directly to the module Path, so it must be relative to that folder.
			var message = String.IsNullOrEmpty(file)
				? BXLoc.GetModuleMessage(BXCommerceSiteModuleConfiguration.Id, key)
				: BXLoc.GetMessage(BXCommerceSiteModuleConfiguration.Path + file, key);

			// Encoding happens after lookup, so the stored text stays raw and each caller chooses
			// per use.
			if (encode)
				message = HttpUtility.HtmlEncode(message);

			return message;
		}

		#endregion

		#region Обработчики событий

		
		/// <summary>
		/// Реакция на входящие сообщения и события.
		/// </summary>
		public override void ReceiveMessage(BXCommand command)
		{
			// Section create, update and delete all lead to the same cache flush; any other action
			// is ignored.
			if (String.Equals(command.Action, BXCommerceSiteModuleConfiguration.PopulatePublicPanelMenuEventName, StringComparison.OrdinalIgnoreCase))
				PopulatePublicPanelMenu(command);
			else if (String.Equals(command.Action, BXCommerceSiteModuleConfiguration.CreateIBlockSectionEventName, StringComparison.OrdinalIgnoreCase))
				FlushMenuCacheIfNeed(command);
			else if (String.Equals(command.Action, BXCommerceSiteModuleConfiguration.UpdateIBlockSectionEventName, StringComparison.OrdinalIgnoreCase))
				FlushMenuCacheIfNeed(command);
			else if (String.Equals(command.Action, BXCommerceSiteModuleConfiguration.DeleteIBlockSectionEventName, StringComparison.OrdinalIgnoreCase))
				FlushMenuCacheIfNeed(command);
		}

		/// <summary>
		/// Flushes the public menu cache only for sections of an information block that has a
		/// catalog attached, so edits to unrelated blocks cause no flush.
		/// </summary>
		private void FlushMenuCacheIfNeed(BXCommand cmd)
		{
			object entityObj;
			if (!cmd.Parameters.TryGetValue("Entity", out entityObj))
				return;

			BXIBlockSection entity = entityObj as BXIBlockSection;
			if (entity == null)
				return;

			// проверяем, что к инфоблоку привязан каталог
			BXCatalog catalog = BXCatalog.GetById(entity.IBlockId);
			if (catalog == null)
				return;

			// пора сбросить кеши меню на публичной части сайта
			BXCommand cmdFlush = new BXCommand("Nordenex.Main.BXPublicPanel.RefreshMenuCache");
			cmdFlush.Send();
		}

		/// <summary>
		/// Обработчик, добавляющий элементы управления в общую панель
		/// публичной части сайта.
		/// </summary>
		/// <param name="command">
		/// Обрабатываемая команда.
		/// </param>
		private void PopulatePublicPanelMenu(BXCommand command)
		{
			const string ShowModeName = "ShowMode";

			object showModeObj;
			// Missing parameters or results make the handler return silently, leaving the panel
			// menu unchanged.
			if (!command.Parameters.TryGetValue(ShowModeName, out showModeObj))
				return;

			// A direct cast, so a ShowMode value of another type throws instead of being skipped.
			BXShowMode showMode = (BXShowMode)showModeObj;
			if (showMode != BXShowMode.Standard)
				return;

			BXCommandResult cmdRes;
			BXPublicPanelMenuSectionList sectionList;

			if (!command.CommandResultDictionary.TryGetValue("SectionList", out cmdRes) ||
				cmdRes == null ||
				(sectionList = cmdRes.Result as BXPublicPanelMenuSectionList) == null)
				return;

			BXPublicPanelMenuSection section = BXPublicPanelPopulator.FindMenuSection(BXPublicPanelMenuSectionEntry.Sale, sectionList, false);
			if (section == null)
				return;

			BXPublicPanelMenu actionsItem = section.FindByID("Wizards");
			if (actionsItem == null)
				return;

			// The popup is created on demand so the items below always have a menu to join.
			if (actionsItem.PopupMenu == null)
				actionsItem.PopupMenu = new Nordenex.UI.Popup.BXPopupMenuV2();

			List<BXPopupMenuItem> usedItems = new List<BXPopupMenuItem>(2);

			BXPopupMenuItem popupItem = new BXPopupMenuItem();
			popupItem.ID = "CommerceSiteCreateCatalog";
			popupItem.Text = "Мастер создания каталога";
			popupItem.ClientClickScript = String.Format("jsUtils.Redirect(arguments, '{0}?site={1}')", VirtualPathUtility.ToAbsolute("~/nordenex/admin/CommerceSiteCatalogWizard.aspx"), BXSite.Current.Id);
			usedItems.Add(popupItem);


			// Если демо-каталог ещё не удалён - добавляем пункт его удаления

			if (!Configuration.BXOptionManager.GetOption(BXCommerceSiteModuleConfiguration.Id, "DemoDeleted", false, BXSite.Current.Id))
			{
				string strCatalogFolder = VirtualPathUtility.AppendTrailingSlash(BXSite.Current.DirectoryVirtualPath);

				bool demoCatalogRemoved = false;

				//Обработка виртуальной папки каталога и удаления демо каталога
				{
					int? catalogId = null;

					// Deletion runs as a side effect of building the panel when the site root is
					// requested with deleteDemo=commerce and the session's CSRF token, the URL the
					// removal item below redirects to.
					if (HttpContext.Current != null && String.Equals(HttpContext.Current.Request["deleteDemo"], "commerce")
						&& BXCsrfToken.CheckTokenFromRequest(HttpContext.Current.Request.QueryString))
					{
						catalogId = Configuration.BXOptionManager.GetOptionInt(BXCommerceSiteModuleConfiguration.Id, "DemoCatalogId", 0, BXSite.Current.Id);

						// A stored id of zero, or a user without the right to manage that block,
						// means nothing is deleted and the flag stays unset.
						if (catalogId != null && catalogId > 0 && BXIBlock.IsUserCanOperate(catalogId.Value, BXIBlock.Operations.IBlockManageAdmin))
						{
							//физическое удаление папки каталога по id для демо пакета

							string strCatalogFolderDemo = VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.Combine(strCatalogFolder, "catalog"));

							// The lookup selects only ID and Code, since Code names the catalog's
							// subfolder under the site's catalog folder.
							var catalogFilter = new BXFilter(new BXFilterItem(BXIBlock.Fields.ID, BXSqlFilterOperators.Equal, catalogId));

							var iBlockCatalogsResult = BXIBlock.GetList(catalogFilter, null, new BXSelect(BXIBlock.Fields.ID, BXIBlock.Fields.Code));

							if (iBlockCatalogsResult.Count > 0)
							{
								BXIBlock iBlockCatalogForDelete = iBlockCatalogsResult[0];

								// For example, with site root /shop/ and code demo the folder is
								// ~/shop/catalog/demo/; the trailing slash lets it compare equal
								// to menu links normalized the same way.
								string removableDirVirtualPath = VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.Combine(strCatalogFolderDemo, iBlockCatalogForDelete.Code));

								var dirRemoveble = new DirectoryInfo(HostingEnvironment.MapPath(removableDirVirtualPath));

								if (dirRemoveble.Exists)
								{
									try
									{
										// Failure to delete the folder is swallowed so the data
										// and settings cleanup still runs.
										dirRemoveble.Delete(true);
									}
									catch (Exception)
									{
									}
								}

								//Удаление пунка нового левого меню

								BXPublicMenu leftMenu = BXPublicMenu.Menu;

								try
								{



									BXPublicMenuItemCollection leftMenuItemColl = leftMenu.Load(strCatalogFolderDemo, "left");

									for (int i = 0; i < leftMenuItemColl.Count; i++)
									{
										BXPublicMenuItem menuItem = leftMenuItemColl[i];

										string strLink = menuItem.Link;

										if (!String.IsNullOrEmpty(strLink))
										{
											// Relative links are rebased on the application root
											// and given a trailing slash so they match
											// removableDirVirtualPath.
											if (!strLink.StartsWith("~", StringComparison.Ordinal))
											{
												strLink = VirtualPathUtility.Combine("~/", strLink);
											}
											strLink = VirtualPathUtility.AppendTrailingSlash(strLink);

											if (String.Equals(strLink, removableDirVirtualPath, StringComparison.OrdinalIgnoreCase))
											{
												// Only the first matching entry is removed and
												// saved; the loop stops right after, so the index
												// shift from RemoveAt never matters.
												leftMenuItemColl.RemoveAt(i);

												leftMenu.Save(strCatalogFolderDemo, "left", leftMenuItemColl);

												break;
											}
										}
									}

								}
								catch
								{ }

								//Удаление информационного блока каталога

								iBlockCatalogForDelete.Delete();



								// The deleted block is also dropped from the module's
								// comma-separated list of catalog blocks for this site, matched as
								// an exact string.
								List<string> arIBlocks = BXStringUtility.CsvToList(Configuration.BXOptionManager.GetOptionString(BXCommerceSiteModuleConfiguration.Id, "Catalogue.IBlockIds", String.Empty, BXSite.Current.Id));

								var catalogIdUniq = catalogId;

								int indexCatalogIBlock = arIBlocks.FindIndex((x) => String.Equals(x, catalogIdUniq.ToString(), StringComparison.Ordinal));

								if (indexCatalogIBlock >= 0)
								{
									arIBlocks.RemoveAt(indexCatalogIBlock);

									Configuration.BXOptionManager.SetOptionString(BXCommerceSiteModuleConfiguration.Id, "Catalogue.IBlockIds", BXStringUtility.ListToCsv(arIBlocks), BXSite.Current.Id);
								}

								//Выставление флага удаления демо-каталога

								Configuration.BXOptionManager.SetOption(BXCommerceSiteModuleConfiguration.Id, "DemoDeleted", true, BXSite.Current.Id);

								// Sends the browser to the site's catalog folder after deletion.
								HttpContext.Current.Response.Redirect(VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(strCatalogFolder), "catalog")));
							}

							//Выставление флага удаления демо-каталога

							Configuration.BXOptionManager.SetOption(BXCommerceSiteModuleConfiguration.Id, "DemoDeleted", true, BXSite.Current.Id);

							demoCatalogRemoved = true;
						}
					}
				}



				// The removal item is hidden on the request that performed the removal.
				if (!demoCatalogRemoved)
				{
					BXPopupMenuItem popupItemRemoveDemo = new BXPopupMenuItem();
					popupItemRemoveDemo.ID = "CommerceSiteDeleteDemoCatalog";
					popupItemRemoveDemo.Text = "Удалить демо-каталог";
					popupItemRemoveDemo.ClientClickScript = String.Format("jsUtils.Redirect(arguments, '{0}?deleteDemo=commerce&{2}')", VirtualPathUtility.ToAbsolute(VirtualPathUtility.AppendTrailingSlash(strCatalogFolder)), BXSite.Current.Id, BXCsrfToken.BuildQueryStringPair());



					usedItems.Add(popupItemRemoveDemo);
				}

			}



			for (int i = 0; i < usedItems.Count; i++)
			{
				BXPopupMenuItem menuItem = usedItems[i];

				// Items are added only when no item with the same ID is present, so repeated menu
				// population never duplicates them.
				int itemIndex = Array.FindIndex<BXPopupMenuBaseItem>(actionsItem.PopupMenu.Items, item => item.ID == menuItem.ID);

				if (itemIndex < 0)
				{
					actionsItem.PopupMenu.AddItem(menuItem);
				}
			}
		}

		#endregion

	}
#pragma warning restore 0612
}
