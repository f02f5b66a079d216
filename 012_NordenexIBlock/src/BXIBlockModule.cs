/*
 * Connects information blocks to the host by answering broadcast commands in ReceiveMessage, which
 * picks a branch by comparing command.Action and writes any outcome back into the same command.
 * The branches build the admin menu, supply search filters, clean up after a user is deleted, warn
 * before a site is deleted, and delete a section or element on a public panel event. GetAdminMenu
 * builds the whole menu tree up front, while the sub-menu branch expands one item later by parsing
 * its id. Both must therefore produce ids in the same "menu_iblock_{block}_{type}_{sections}"
 * shape. The GetMessage overloads all end in one method that reads localized text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;

using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Configuration;
using System.Reflection;
using Nordenex.DataLayer;
using Nordenex.UI;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
    /// <summary>
    /// Модуль информационных блоков
    /// </summary>
    [BXModuleAsEventListener("Nordenex.Main.BXPublicPanel.HandleEvent", "iblock")]
    [BXModuleAsEventListener("Nordenex.Search.ProvideFilter", "iblock")]
    [BXModuleAsEventListener("Nordenex.Security.OnDeleteUser", "iblock")]
    [BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsSubscribe", "iblock")]
    [BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", "iblock")]
    [BXModuleAsEventListener("Nordenex.Main.Site.OnBeforeDelete", "iblock")]
    [BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "iblock")]
    [BXModuleAsEventListener("Nordenex.Modules.BXPublicPanel.FillUserOptions", "iblock")]
    [BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu", "iblock")]
    public class BXIBlockModule : BXModule
    {
		private const string IndexerId = "BXIBlockModule";

		/// <summary>
        /// Идентификатор модуля
        /// </summary>
        public override string ModuleId
        {
            // The value comes from the module configuration. It is stamped on every menu item
            // built here and compared ordinally in the sub-menu branch, so those requests only
            // match when the ids agree exactly.
            get { return BXIBlockModuleConfiguration.ModuleId; }
        }

        /// <summary>
        /// This prefix feeds the sub-menu regex and the ids built there. GetAdminMenu writes the
        /// same "menu_iblock_" text as a literal, so the two must stay identical or expanded
        /// children will not attach to their parents.
        /// </summary>
        private static string BlockMenuItemId
        {
            get
            {
                return "menu_iblock";
            }
        }

        /// <summary>
        /// Название
        /// </summary>
        public override string Name
        {
            get
            {
                return BXIBlockModuleConfiguration.Name;
            }
        }

        /// <summary>
        /// Описание
        /// </summary>
        public override string Description
        {
            get
            {
                // Read through GetMessage(key), which passes encode as false, so the description
                // is returned without HTML encoding.
                return GetMessage("Module.Description");
            }
        }

        /// <summary>
        /// Обработка сообщений
        /// </summary>
        /// <param name="command">Параметры сообщения</param>
        public override void ReceiveMessage(BXCommand command)
        {
            // The parameter "OpenSections" is optional. Without it an empty array is used, so
            // GetAdminMenu opens only the block it detects from the current request. If the
            // parameter holds something other than a string[], the cast throws.
            if (string.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", StringComparison.OrdinalIgnoreCase))
            {
                string[] openSections;
				if (command.Parameters.ContainsKey("OpenSections"))
				{
					openSections = (string[])command.Parameters["OpenSections"];
				}
				else
				{
					openSections = new string[0];
				}
                // Like every other result added here, this one is keyed by the full type name of
                // the module.
                command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, GetAdminMenu(openSections)));
            }
            else if (string.Equals(command.Action, "Nordenex.Modules.BXPublicPanel.FillUserOptions", StringComparison.InvariantCultureIgnoreCase))
            {
				// добавляем настройки публичной панели
				List<BXPublicPanelUserOption> userOptions = new List<BXPublicPanelUserOption>();
                // The list is sent empty, so the public panel gets a success result with no
                // options from this module.
                command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, userOptions));
            }
            else if (string.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsSubscribe", StringComparison.InvariantCultureIgnoreCase))
            {
                // Registers the module in the global options list under its display name.
                command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, Name));
            }
            else if (string.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsEdit", StringComparison.InvariantCultureIgnoreCase))
            {
                // Gives back the virtual path of the control that edits this module's options.
                command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, "~\\nordenex\\modules\\iblock\\Options.ascx"));
            }			
            else if (string.Equals(command.Action, "Nordenex.Search.ProvideFilter", StringComparison.InvariantCultureIgnoreCase))
            {
                // The locale is read once and used further down to choose a type translation.
                string locale = BXLoc.CurrentLocale;
                // Type ids are collected here sorted and without duplicates, so that one IN query
                // can load them all after the loop.
                List<int> knownIblockTypes = new List<int>();

                // Only blocks whose IndexContent is "Y" become filters. The select loads just the
                // id, code, name and type id.
                foreach (BXIBlock infoBlock in BXIBlock.GetList(new BXFilter(new BXFilterItem(BXIBlock.Fields.IndexContent, BXSqlFilterOperators.Equal, "Y")),
                    null, new BXSelect(BXIBlock.Fields.ID, BXIBlock.Fields.Code, BXIBlock.Fields.Name, BXIBlock.Fields.Type.ID)))
                {
                    // BinarySearch returns the complement of the insertion index when the value is
                    // absent. For example, with the list [2, 5] and TypeId 3 it returns ~1 (-2),
                    // and the insert at index 1 gives [2, 3, 5]. A value that is already present
                    // returns an index of zero or more, so it is not added again.
                    int insertPos = knownIblockTypes.BinarySearch(infoBlock.TypeId);
                    if (insertPos < 0)
                    {
                        knownIblockTypes.Insert(~insertPos, infoBlock.TypeId);
                    }

                    BXParamsBag<string> filter = new BXParamsBag<string>();
                    BXCommandResult result = new BXCommandResult(BXCommandResultType.Success, filter);

                    // The code is used when it is present, otherwise the numeric id. Code "news"
                    // gives "iblock_news"; an empty code with id 7 gives "iblock_7".
                    filter.Add("id", "iblock_" + (!string.IsNullOrEmpty(infoBlock.Code) ? infoBlock.Code : infoBlock.Id.ToString()));
                    filter.Add("name", infoBlock.Name);
                    // The "Filter.IBlock" message is used as a format string, with the block name
                    // filling placeholder {0}.
                    filter.Add("systemName", string.Format(GetMessage("Filter.IBlock", false), infoBlock.Name));
                    filter.Add("moduleId", "iblock");
                    // Block filters carry the block id in "itemGroup", while the type filters
                    // below carry their id in "param1".
                    filter.Add("itemGroup", infoBlock.Id.ToString());

                    // Each result is keyed by the dictionary's current count as a string. Entries
                    // therefore get keys "0", "1", "2" and so on, continuing after whatever
                    // results are already there.
                    command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), result);
                }

                // When no indexed block was found, there are no types to query, so the handler
                // stops before running an IN filter with an empty list.
                if (knownIblockTypes.Count == 0)
                {
                    return;
                }

                // Loads only the types that indexed blocks refer to, along with their
                // translations.
                foreach (BXIBlockType iblockType in BXIBlockType.GetList(
                    new BXFilter(new BXFilterItem(BXIBlockType.Fields.ID, BXSqlFilterOperators.In, knownIblockTypes)),
                    null, new BXSelect(BXIBlockType.Fields.ID, BXIBlockType.Fields.Translations.LanguageId, BXIBlockType.Fields.Translations.Name)))
                {
                    BXParamsBag<string> filter = new BXParamsBag<string>();
                    BXCommandResult result = new BXCommandResult(BXCommandResultType.Success, filter);

                    filter.Add("id", "iblockt_" + iblockType.Id);

                    // The first translation whose language matches the locale, ignoring case,
                    // supplies the name. If none matches, name stays null.
                    string name = null;
                    foreach (var lang in iblockType.Translations)
                    {
                        if (string.Equals(lang.LanguageId, locale, StringComparison.InvariantCultureIgnoreCase))
                        {
                            name = lang.Name;
                            break;
                        }
                    }

					// With no translation, the display name becomes the "Filter.IBlockType"
					// message formatted with the type id. The system name uses the translated name
					// when there is one, and the id otherwise.
					filter.Add("name", name ?? string.Format(GetMessage("Filter.IBlockType", false), iblockType.Id));
                    filter.Add("systemName", string.Format(GetMessage("Filter.IBlockType", false), name ?? iblockType.Id.ToString()));
                    filter.Add("moduleId", "iblock");
                    filter.Add("param1", iblockType.Id.ToString());

                    command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), result);
                }
            }
            else if (string.Equals(command.Action, "Nordenex.Security.OnDeleteUser", StringComparison.InvariantCultureIgnoreCase))
            {
                // The user id is optional in the parameters. If it is missing, or if it is zero or
                // negative, userId stays at or below zero and the else branch reports "Empty user
                // Id". A value that is not an int makes the cast throw.
                int userId = 0;
                if (command.Parameters.ContainsKey("UserId"))
                {
                    userId = (int)command.Parameters["UserId"];
                }

                if (userId > 0)
                {
                    try
                    {
                        // Cleanup goes to the element manager. Any exception is turned into an
                        // Error result that carries its message, so it does not escape
                        // ReceiveMessage.
                        BXInfoBlockElementManagerOld.OnDeleteUser(userId);
                        command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success));
                    }
                    catch (Exception ex)
                    {
                        command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Error, ex.Message));
                    }
                }
                else
                {
                    command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Error, "Empty user Id"));
                    return;
                }
            }
            else if (string.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu", StringComparison.OrdinalIgnoreCase))
            {
                // A missing moduleId stays null. CompareOrdinal of null against the module id is
                // not zero, so requests for other modules, or with no id, add no result at all.
                string moduleId = command.Parameters.ContainsKey("moduleId") ? ((string)command.Parameters["moduleId"]) : null;
                if (string.CompareOrdinal(moduleId, this.ModuleId) == 0)
                {
                    // The item id is required, because it is the only source of the block, type
                    // and section path.
                    string itemId = command.Parameters.ContainsKey("itemId") ? ((string)command.Parameters["itemId"]) : null;
                    if (string.IsNullOrEmpty(itemId))
                    {
                        command.AddCommandResult("Item ID is not specified!", BXCommandResultType.Error);
                        return;
                    }

                    // The pattern is block id, then type id, then any number of section ids.
                    // "menu_iblock_12_3" gives blockId 12, typeId 3 and no sections.
                    // "menu_iblock_12_3_40_41" also captures section ids 40 and 41. This order
                    // matches the ids GetAdminMenu builds, where the block comes before the type.
                    Regex regExp = new Regex(string.Format("^{0}_(?<blockId>\\d+)_(?<typeId>\\d+)(_(?<sectionId>\\d+))*$", BlockMenuItemId),
                        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                    Match match = regExp.Match(itemId);
                    if (!match.Success)
                    {
                        command.AddCommandResult("Item ID format is unrecognized!", BXCommandResultType.Error);
                        return;
                    }

                    // When combined_list_mode is "Y" (the default), sections are listed on the
                    // combined page; otherwise they are listed on the separate section list page.
                    string sectionsListName = "Y".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"),
                        StringComparison.InvariantCultureIgnoreCase) ? "IBlockListAdmin.aspx" : "IBlockSectionList.aspx";

                    BXAdminMenuItemCollection menuItems = new BXAdminMenuItemCollection();
                    string typeId = match.Groups["typeId"].Value;
                    string blockId = match.Groups["blockId"].Value;
                    // Captures keeps every repetition of the sectionId group in left-to-right
                    // order, not only the last match, so the whole path can be rebuilt.
                    CaptureCollection sectionsIds = match.Groups["sectionId"].Captures;

                    // With no sections in the id, the item being expanded is the block itself, so
                    // its top-level sections (depth level 1) become the children.
                    if (sectionsIds.Count == 0)
                    {
                        BXInfoBlockSectionCollectionOld ibSections = BXInfoBlockSectionManagerOld.GetList(new BXFormFilter(
                            new BXFormFilterItem("iblockid", blockId, BXSqlFilterOperators.Equal),
                            new BXFormFilterItem("depthlevel", 1, BXSqlFilterOperators.Equal)),
                            new BXOrderBy_old("Sort", "Asc", "Name", "Asc"));
                        foreach (BXInfoBlockSectionOld section in ibSections)
                        {
                            // The child id appends the section id to the block and type. Its
                            // parent id, "menu_iblock_{block}_{type}", is exactly the item that
                            // was expanded.
                            string menuItemId = string.Format("{0}_{1}_{2}_{3}", BlockMenuItemId, blockId, typeId, section.SectionId);
                            string menuItemText = section.Name;
                            string menuItemLink = string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", sectionsListName, typeId, blockId, section.SectionId);

                            BXAdminMenuItem menuItem = new BXAdminMenuItem(menuItemId, menuItemText, menuItemLink, string.Format("{0}_{1}_{2}", BlockMenuItemId, blockId, typeId),
                                new string[] { string.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", typeId, blockId, section.SectionId),
                                string.Format("{0}?type_id={1}&iblock_id={2}&section_id={3}", sectionsListName, typeId, blockId, section.SectionId),
                                string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", typeId, blockId, section.SectionId)
                            });
                            menuItem.Icon = "iblock_menu_icon_sections";
                            menuItem.PageIcon = "iblock_page_icon_sections";
                            menuItem.Sorting = section.Sort;
                            menuItem.ModuleId = this.ModuleId;
                            menuItem.Dynamic = true;
                            // Sections with subsections are marked expandable. Expanding one sends
                            // another sub-menu request whose item id carries that section, and
                            // that request is handled by the else branch.
                            menuItem.RegardAsHasChildren = section.SectionsCount > 0;

                            menuItems.Add(menuItem);
                        }
                    }
                    else
                    {
                        // The last capture is the deepest section in the item id. It is the value
                        // passed to the "sectionid" filter below.
                        string sectionId = sectionsIds[sectionsIds.Count - 1].Value;

                        BXInfoBlockSectionCollectionOld ibSections = BXInfoBlockSectionManagerOld.GetList(new BXFormFilter(
                            new BXFormFilterItem("sectionid", sectionId, BXSqlFilterOperators.Equal)),
                            new BXOrderBy_old("Sort", "Asc", "Name", "Asc"));

                        // The captured ids are joined with underscores: captures 40 and 41 give
                        // "40_41". This rebuilds the path exactly as it appeared in the item id.
                        StringBuilder sectionsPath = new StringBuilder();
                        foreach (Capture capture in sectionsIds)
                        {
                            sectionsPath.AppendFormat(sectionsPath.Length > 0 ? "_{0}" : "{0}", capture.Value);
                        }
                        string path = sectionsPath.ToString();

                        foreach (BXInfoBlockSectionOld section in ibSections)
                        {
                            // For block 12, type 3 and path "40_41", a child section 55 gets the
                            // id "menu_iblock_12_3_40_41_55".
                            string menuItemId = string.Format("{0}_{1}_{2}_{3}_{4}", BlockMenuItemId, blockId, typeId, path, section.SectionId);
                            string menuItemText = section.Name;
                            string menuItemLink = string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", sectionsListName, typeId, blockId, section.SectionId);

                            // The parent id is built from the block, the type and the full section
                            // path, matching the id of the expanded item.
                            BXAdminMenuItem menuItem = new BXAdminMenuItem(menuItemId, menuItemText, menuItemLink, string.Format("{0}_{1}_{2}_{3}", BlockMenuItemId, blockId, typeId, path),
                                new string[] { string.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", typeId, blockId, section.SectionId),
                                string.Format("{0}?type_id={1}&iblock_id={2}&section_id={3}", sectionsListName, typeId, blockId, section.SectionId),
                                string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", typeId, blockId, section.SectionId)
                            });
                            menuItem.Icon = "iblock_menu_icon_sections";
                            menuItem.PageIcon = "iblock_page_icon_sections";
                            menuItem.Sorting = section.Sort;
                            menuItem.ModuleId = this.ModuleId;
                            menuItem.Dynamic = true;
                            menuItem.RegardAsHasChildren = section.SectionsCount > 0;

                            menuItems.Add(menuItem);
                        }
                    }

                    // The items are sorted by the menu comparer before they are returned, so the
                    // result order does not depend on the query order.
                    menuItems.Sort(new BXAdminMenuItemsComparer());

                    command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, menuItems));
                }
            }
            else if (string.Equals(command.Action, "Nordenex.Main.Site.OnBeforeDelete", StringComparison.InvariantCultureIgnoreCase))
            {
                // Moved into its own method; that method adds a result only when the site still
                // has information blocks.
                HandleSiteOnBeforeDelete(command);
            }
            else if (string.Equals(command.Action, "Nordenex.Main.BXPublicPanel.HandleEvent", StringComparison.InvariantCultureIgnoreCase))
            {
                // An event name is one of these prefixes followed by a numeric id. For example,
                // the section prefix followed by "57" targets section 57.
                const string SectionDeleteEventPrefix = "Nordenex.Nordenex.IBlocklSectionDelete:";
                const string ElementDeleteEventPrefix = "Nordenex.Nordenex.IBlocklElementDelete:";

                // "as string" turns a value that is not a string into null, and the null checks
                // below then ignore it.
                string eventName = command.Parameters["event"] as string;
                if (eventName != null && eventName.StartsWith(SectionDeleteEventPrefix, StringComparison.Ordinal))
                {
                    // Only a parsable, positive id is acted on. Text such as "abc" or "0" after
                    // the prefix is ignored.
                    if (int.TryParse(eventName.Substring(SectionDeleteEventPrefix.Length), out int sectionId) && sectionId > 0)
                    {
                        // Any exception during lookup or deletion is swallowed. Neither deletion
                        // branch adds a command result, whether the deletion succeeds or not.
                        try
                        {
                            BXIBlockSection section = BXIBlockSection.GetById(sectionId);
                            // Deleting a section needs both the view right and the
                            // structure-modify right on the section's block. A section that cannot
                            // be found is skipped.
                            if (section != null && BXIBlock.IsUserCanOperate(section.IBlockId, "IBlockView") && BXIBlock.IsUserCanOperate(section.IBlockId, "IBlockModifyStructure"))
                            {
                                section.Delete();
                            }
                        }
                        catch { }
                    }
                }
                else if (eventName != null && eventName.StartsWith(ElementDeleteEventPrefix, StringComparison.Ordinal))
                {
                    if (int.TryParse(eventName.Substring(ElementDeleteEventPrefix.Length), out int elementId) && elementId > 0)
                    {
                        try
                        {
                            BXIBlockElement element = BXIBlockElement.GetById(elementId);
                            // Deleting an element needs the view right and the element-modify
                            // right on its block, not the structure right.
                            if (element != null && BXIBlock.IsUserCanOperate(element.IBlockId, "IBlockView") && BXIBlock.IsUserCanOperate(element.IBlockId, "IBlockModifyElements"))
                            {
                                element.Delete();
                            }
                        }
                        catch { }
                    }
                }
            }
        }

		/// <summary>
		/// Looks up every block bound to the site being deleted. If any exist, it adds a Warning
		/// result naming them, sorted by type and then by name. A missing or empty site id returns
		/// without adding any result.
		/// </summary>
		private void HandleSiteOnBeforeDelete(BXCommand command)
		{
			string siteId = command.Parameters.GetString("ID");
			if (string.IsNullOrEmpty(siteId))
			{
				return;
			}

			BXFilter filter = new BXFilter(new BXFilterItem(BXIBlock.Fields.Sites.SiteId, BXSqlFilterOperators.Equal, siteId));
			BXOrderBy order = new BXOrderBy(
				new BXOrderByPair(BXIBlock.Fields.Type.ID, BXOrderByDirection.Asc),
				new BXOrderByPair(BXIBlock.Fields.Name, BXOrderByDirection.Asc));

			BXIBlockCollection ibs = BXIBlock.GetList(filter, order, new BXSelect(BXIBlock.Fields.Name, BXIBlock.Fields.Type.Translations));
			if (ibs.Count > 0)
			{
				// Each block appears as "Name (type name)" using the type translation for the
				// current locale, and the list is joined with ", ". For example, "News (Content),
				// Photos (Media)" fills the message placeholder.
				string message = string.Format(GetMessage("Message.DeleteIBlocksBeforeSite"), string.Join(", ", ibs.ConvertAll(x => string.Format("{0} ({1})", x.Name, x.Type.Translations[BXLoc.CurrentLocale].Name)).ToArray()));
				command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Warning, message));
			}
		}

        /// <summary>
        /// Возвращает панель администратора
        /// </summary>
        private BXAdminMenuItemCollection GetAdminMenu(string[] arOpenSections)
        {
            // The menu is returned as a flat collection. The tree shape comes only from each
            // item's parent id, and item order in the collection does not define nesting.
            BXAdminMenuItemCollection adminMenu = new BXAdminMenuItemCollection();

            // Текущий язык
            string strLanguageID = BXLoc.CurrentLocale;

            // Both list pages come from the same option. In combined mode both resolve to
            // IBlockListAdmin.aspx, so the path test below then matches that one page.
            string sectionsListName = "Y".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"),
                StringComparison.InvariantCultureIgnoreCase) ? "IBlockListAdmin.aspx" : "IBlockSectionList.aspx";

            string elementsListName = "Y".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"),
                StringComparison.InvariantCultureIgnoreCase) ? "IBlockListAdmin.aspx" : "IBlockElementList.aspx";

            // The caller's array is copied so that the block detected from the request can be
            // added without changing the input.
            List<string> sectionsOpened = new List<string>(arOpenSections);
            HttpContext context;
            HttpRequest request;
            // Outside an HTTP request the context is null, and only the sections passed in are
            // treated as open.
            if ((context = HttpContext.Current) != null && (request = context.Request) != null)
            {
                string path = request.CurrentExecutionFilePath;
                // On a list page whose request carries iblock_id=12 and type_id=3,
                // "menu_iblock_12_3" is marked open. That makes the current block's sections get
                // built in this pass.
                if (path.Contains(sectionsListName) || path.Contains(elementsListName))
                {
                    string blockId = request.Params["iblock_id"];
                    string typeId = request.Params["type_id"];
                    if (!string.IsNullOrEmpty(blockId) && !string.IsNullOrEmpty(typeId))
                    {
                        sectionsOpened.Add(string.Format("menu_iblock_{0}_{1}", blockId, typeId));
                    }
                }
            }

            // Blocks in this list are not marked as having children, so the menu offers no
            // expansion for them.
            IList<int> iblocksWithoutSections = BXInfoBlockOld.GetIBlocksWithoutSections();

            // Translations are looked up by type id first and then by language id.
            Dictionary<int, BXInfoBlockTypeOld.TypeLangDictionary> langMap = BXInfoBlockTypeOld.GetTypeLangListsForAllTypes();

            BXInfoBlockTypeCollectionOld infoBlockTypes = BXInfoBlockTypeManagerOld.GetList(null,
                new BXOrderBy_old("Sort", "Asc"));
            // The counter rises once per type, in Sort order, so the type items get sort values
            // 201, 202 and so on.
            int typeMenuSort = 0;
            bool typeHasTranslation = false;
            BXAdminMenuItemCollection menuTypeItems;
            BXAdminMenuItem menuItem;
            foreach (BXInfoBlockTypeOld infoBlockType in infoBlockTypes)
            {
                typeMenuSort++;
                menuTypeItems = new BXAdminMenuItemCollection();

                // Only blocks the current user may view (IBlockView) are loaded. A type with no
                // visible blocks ends up with no block items.
                BXInfoBlockCollectionOld infoBlocks = BXInfoBlockManagerOld.GetList(new BXFormFilter(
                    new BXFormFilterItem("TypeId", infoBlockType.TypeId, BXSqlFilterOperators.Equal),
                    new BXFormFilterItem("CheckPermissions", new string[] { "IBlockView" }, BXSqlFilterOperators.In)
                ), new BXOrderBy_old("Sort", "Asc", "Name", "Asc"));

                // The translation check is done once per type and reused for the element names and
                // for the type caption.
                typeHasTranslation = langMap.ContainsKey(infoBlockType.TypeId) && langMap[infoBlockType.TypeId].ContainsKey(strLanguageID);
                foreach (BXInfoBlockOld infoBlock in infoBlocks)
                {
                    // A block with no element caption receives the type's translated element name,
                    // or the module's default message when there is none. The loaded object is
                    // changed in place.
                    if (string.IsNullOrEmpty(infoBlock.ElementsName))
                    {
                        infoBlock.ElementsName = typeHasTranslation && !string.IsNullOrEmpty(langMap[infoBlockType.TypeId][strLanguageID].ElementName) ?
                            langMap[infoBlockType.TypeId][strLanguageID].ElementName : GetMessage("Module.Element");
                    }

                    // Types that use sections get expandable block items that can have section
                    // children. Other types get a single plain link to the element list.
                    if (infoBlockType.HaveSections)
                    {
                        BXAdminMenuItemCollection menuBlockItems = new BXAdminMenuItemCollection();

                        bool isBlockOpened = sectionsOpened.Contains("menu_iblock_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId);

                        // Пункт меню информационного блока
                        menuItem = new BXAdminMenuItem("menu_iblock_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId, infoBlock.Name,
                            string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", elementsListName, infoBlockType.TypeId, infoBlock.IBlockId, 0),
                            "menu_iblock_type_" + infoBlockType.TypeId,
                            new string[] { string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}", infoBlockType.TypeId, infoBlock.IBlockId),
                                string.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}", infoBlockType.TypeId, infoBlock.IBlockId),
                                string.Format("{0}?type_id={1}&iblock_id={2}", elementsListName, infoBlockType.TypeId, infoBlock.IBlockId),
                                string.Format("IBlockEdit.aspx?id={0}&type_id={1}", infoBlock.IBlockId, infoBlockType.TypeId),
                            });
                        menuItem.Icon = "iblock_menu_icon_iblocks";
                        menuItem.PageIcon = "iblock_page_icon_iblocks";
                        menuItem.Dynamic = true;
                        menuItem.ModuleId = ModuleId;
                        menuItem.Sorting = infoBlock.Sort;
                        // The block is expandable unless the query above reported it as having no
                        // sections.
                        menuItem.RegardAsHasChildren = !iblocksWithoutSections.Contains(infoBlock.IBlockId);

                        // Добавляем его в массив меню "Информационные блоки" для выбранного типа ИБ
                        menuTypeItems.Add(menuItem);

                        // Only open blocks get their section tree built now; closed blocks rely on
                        // the sub-menu request. When combined_list_mode is "N", an open block
                        // first gets an item that links to all of its elements.
                        if (isBlockOpened)
                        {
                            // Если текущий список без разделов(инфоэлементов) - добавить кнопку показа всего списка
                            if ("N".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"), StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Пункт меню информационных элементов
                                menuItem = new BXAdminMenuItem("menu_iblock_el_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId, infoBlock.ElementsName,
                                    string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}", elementsListName, infoBlockType.TypeId, infoBlock.IBlockId),
                                    "menu_iblock_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId,
                                    new string[] { string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}", infoBlockType.TypeId, infoBlock.IBlockId),
                                        string.Format("{0}?type_id={1}&iblock_id={2}", elementsListName, infoBlockType.TypeId, infoBlock.IBlockId),
                                    });
                                menuItem.Icon = "iblock_menu_icon_elements";
                                menuItem.PageIcon = "iblock_page_icon_elements";
                                menuItem.Sorting = infoBlock.Sort;
                                menuItem.ModuleId = ModuleId;

                                menuBlockItems.Add(menuItem);
                            }

                            // The stack holds the chain of ancestors of the current section, with
                            // the nearest parent on top. This requires each section to come after
                            // its parent in the tree list.
                            Stack<int> sectionIds = new Stack<int>();
                            BXInfoBlockSectionCollectionOld ibSections = infoBlock.GetTree(BXOptionManager.GetOptionInt("iblock", "iblock_menu_max_depth", 0));
                            foreach (BXInfoBlockSectionOld section in ibSections)
                            {
                                // Entries are popped until the top is the current section's
                                // parent. With sections 40, 41 (child of 40), 42 (child of 41) and
                                // 43 (child of 40), reaching 43 pops 42 and 41 and stops at 40. A
                                // root section empties the stack.
                                while (sectionIds.Count > 0 && sectionIds.Peek() != section.ParentSectionId)
                                {
                                    sectionIds.Pop();
                                }

                                string parentPath = "";
                                // Stack enumeration runs from top to bottom, and each id is put in
                                // front of the path. A stack with 41 on top and 40 below gives
                                // "_40_41", root first.
                                foreach (int parentId in sectionIds)
                                {
                                    parentPath = "_" + parentId + parentPath;
                                }

                                // The id has the same shape the sub-menu regex parses. Its parent
                                // id is the block id plus the ancestor path, which is exactly the
                                // id of the parent section's item, or of the block item for a root
                                // section.
                                menuItem = new BXAdminMenuItem("menu_iblock_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId + parentPath + "_" + section.SectionId, section.Name,
                                    string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", sectionsListName, infoBlockType.TypeId, infoBlock.IBlockId, section.SectionId),
                                    "menu_iblock_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId + parentPath,
                                    new string[] { string.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", infoBlockType.TypeId, infoBlock.IBlockId, section.SectionId),
                                        string.Format("{0}?type_id={1}&iblock_id={2}&section_id={3}", sectionsListName, infoBlockType.TypeId, infoBlock.IBlockId, section.SectionId),
                                        string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", infoBlockType.TypeId, infoBlock.IBlockId, section.SectionId)
                                    });
                                menuItem.Icon = "iblock_menu_icon_sections";
                                menuItem.PageIcon = "iblock_page_icon_sections";
                                menuItem.Sorting = section.Sort;
                                menuItem.ModuleId = ModuleId;

                                menuBlockItems.Add(menuItem);
                                // The section is pushed only after its item is built, so it acts
                                // as an ancestor for the sections that follow it, but not for
                                // itself.
                                sectionIds.Push(section.SectionId);

                                // Если текущий список без разделов(инфоэлементов) - добавить кнопку показа всего списка
                                if ("N".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"), StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Пункт меню информационных элементов
                                    string sectionIdentifier = "";
                                    // This runs after the push, so the path includes the current
                                    // section. Section 41 under 40 in block 12, type 3 gets
                                    // "menu_iblock_el_12_3_40_41_41", with parent
                                    // "menu_iblock_12_3_40_41", which is the section's own item.
                                    foreach (int parentId in sectionIds)
                                    {
                                        sectionIdentifier = "_" + parentId + sectionIdentifier;
                                    }

                                    menuItem = new BXAdminMenuItem("menu_iblock_el_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId + sectionIdentifier + "_" + section.SectionId, infoBlock.ElementsName,
                                        string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", elementsListName, infoBlockType.TypeId, infoBlock.IBlockId, section.SectionId),
                                        "menu_iblock_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId + sectionIdentifier,
                                        new string[] { string.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", infoBlockType.TypeId, infoBlock.IBlockId, section.SectionId),
                                            string.Format("{0}?type_id={1}&iblock_id={2}&section_id={3}", sectionsListName, infoBlockType.TypeId, infoBlock.IBlockId, section.SectionId),
                                            string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", infoBlockType.TypeId, infoBlock.IBlockId, section.SectionId)
                                        });
                                    menuItem.Icon = "iblock_menu_icon_elements";
                                    menuItem.PageIcon = "iblock_page_icon_elements";
                                    menuItem.Sorting = section.Sort;
                                    menuItem.ModuleId = ModuleId;

                                    menuBlockItems.Add(menuItem);
                                }
                            }
                        }

                        // The block's children are added flat, right after the block item, and
                        // take their nesting from their parent ids.
                        menuTypeItems.AddRange(menuBlockItems);
                    }
                    else
                    {
                        // Пункт меню информационного блока
                        menuItem = new BXAdminMenuItem("menu_iblock_" + infoBlock.IBlockId + "_" + infoBlockType.TypeId, infoBlock.Name,
                            string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}", elementsListName, infoBlockType.TypeId, infoBlock.IBlockId),
                            "menu_iblock_type_" + infoBlockType.TypeId,
                            new string[] { string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}", infoBlockType.TypeId, infoBlock.IBlockId),
                            string.Format("{0}?type_id={1}&iblock_id={2}", elementsListName, infoBlockType.TypeId, infoBlock.IBlockId)});
                        menuItem.Icon = "iblock_menu_icon_iblocks";
                        menuItem.PageIcon = "iblock_page_icon_iblocks";
                        menuItem.ModuleId = ModuleId;

                        // Добавляем его в массив меню "Информационные блоки" для выбранного типа ИБ
                        menuTypeItems.Add(menuItem);
                    }
                }

                // The principal is read again for each type. Every type is checked against the
                // same current user.
                BXPrincipal principal = HttpContext.Current.User as BXPrincipal;
                // A type appears when the user administers blocks, or when at least one of its
                // blocks is visible. Its block items are added first, then the type item, which
                // takes the translated caption when there is one and the sort value 200 plus the
                // counter.
                if (principal.IsCanOperate("IBlockAdmin") || menuTypeItems.Count > 0)
                {
                    adminMenu.AddRange(menuTypeItems);

                    // Добавляем меню каждого типа ИБ
                    menuItem = new BXAdminMenuItem("menu_iblock_type_" + infoBlockType.TypeId,
                        typeHasTranslation ? langMap[infoBlockType.TypeId][strLanguageID].Name : infoBlockType.Name,
                        "/nordenex/admin/IBlockAdmin.aspx?type_id=" + infoBlockType.TypeId, "global_menu_content",
                        new string[] { "/nordenex/admin/IBlockEdit.aspx?type_id=" + infoBlockType.TypeId,
                                "IBlockSectionEdit.aspx?type_id=" + infoBlockType.TypeId, sectionsListName + "?type_id=" + infoBlockType.TypeId,
                                "IBlockElementEdit.aspx?type_id=" +infoBlockType.TypeId, elementsListName + "?type_id=" + infoBlockType.TypeId,
                                "IBlockAdmin.aspx?type_id=" + infoBlockType.TypeId}, 200 + typeMenuSort);
                    menuItem.Icon = "iblock_menu_icon_types";
                    menuItem.PageIcon = "iblock_page_icon_types";

                    adminMenu.Add(menuItem);
                }
            }

            // Users with the view right also get the module root item "menu_iblock" (sort 300)
            // and, under it, the type list item. Both captions are HTML-encoded.
            if (((HttpContext.Current.User as BXPrincipal).IsCanOperate("IBlockView")))
            {
                // Добавляем остальные пункты меню
                menuItem = new BXAdminMenuItem("menu_iblock", HttpContext.Current.Server.HtmlEncode(GetMessage("Module.InfBlocks")), "/nordenex/admin/IBlockIndex.aspx",
                    "global_menu_content", new string[] { }, 300);
                menuItem.Icon = "iblock_menu_icon_settings";
                menuItem.PageIcon = "iblock_page_icon_settings";
                menuItem.ModuleId = ModuleId;

                adminMenu.Add(menuItem);

                // Its parent id "menu_iblock" places this item under the root item added just
                // before it.
                menuItem = new BXAdminMenuItem("menu_iblock_tl", HttpContext.Current.Server.HtmlEncode(GetMessage("Module.ITypes")), "/nordenex/admin/IBlockTypeList.aspx",
                    "menu_iblock", new string[] { @"/nordenex/admin/IBlockTypeEdit.aspx" }, 300);
                menuItem.ModuleId = ModuleId;

                adminMenu.Add(menuItem);
            }

            return adminMenu;
        }

        /// <summary>
        /// Возвращает локализированное сообщение для указанного ключа из файла локализации модуля и выполняет его HTML-кодирование.
        /// </summary>
        /// <param name="key">Ключ для поиска</param>
        /// <returns>Локализированное сообщение</returns>
        public static string GetMessage(string key)
        {
            // Passes encode as false, so the text comes back unencoded.
            return GetMessage(key, false);
        }

        /// <summary>
        /// Возвращает локализированное сообщение для указанного ключа из файла локализации модуля и выполняет его HTML-кодирование.
        /// </summary>
        /// <param name="key">Ключ для поиска</param>
        /// <param name="encode">HTML-кодировать результат</param>
        /// <returns>Локализированное сообщение</returns>
		public static string GetMessage(string key, bool encode)
		{
			// A null file means the module's own message set is used.
			return GetMessage(null, key, encode);
		}

		/// <summary>
		/// Возвращает локализированное сообщение для указанного ключа из файла локализации модуля и выполняет его HTML-кодирование.
		/// </summary>
		/// <param name="file">Файл локализации. Если значение не указано, то файл не используется.</param>
		/// <param name="key">Ключ для поиска</param>
		/// <returns>Локализированное сообщение</returns>
		public static string GetMessage(string file, string key)
		{
			return GetMessage(file, key, false);
		}

		/// <summary>
		/// Возвращает локализированное сообщение для указанного ключа из файла локализации модуля и выполняет его HTML-кодирование.
		/// </summary>
        /// <param name="file">Файл локализации. Если значение не указано, то файл не используется.</param>
		/// <param name="key">Ключ для поиска</param>
		/// <param name="encode">HTML-кодировать результат</param>
		/// <returns>Локализированное сообщение</returns>
		public static string GetMessage(string file, string key, bool encode)
        {
            // A null or empty key is rejected before any lookup.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

			// With no file, the message comes from the "iblock" module messages. Otherwise the
			// file name is put under "~/nordenex/modules/iblock/", so "x" is read from
			// "~/nordenex/modules/iblock/x".
			string result = string.IsNullOrEmpty(file) ? Nordenex.Services.BXLoc.GetModuleMessage("iblock", key) : Nordenex.Services.BXLoc.GetMessage("~/nordenex/modules/iblock/" + file, key);
			if (encode)
			{
				// Encoding is applied only on request, after the lookup.
				result = HttpUtility.HtmlEncode(result);
			}
            return result;
        }

        /// <summary>
        /// Использовать визуальный редактор при отображении полей
        /// </summary>
        /// <returns></returns>
        public static bool UseVisualEditor()
        {
            // Only "Y", in any case, turns the editor on. The option defaults to "N", and any
            // other value returns false.
            if (!"Y".Equals(BXOptionManager
                .GetOptionString("iblock", "use_visual_editor", "N"), StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            return true;
        }

		
        /// <summary>
        /// Возвращает объект, выполняющий установку и удаление модуля
        /// </summary>
        /// <returns></returns>
        public override BXModuleInstaller GetInstaller()
        {
            // The installer is given this module instance to work with.
            return new BXIBlockModuleInstaller(this);
        }

    }
}
