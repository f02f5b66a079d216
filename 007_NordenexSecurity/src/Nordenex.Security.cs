/*
 * Security module for a host module framework. The attributes subscribe it to the admin-menu build
 * event and the mail-event registration event. ReceiveMessage handles the admin-menu action by
 * returning GetAdminMenu's items, and only users allowed the admin-management operation get any.
 * All localization overloads funnel into one lookup that HTML-encodes by default. LogAttack turns
 * the current request and user into a text block and logs it as a security message.
 * BXSecurityModuleOperations holds the operation names the module checks.
 */
using System;
using System.Data.SqlClient;
using System.Security.Permissions;
using System.Text;
using System.Web;
using System.Web.Security;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex.Security
{
    //-----------------------------------------------------------------------

    [BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "Security")]
    [BXModuleAsEventListener("Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", "Security")]
    public class BXSecurityModule : BXModule
    {
        /// <summary>
        /// Id, name and description all come from BXSecurityModuleConfiguration. The static
        /// localization helpers use the same configuration Id, so instance and static code share
        /// one module id.
        /// </summary>
        public override string ModuleId
        {
            get
            {
                return BXSecurityModuleConfiguration.Id;
            }
        }

        public override string Name
        {
            get
            {
                return BXSecurityModuleConfiguration.Name;
            }
        }

        public override string Description
        {
            get
            {
                return BXSecurityModuleConfiguration.Description;
            }
        }

        /// <summary>
        /// A null command is ignored. The action name is matched without regard to case, and the
        /// result is stored under this module's full type name.
        /// </summary>
        public override void ReceiveMessage(BXCommand command)
        {
            if (command == null)
                return;

            if (String.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", StringComparison.OrdinalIgnoreCase))
            {
                command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, GetAdminMenu()));
            }
        }

        #region Localization

        /// <summary>
        /// Each overload fills in defaults. Without a file, the module-wide table is searched. The
        /// Raw variants skip HTML encoding.
        /// </summary>
        public static string GetMessage(string key)
        {
            return GetMessage(null, key, true);
        }

        public static string GetMessageRaw(string key)
        {
            return GetMessage(null, key, false);
        }

        public static string GetMessage(string key, bool htmlEncode)
        {
            return GetMessage(null, key, htmlEncode);
        }

        public static string GetMessage(string file, string key)
        {
            return GetMessage(file, key, true);
        }

        public static string GetMessageRaw(string file, string key)
        {
            return GetMessage(file, key, false);
        }

        /// <summary>
        /// An empty or null key throws ArgumentException. With a file, the file is appended to the
        /// module path and looked up there. A missing or empty message returns String.Empty rather
        /// than null. For example, GetMessage("Menu.Toolbar.Security") does a module-wide lookup
        /// and encodes the result.
        /// </summary>
        public static string GetMessage(string file, string key, bool htmlEncode)
        {
            if (String.IsNullOrEmpty(key))
                throw new ArgumentException("Is not defined!", "key");

            string message = String.IsNullOrEmpty(file)
                ? BXLoc.GetModuleMessage(BXSecurityModuleConfiguration.Id, key)
                : BXLoc.GetMessage(BXSecurityModuleConfiguration.Path + file, key);
            if (String.IsNullOrEmpty(message))
                return String.Empty;

            return htmlEncode
                ? HttpUtility.HtmlEncode(message)
                : message;
        }

        #endregion

        /// <summary>
        /// When the permission check fails, the method returns an empty collection, not null, so
        /// callers can always add its items.
        /// </summary>
        public BXAdminMenuItemCollection GetAdminMenu()
        {
            BXAdminMenuItemCollection menu = new BXAdminMenuItemCollection();

            if (!BXPrincipal.Current.IsCanOperate(BXSecurityModuleOperations.AdminManagement))
                return menu;

            // The fourth argument is "global_menu_settings", and 75 is the last argument.
            BXAdminMenuItem item = new BXAdminMenuItem("bxsecurity_security", GetMessage("Menu.Toolbar.Security"), "/nordenex/admin/SecurityIndex.aspx", "global_menu_settings", null, 75);
            item.Icon = "security_menu_icon";
            item.PageIcon = "security_page_icon";
            item.IndexIcon = "title";
            item.ModuleId = ModuleId;

            menu.Add(item);
            // This item's fourth argument repeats the first item's id, "bxsecurity_security", and
            // its last argument is 10.
            item = new BXAdminMenuItem("bxsecurity_securityfilter", GetMessage("Menu.Toolbar.SecurityFilter"), "/nordenex/admin/SecurityFilter.aspx", "bxsecurity_security", null, 10);
            item.ModuleId = ModuleId;
            item.IndexIcon = "secirity_page_icon";
            menu.Add(item);

            return menu;
        }

        

        /// <summary>
        /// A new installer is created on each call and given this module instance.
        /// </summary>
        public override BXModuleInstaller GetInstaller()
        {
            return new BXSecurityModuleInstaller(this);
        }

        /// <summary>
        /// The context parameter is dereferenced without a check, so it must not be null. Each
        /// request detail is added as a "Label: value" line only when it is present. The attack
        /// type's integer value becomes the log code.
        /// </summary>
        internal static void LogAttack(string title, BXSecurityAttackType type, HttpContext context, string info)
        {
            BXLogMessage message = new BXLogMessage();
            // The raw variant is used because the text is stored in the log, not written into
            // HTML.
            message.Source = BXSecurityModule.GetMessageRaw("LogAttackSource");
            message.Title = title;
            message.MessageType = BXLogMessageType.Security;
            message.Code = (int)type;

            HttpRequest request = context.Request;
            StringBuilder builder = new StringBuilder();

            if (!String.IsNullOrEmpty(request.UserHostAddress))
            {
                builder.Append("IP: ");
                builder.AppendLine(request.UserHostAddress);
            }

            if (!String.IsNullOrEmpty(request.UserHostName))
            {
                builder.Append("Host: ");
                builder.AppendLine(request.UserHostName);
            }

            if (!String.IsNullOrEmpty(request.UserAgent))
            {
                builder.Append("User Agent: ");
                builder.AppendLine(request.UserAgent);
            }

            // Each part is checked in turn so a missing user or identity cannot throw.
            // Unauthenticated requests get no User line.
            if (context.User != null && context.User.Identity != null && context.User.Identity.IsAuthenticated)
            {
                builder.Append("User: ");
                // A BXIdentity is written as "name [id]". Any other identity writes only its name.
                BXIdentity identity = context.User.Identity as BXIdentity;
                if (identity != null)
                {
                    builder.AppendLine(identity.Name + " [" + identity.Id + "]");
                }
                else
                {
                    builder.AppendLine(context.User.Identity.Name);
                }
            }

            if (request.Url != null)
            {
                builder.Append("URL: ");
                builder.AppendLine(request.Url.PathAndQuery);
            }

            if (request.UrlReferrer != null)
            {
                builder.Append("Referrer: ");
                builder.AppendLine(request.UrlReferrer.ToString());
            }

            if (!String.IsNullOrEmpty(info))
            {
                // Unlike the other fields, "Info:" ends its own line and the text goes on the next
                // line, so multi-line info stays readable.
                builder.AppendLine("Info: ");
                builder.AppendLine(info);
            }

            message.Message = builder.ToString();
            builder.Length = 0;
            BXLogService.LogAll(message);
        }
    }

    /// <summary>
    /// Constant names for the permission operations the module checks. GetAdminMenu checks
    /// AdminManagement.
    /// </summary>
    public static class BXSecurityModuleOperations
    {
        #region Константы

        public static readonly string AdminManagement = "SecurityAdminManagement";
        public static readonly string FilterPassthrough = "SecurityFilterPassthrough";   

        #endregion

        #region Методы

        /// <summary>
        /// Возвращает наименования всех возможных действий в данном модуле.
        /// </summary>
        /// <returns>Коллекция строк с наименованиями действий.</returns>
        public static string[] GetNames()
        {
            // A new array is built on each call, so a caller that changes it does not affect the
            // fields or later calls.
            return new string[]{AdminManagement, FilterPassthrough};
        }

        #endregion
    }
}
