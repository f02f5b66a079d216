/*
 * Builds the admin navigation menu from command listeners and renders parts of it as HTML. A
 * command is broadcast to listeners, and every collection they return is merged, sorted with one
 * shared comparer and linked into a tree by parent id. The active path is found by matching the
 * request path and query against item URLs, or by an item id stored for the request through
 * SetSelected. Open sections and width come from the "admin_menu"/"pos" profile option.
 * ShowSectionIndex runs the steps in order: resolve the view mode, emit the reload script, build
 * the menu, find active and open sections, then render the chosen section as a tree, icons or a
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using System.Web.SessionState;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.Modules;

namespace Nordenex.Modules
{
    public static class BXAdminMenuManager
    {
        /// <summary>
        /// One comparer instance is reused for every sort in this class, both for the merged menu
        /// and for sub-menus.
        /// </summary>
        private static BXAdminMenuItemsComparer comparer = new BXAdminMenuItemsComparer();

        /// <summary>
        /// Passing an empty listener array means no filter is set, so every listener of
        /// OnBuildAdminMenu is asked for items.
        /// </summary>
        public static BXAdminMenuItemCollection GetModulesMenu(string[] arOpenSections)
        {
            return BXAdminMenuManager.GetModulesMenu(new string[0], arOpenSections);
        }

        /// <summary>
        /// Collects the collections returned by listeners, concatenates them, sorts them and links
        /// them into a tree. MakeMenuTree decides what survives, so roots without children are not
        /// returned.
        /// </summary>
        public static BXAdminMenuItemCollection GetModulesMenu(string[] arListeners, string[] arOpenSections)
        {
            BXAdminMenuItemCollection ar = new BXAdminMenuItemCollection();
            BXCommand cmd = new BXCommand("OnBuildAdminMenu");
            // With a filter, the listeners are copied into a new list and "Nordenex.Main.BXMain"
            // is always appended, so the caller's array is left unchanged. For example, ["X"]
            // becomes the filter ["X", "Nordenex.Main.BXMain"].
            if (arListeners.Length > 0)
            {
                List<string> lis = new List<string>(arListeners);
                lis.Add("Nordenex.Main.BXMain");
                cmd.FilterListeners = lis.ToArray();
            }
            // The open sections reach listeners as the "OpenSections" parameter, so each listener
            // can decide what to include for those sections.
            cmd.Parameters.Add("OpenSections", arOpenSections);
            cmd.Send(typeof(BXAdminMenuManager));

            // Results whose status is not Ok, or whose value is not a BXAdminMenuItemCollection,
            // are skipped without error. Concatenation follows the dictionary's enumeration order,
            // and the sort below fixes the final order.
            foreach (KeyValuePair<string, BXCommandResult> item in cmd.CommandResultDictionary)
            {
                if (item.Value.CommandResult == BXCommandResultType.Ok)
                {
                    BXAdminMenuItemCollection mc = item.Value.Result as BXAdminMenuItemCollection;
                    if (mc != null)
                        ar.AddRange(mc);
                }
            }

            // The sort has to happen before tree building, because MakeMenuTree appends children
            // in list order, so siblings keep the sorted order.
            ar.Sort(comparer);

            return MakeMenuTree(ar);
        }

        /// <summary>
        /// Links items into a tree by ParentItem over repeated passes. A pass binds an item if its
        /// parent is empty (it becomes a root) or its parent is already bound. Looping stops when
        /// the list is empty or a pass binds nothing. Items whose parent never gets bound are
        /// dropped. ItemIds of bound items must be unique, because Dictionary.Add throws on a
        /// duplicate.
        /// </summary>
        public static BXAdminMenuItemCollection MakeMenuTree(BXAdminMenuItemCollection menuCollection)
        {
            BXAdminMenuItemCollection roots = new BXAdminMenuItemCollection();

            LinkedList<BXAdminMenuItem> menuList = new LinkedList<BXAdminMenuItem>(menuCollection);
            Dictionary<string, BXAdminMenuItem> items = new Dictionary<string, BXAdminMenuItem>();

            bool isBound = false, was_bind = true;
            while (menuList.Count > 0 && was_bind != false)
            {
                was_bind = false;
                // The list is non-empty here, which is checked by the loop condition, so First is
                // not null.
                LinkedListNode<BXAdminMenuItem> node = menuList.First;
                do
                {
                    isBound = false;
                    if (string.IsNullOrEmpty(node.Value.ParentItem))
                    {
                        roots.Add(node.Value);
                        items.Add(node.Value.ItemId, node.Value);
                        isBound = true;
                    }
                    else if (items.ContainsKey(node.Value.ParentItem))
                    {
                        items[node.Value.ParentItem].Children.Add(node.Value);
                        items.Add(node.Value.ItemId, node.Value);
                        isBound = true;
                    }
                    if (isBound)
                    {
                        // Once a node is removed it is detached, and its Next becomes null, so the
                        // pass ends right after this binding. Each pass therefore binds at most
                        // one item and the next pass restarts from the head. For example,
                        // [C(parent B), B(parent A), A(root)] takes three passes: A, then B, then
                        // C.
                        menuList.Remove(node);
                        was_bind = true;
                    }
                    node = node.Next;
                }
                while (node != null);
            }
            
            // Only roots that received at least one child are returned. A root whose children all
            // failed to bind, or that had none, is omitted.
            BXAdminMenuItemCollection result = new BXAdminMenuItemCollection();
            for (int i = 0; i < roots.Count; i++)
            {
                if (roots[i].Children.Count > 0)
                    result.Add(roots[i]);
            }
            return result;
        }

        /// <summary>
        /// Whatever list the caller passed is replaced. The "sections" value is split on commas
        /// with no trimming, so "a, b" yields "a" and " b", and an empty value yields one empty
        /// entry.
        /// </summary>
        public static void SearchOpenSections(ref List<string> openSections)
        {
            openSections = new List<string>();
            //Get open menu sections from user profile options
            BXProfileValue po = BXProfileManager<BXProfileValue>.GetOption("admin_menu", "pos", new BXProfileValue());
            if (po.ContainsKey("sections"))
            {
                string[] oss = po["sections"].Split(',');
                openSections.AddRange(oss);
            }
        }

        /// <summary>
        /// Returns null when the option or its "width" entry is missing.
        /// </summary>
        public static int? GetWidth()
        {
            BXProfileValue width = BXProfileManager<BXProfileValue>.GetOption("admin_menu", "pos", null);
            if (width == null || !width.ContainsKey("width"))
                return null;
            try
            {
                return Convert.ToInt32(width["width"]);
            }
            catch (FormatException)
            {
                // A width that is not a number deletes the whole "pos" option, sections included,
                // so later calls return null without failing again. Only a FormatException is
                // handled here.
                BXProfileManager<BXProfileValue>.DeleteOption("admin_menu", "pos", false);
                return null;
            }
        }

        /// <summary>
        /// Both ids are required. Listeners of OnBuildAdminSubMenu are asked, and the first Ok
        /// result in enumeration order that is a collection is sorted in place and returned.
        /// Returns null if no listener supplies one.
        /// </summary>
        public static BXAdminMenuItemCollection GetModuleSubMenu(string moduleId, string itemId)
        {
            if (string.IsNullOrEmpty(moduleId))
                throw new ArgumentException("Parameter is not specified!", "moduleId");
            if (string.IsNullOrEmpty(itemId))
                throw new ArgumentException("Parameter is not specified!", "itemId");

            BXAdminMenuItemCollection res = null;

            BXCommand cmd = new BXCommand("OnBuildAdminSubMenu");
            cmd.Parameters.Add("moduleId", moduleId);
            cmd.Parameters.Add("itemId", itemId);
            cmd.Send(typeof(BXAdminMenuManager));

            Dictionary<string, BXCommandResult> ans = cmd.CommandResultDictionary;
            foreach (KeyValuePair<string, BXCommandResult> item in ans)
                if (item.Value.CommandResult == BXCommandResultType.Ok)
                {
                    res = item.Value.Result as BXAdminMenuItemCollection;
                    if (res != null)
                    {
                        res.Sort(comparer);
                        break;
                    }
                }

            return res;
        }

        /// <summary>
        /// activeSections and activeMenuKey are outputs. The search stops at the first root whose
        /// subtree holds a match. If nothing matched and activeSections is still null, it defaults
        /// to the first root's id. That default is skipped when the caller passed a non-null list
        /// in.
        /// </summary>
        public static void SearchActiveSections(BXAdminMenuItemCollection menu, ref List<string> activeSections, ref string activeMenuKey)
        {
            foreach (BXAdminMenuItem itm in menu)
            {
                if (SearchActiveSectionsRecursive(itm, new List<string>(), ref activeSections, ref activeMenuKey))
                    break;
            }
            //if active section is not detected choose first item by default
            if (activeSections == null && menu.Count > 0)
            {
                activeSections = new List<string>();
                activeSections.Add(menu[0].ItemId);
            }
        }

        /// <summary>
        /// This private key object cannot collide with other HttpContext.Items entries. SetSelected
        /// writes it and the search reads it, and it lasts only for the current request.
        /// </summary>
        static readonly object SelectedKey = new object();

        /// <summary>
        /// sections works as a stack of container ids from the root down to this item. Returns true
        /// when this item or any descendant is active. A matching descendant takes precedence over
        /// this item's own match, so the deepest match sets the outputs.
        /// </summary>
        private static bool SearchActiveSectionsRecursive(BXAdminMenuItem menuItem, List<string> sections, ref List<string> activeSections, ref string activeMenuKey)
        {
            if (menuItem.Children.Count > 0)
                sections.Add(menuItem.ItemId);

            bool isActive = false;
            // An item id stored with SetSelected marks the item active without any URL check.
            string selected = HttpContext.Current.Items.Contains(SelectedKey) ? HttpContext.Current.Items[SelectedKey] as string : null;
            if (selected != null && menuItem.ItemId == selected)
            {
                isActive = true;
            }
            else
            {
                List<string> urls = new List<string>();
                urls.Add(menuItem.Url);
                foreach (string addUrl in menuItem.AdditionalUrls)
                    urls.Add(addUrl);

                // The application's virtual path is removed from the request path so it can be
                // compared with menu URLs. For example, application "/site" and path
                // "/site/nordenex/admin/a.aspx" give "/nordenex/admin/a.aspx".
                string requestPath = HttpContext.Current.Request.Path;
                // When the application sits at "/", the path is left as it is.
                if (HttpContext.Current.Request.ApplicationPath.Length > 0 &&
                    !HttpContext.Current.Request.ApplicationPath.Equals("/", StringComparison.InvariantCultureIgnoreCase))
                    requestPath = HttpContext.Current.Request.Path.Substring(HttpContext.Current.Request.ApplicationPath.Length);

                foreach (string url in urls)
                {
                    if (!String.IsNullOrEmpty(url))
                    {
                        //Preliminary away
                        string testUrl = url;
                        // Relative menu URLs are treated as paths under the admin folder. For
                        // example, "a.aspx" becomes "/nordenex/admin/a.aspx". The check ignores
                        // case.
                        if (!testUrl.StartsWith("/nordenex/admin/", StringComparison.InvariantCultureIgnoreCase))
                            testUrl = "/nordenex/admin/" + testUrl;

                        // This is a prefix match, so "user" (becoming "/nordenex/admin/user") also
                        // matches "/nordenex/admin/user_edit.aspx". Request.Path has no query
                        // string, so URLs that contain "?" fall through to the check below.
                        if (requestPath.StartsWith(testUrl, StringComparison.InvariantCultureIgnoreCase))
                        {
                            isActive = true;
                            break;
                        }

                        //Check for exact match
                        int qp = testUrl.IndexOf("?");
                        if (qp > -1)
                        {
                            string baseLink = testUrl.Substring(0, qp);
                            if (baseLink.Equals(requestPath, StringComparison.InvariantCultureIgnoreCase))
                            {
                                string queryString = testUrl.Substring(qp + 1);
                                string[] parts = queryString.Split('&');

                                bool queryMatch = true;

                                for (int i = 0; i < parts.Length; i++)
                                {
                                    int pos = parts[i].IndexOf("=");
                                    string name = "";
                                    string value = "";

                                    if (pos < 0)
                                    {
                                        name = parts[i];
                                    }
                                    else if (pos == 0)
                                    {
                                        // A part that starts with "=" has no name and is ignored.
                                        continue;
                                    }
                                    else
                                    {
                                        name = parts[i].Substring(0, pos);
                                        value = HttpUtility.UrlDecode(parts[i].Substring(pos + 1));
                                    }
                                    // The query string is checked before the form. The values are
                                    // compared with a case-sensitive comparison after URL-decoding
                                    // the menu's value.
                                    string param = HttpContext.Current.Request.QueryString[name];
                                    if (param == null)
                                        param = HttpContext.Current.Request.Form[name];
                                    if (param == null)
                                        param = String.Empty;
                                    if (param != value)
                                    {
                                        queryMatch = false;
                                        break;
                                    }
                                }

                                if (queryMatch)
                                {
                                    isActive = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Children are searched even when this item matched, which is what lets a deeper match
            // win. Searching stops at the first child subtree that is active.
            bool childActive = false;
            foreach (BXAdminMenuItem item in menuItem.Children)
                if (SearchActiveSectionsRecursive(item, sections, ref activeSections, ref activeMenuKey))
                {
                    childActive = true;
                    break;
                }

            // The path is recorded only when no descendant already recorded a deeper one.
            if (isActive && !childActive)
            {
                //If composite (non dynamic) item is active, the item must be included at activeSections 
                if (menuItem.Children.Count == 0)
                    sections.Add(menuItem.ItemId);

                // The path is copied because sections is popped and reused as the search
                // continues.
                activeSections = new List<string>(sections);
                activeMenuKey = menuItem.ItemId;
            }

            // Pops the id pushed on entry, so siblings see the correct path.
            if (menuItem.Children.Count > 0)
                sections.RemoveAt(sections.Count - 1);

            if (!isActive)
                return childActive;
            return true;
        }

        /// <summary>
        /// Resolves the view mode first. An explicit showMode is stored in the session (when one
        /// exists) and in the profile. Otherwise the session value is used, then the profile value
        /// with "icon" as default. Any value other than "icon" or "list" becomes "icon". Unless
        /// mode is "list", the output is wrapped in a div and preceded by a script that can reload
        /// it.
        /// </summary>
        public static void ShowSectionIndex(StringBuilder writer, string menuId, string moduleId, string showMode, string mode)
        {
            HttpSessionState session = HttpContext.Current.Session;

            if (!String.IsNullOrEmpty(showMode))
            {
                if (session != null)
                    HttpContext.Current.Session["AdminShowMode"] = showMode;
                BXProfileManager<string>.SetOption("view_mode", "pages", false, showMode);
            }
            else
            {
                if ((session != null) && (HttpContext.Current.Session["AdminShowMode"] != null))
                    showMode = HttpContext.Current.Session["AdminShowMode"].ToString();
                else
                {
                    showMode = BXProfileManager<string>.GetOption("view_mode", "pages", "icon");
                    if (session != null)
                        HttpContext.Current.Session["AdminShowMode"] = showMode;
                }
            }
            if (!"icon".Equals(showMode, StringComparison.InvariantCultureIgnoreCase) && !"list".Equals(showMode, StringComparison.InvariantCultureIgnoreCase))
                showMode = "icon";

            if (!"list".Equals(mode, StringComparison.InvariantCultureIgnoreCase))
            {
                writer.AppendLine("<div id=\"index_page_result_div\">");

                writer.AppendLine("<script type=\"text/javascript\">");
                writer.AppendLine("var module_index_table = new JCAdminList(\"module_index_table\");");
                writer.AppendLine("jsUtils.addEvent(window, \"unload\", function(){module_index_table.Destroy(true);});");

                writer.AppendLine("function LoadIndex(mode)");
                writer.AppendLine("{");
                writer.AppendLine("\tmodule_index_table.Destroy(false);");

                // "show_mode" and "mode" are left out because the reload URL supplies its own
                // values for both. Every other parameter is URL-encoded and carried over.
                string get_params = "";
                for (int i = 0; i < HttpContext.Current.Request.QueryString.Count; i++)
                {
                    string paramName = HttpContext.Current.Request.QueryString.AllKeys[i];
                    if (!"show_mode".Equals(paramName, StringComparison.InvariantCultureIgnoreCase) && !"mode".Equals(paramName, StringComparison.InvariantCultureIgnoreCase))
                        get_params += "&" + HttpUtility.UrlEncode(paramName) + "=" + HttpUtility.UrlEncode(HttpContext.Current.Request.QueryString[paramName]);
                }

                writer.AppendLine(String.Format("\tjsUtils.LoadPageToDiv(\"{0}?show_mode=\"+mode+\"&mode=list{1}\", \"index_page_result_div\");",
                    HttpContext.Current.Request.CurrentExecutionFilePath,
                    (!String.IsNullOrEmpty(get_params) ? "&" + get_params : "")));

                writer.AppendLine("}");
                writer.AppendLine("</script>");
            }

            // These checks run after the script has already been appended to writer.
            if (moduleId == null)
                throw new HttpException("Module identifier not found in request during delay load.");
            if (menuId == null)
                throw new HttpException("Item identifier not found in request during delay load.");

            #region Search active item and options
            List<string> activeSections = null, openSections = null;
            string activeMenuKey = null;

            // Limiting the listener filter to this module means the built menu holds only its
            // items, plus the main module's.
            string[] arModules = new string[] { moduleId };

            // The requested menu id goes first, followed by the profile's open sections. The whole
            // list is passed to listeners as OpenSections.
            List<string> openSect = new List<string>();
            openSect.Add(menuId);

            BXProfileValue po = BXProfileManager<BXProfileValue>.GetOption("admin_menu", "pos", new BXProfileValue());
            if (po.ContainsKey("sections"))
            {
                string[] oss = po["sections"].Split(',');
                foreach (string s in oss)
                    openSect.Add(s);
            }
            string[] arSec = openSect.ToArray();
            #endregion

            BXAdminMenuItemCollection menu = BXAdminMenuManager.GetModulesMenu(arModules, arSec);
            BXAdminMenuManager.SearchActiveSections(menu, ref activeSections, ref activeMenuKey);
            // openSections is read again from the profile, without menuId, and decides which
            // branches ShowMenu expands.
            BXAdminMenuManager.SearchOpenSections(ref openSections);

            BXAdminMenuManager.ShowSubMenu(menu, menuId, showMode, writer, activeSections, openSections, activeMenuKey);
            if (!"list".Equals(mode, StringComparison.InvariantCultureIgnoreCase))
                writer.AppendLine("</div>");
        }

        /// <summary>
        /// Same flow for several modules at once. Unlike the overload above, the session is used
        /// directly with no null check, and the module array must be non-empty.
        /// </summary>
        public static void ShowSectionIndex(StringBuilder writer, string menuId, string[] moduleIds, string showMode, string mode)
        {
            if (!String.IsNullOrEmpty(showMode))
            {
                HttpContext.Current.Session["AdminShowMode"] = showMode;
                BXProfileManager<string>.SetOption("view_mode", "pages", false, showMode);
            }
            else
            {
                if (HttpContext.Current.Session["AdminShowMode"] != null)
                    showMode = HttpContext.Current.Session["AdminShowMode"].ToString();
                else
                {
                    showMode = BXProfileManager<string>.GetOption("view_mode", "pages", "icon");
                    HttpContext.Current.Session["AdminShowMode"] = showMode;
                }
            }
            if (!"icon".Equals(showMode, StringComparison.InvariantCultureIgnoreCase) && !"list".Equals(showMode, StringComparison.InvariantCultureIgnoreCase))
                showMode = "icon";

            if (!"list".Equals(mode, StringComparison.InvariantCultureIgnoreCase))
            {
                writer.AppendLine("<div id=\"index_page_result_div\">");

                writer.AppendLine("<script type=\"text/javascript\">");
                writer.AppendLine("var module_index_table = new JCAdminList(\"module_index_table\");");
                writer.AppendLine("jsUtils.addEvent(window, \"unload\", function(){module_index_table.Destroy(true);});");

                writer.AppendLine("function LoadIndex(mode)");
                writer.AppendLine("{");
                writer.AppendLine("\tmodule_index_table.Destroy(false);");

                string get_params = "";
                for (int i = 0; i < HttpContext.Current.Request.QueryString.Count; i++)
                {
                    string paramName = HttpContext.Current.Request.QueryString.AllKeys[i];
                    if (!"show_mode".Equals(paramName, StringComparison.InvariantCultureIgnoreCase) && !"mode".Equals(paramName, StringComparison.InvariantCultureIgnoreCase))
                        get_params += "&" + HttpUtility.UrlEncode(paramName) + "=" + HttpUtility.UrlEncode(HttpContext.Current.Request.QueryString[paramName]);
                }

                writer.AppendLine(String.Format("\tjsUtils.LoadPageToDiv(\"{0}?show_mode=\"+mode+\"&mode=list{1}\", \"index_page_result_div\");",
                    HttpContext.Current.Request.CurrentExecutionFilePath,
                    (!String.IsNullOrEmpty(get_params) ? "&" + get_params : "")));

                writer.AppendLine("}");
                writer.AppendLine("</script>");
            }

            if (moduleIds == null || moduleIds.Length == 0)
                throw new HttpException("Module identifier not found in request during delay load.");
            if (menuId == null)
                throw new HttpException("Item identifier not found in request during delay load.");

            #region Search active item and options
            List<string> activeSections = null, openSections = null;
            string activeMenuKey = null;
            string[] arModules = moduleIds;

            List<string> openSect = new List<string>();
            openSect.Add(menuId);

            BXProfileValue po = BXProfileManager<BXProfileValue>.GetOption("admin_menu", "pos", new BXProfileValue());
            if (po.ContainsKey("sections"))
            {
                string[] oss = po["sections"].Split(',');
                foreach (string s in oss)
                    openSect.Add(s);
            }
            string[] arSec = openSect.ToArray();
            #endregion

            BXAdminMenuItemCollection menu = BXAdminMenuManager.GetModulesMenu(arModules, arSec);
            BXAdminMenuManager.SearchActiveSections(menu, ref activeSections, ref activeMenuKey);
            BXAdminMenuManager.SearchOpenSections(ref openSections);

            BXAdminMenuManager.ShowSubMenu(menu, menuId, showMode, writer, activeSections, openSections, activeMenuKey);
            if (!"list".Equals(mode, StringComparison.InvariantCultureIgnoreCase))
                writer.AppendLine("</div>");
        }

        /// <summary>
        /// Renders only the subtree whose ItemId equals menuId, and stops at the first item found.
        /// </summary>
        public static void ShowSubMenu(BXAdminMenuItemCollection menu, string menuId, string mode, StringBuilder writer, List<string> activeSections, List<string> openSections, string activeMenuKey)
        {
            foreach (BXAdminMenuItem item in menu)
                if (ShowSubMenu(item, menuId, writer, 0, mode, activeSections, openSections, activeMenuKey, menu))
                    break;
        }

        /// <summary>
        /// Only items with children can match. Unless mode is "menu", "icon" or "list", nothing is
        /// written, yet true is still returned. ShowSectionIndex always passes "icon" or "list"
        /// here.
        /// </summary>
        private static bool ShowSubMenu(BXAdminMenuItem item, string itemId, StringBuilder writer, int level, string mode, List<string> activeSections, List<string> openSections, string activeMenuKey, BXAdminMenuItemCollection menu)
        {
            if (item.Children.Count > 0)
            {
                if (item.ItemId == itemId)
                {
                    if ("menu".Equals(mode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Children of the found item are drawn at the found item's depth. For a
                        // root this is level 0.
                        foreach (BXAdminMenuItem m in item.Children)
                            ShowMenu(m, writer, level, activeSections, openSections, activeMenuKey);
                    }
                    else if ("icon".Equals(mode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ShowIcons(item, writer, activeSections, menu);
                    }
                    else if ("list".Equals(mode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ShowList(item, writer, activeSections, menu);
                    }
                    return true;
                }
                else
                {
                    foreach (BXAdminMenuItem child in item.Children)
                    {
                        if (ShowSubMenu(child, itemId, writer, level + 1, mode, activeSections, openSections, activeMenuKey, menu))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A branch is expanded when its item is on the active path or listed in the open sections,
        /// and both lists must be non-null. A dynamic item that is not expanded gets a plus sign
        /// that calls ToggleDynSection with the module id, item id and next level, so its children
        /// can be loaded later.
        /// </summary>
        private static void ShowMenu(BXAdminMenuItem menuItem, StringBuilder writer, int level, List<string> activeSections, List<string> openSections, string activeMenuKey)
        {
            bool hasChilren = menuItem.Children.Count > 0;
            bool useSubItems = activeSections.Contains(menuItem.ItemId) || openSections.Contains(menuItem.ItemId);

            writer.Append("<div class=\"menuline\"><table cellspacing=\"0\"><tr>");
            for (int i = 0; i < level; i++)
                writer.Append("<td><div class=\"menuindent\"></div></td>");

            if (menuItem.Dynamic && !useSubItems)
                writer.Append(String.Format("<td><div class=\"sign signplus\" onclick=\"JsAdminMenu.ToggleDynSection(this, '{0}', '{1}', '{2}')\"></div></td>",
                    menuItem.ModuleId, menuItem.ItemId, level + 1));
            else
                writer.Append(String.Format("<td><div class=\"sign {0}\" {1}></div></td>",
                    hasChilren ? (useSubItems ? "signminus" : "signplus") : "signdot",
                    hasChilren ? String.Format("onclick=\"JsAdminMenu.ToggleSection(this, '{0}', {1})\"", menuItem.ItemId, level + 1) : ""));

            // A non-empty Icon value is written as the id of an empty anchor, and no icon gives an
            // empty cell.
            writer.Append(String.Format("<td class=\"menuicon\">{0}</td>", (!String.IsNullOrEmpty(menuItem.Icon) ? String.Format("<a id=\"{0}\"></a>", menuItem.Icon) : "")));
            // Links get the application path prefixed unless the app is at the root. The item
            // equal to activeMenuKey gets class "active". An item with a null Url is shown as
            // plain text instead.
            if (menuItem.Url != null)
                writer.Append(String.Format("<td class=\"menutext\"><a href=\"{0}\" title=\"{1}\"{2}>{3}</a></td></tr></table>",
                    (HttpContext.Current.Request.ApplicationPath.Length > 0 && !HttpContext.Current.Request.ApplicationPath.Equals("/", StringComparison.InvariantCultureIgnoreCase) ? HttpContext.Current.Request.ApplicationPath : "") + menuItem.Url,
                    menuItem.Hint,
                    (menuItem.ItemId == activeMenuKey ? " class=\"active\"" : ""),
                    menuItem.Title
                ));
            else
                writer.Append(String.Format("<td class=\"menutext menutext-no-url\">{0}</td></tr></table>", menuItem.Title));

            if (hasChilren || menuItem.Dynamic)
            {
                // The container's id is the ItemId, which lets the toggle scripts find it. A
                // dynamic item without children still gets an empty container.
                writer.Append(String.Format("<div id=\"{0}\" style=\"display:{1};\">", menuItem.ItemId, (useSubItems ? "block" : "none")));
                // This amounts to "not dynamic or has children", so a dynamic item's children are
                // drawn only when they are already present.
                if (!menuItem.Dynamic || (menuItem.Dynamic && hasChilren))
                    foreach (BXAdminMenuItem child in menuItem.Children)
                        ShowMenu(child, writer, level + 1, activeSections, openSections, activeMenuKey);
                writer.Append("</div>");
            }
            writer.Append("</div>");
        }

        /// <summary>
        /// Walks the active path from the root and keeps the last non-empty PageIcon as the
        /// fallback. The walk stops at the first id that is not found. For example, with path
        /// [root, sec], where root has "p1" and sec has none, children without their own PageIcon
        /// use "p1".
        /// </summary>
        private static void ShowIcons(BXAdminMenuItem item, StringBuilder writer, List<string> activeSections, BXAdminMenuItemCollection menu)
        {
            string parentIcon = "";

            BXAdminMenuItemCollection subMenu = menu;
            foreach (string sName in activeSections)
            {
                BXAdminMenuItem subMenuItem = subMenu[sName];
                if (subMenuItem == null)
                    break;
                if (!String.IsNullOrEmpty(subMenuItem.PageIcon)) parentIcon = subMenuItem.PageIcon;
                subMenu = subMenuItem.Children;
                if (subMenu == null)
                    break;
            }

            foreach (BXAdminMenuItem menuItem in item.Children)
            {
                writer.Append("<div class=\"index-icon-block\" align=\"center\">");
                // Each child gets a linked icon block. Its PageIcon, or the fallback, becomes the
                // element id, and the URL is prefixed like in ShowMenu.
                writer.AppendFormat("<a href=\"{0}\" title=\"{1}\"><div class=\"index-icon\" id=\"{2}\"></div>", (HttpContext.Current.Request.ApplicationPath.Length > 0 && !HttpContext.Current.Request.ApplicationPath.Equals("/", StringComparison.InvariantCultureIgnoreCase) ? HttpContext.Current.Request.ApplicationPath : "") + menuItem.Url, menuItem.Hint, !String.IsNullOrEmpty(menuItem.PageIcon) ? menuItem.PageIcon : parentIcon);
                writer.AppendFormat("<div class=\"index-label\">{0}</div></a>", menuItem.Title);
                writer.Append("</div>");
            }
            // The clearing break keeps content that follows below the row of icon blocks.
            writer.Append("<br clear=\"all\">");
        }

        /// <summary>
        /// Same as ShowIcons, but uses Icon instead of PageIcon for both the fallback and each row,
        /// and writes one linked row per child.
        /// </summary>
        private static void ShowList(BXAdminMenuItem item, StringBuilder writer, List<string> activeSections, BXAdminMenuItemCollection menu)
        {
            string parentIcon = "";

            BXAdminMenuItemCollection subMenu = menu;
            foreach (string sName in activeSections)
            {
                BXAdminMenuItem subMenuItem = subMenu[sName];
                if (subMenuItem == null)
                    break;
                if (!String.IsNullOrEmpty(subMenuItem.Icon)) parentIcon = subMenuItem.Icon;
                subMenu = subMenuItem.Children;
                if (subMenu == null)
                    break;
            }

            foreach (BXAdminMenuItem menuItem in item.Children)
            {
                writer.AppendFormat("<div class=\"index-list\" id=\"{0}\"><a href=\"{1}\" title=\"{2}\">{3}</a></div>",
                    !String.IsNullOrEmpty(menuItem.Icon) ? menuItem.Icon : parentIcon,
                    (HttpContext.Current.Request.ApplicationPath.Length > 0 && !HttpContext.Current.Request.ApplicationPath.Equals("/", StringComparison.InvariantCultureIgnoreCase) ? HttpContext.Current.Request.ApplicationPath : "") + menuItem.Url,
                    menuItem.Hint,
                    menuItem.Title
                );
            }
        }

        /// <summary>
        /// Only affects the current request, and must be called before SearchActiveSections to
        /// count. The item with this id becomes active, while URL matching still applies to the
        /// other items.
        /// </summary>
        public static void SetSelected(string itemId)
        {
            HttpContext.Current.Items[SelectedKey] = itemId;
        }
    }
}
