/*
 * Installs the main module. InstallDB creates any missing records among three system roles with
 * fixed ids, the named role operations, a default language with an English fallback and a default
 * site, then installs the license. InstallFiles copies system files, InstallEvents creates mail
 * templates per language, and InstallData grants every operation to Admin and writes role security
 * policies. InstallAppConfiguration rewrites the web.config XmlDocument through a .NET 3.5 or .NET
 * 4 branch, chosen by the runtime's major version. Each branch passes configuration elements to
 * private Set* helpers, which either wipe and rebuild an element or fill in specific entries.
 * InstallData's policy table uses the ids 1 to 3 that InstallDB gives Admin, Guest and User, so
 * those policies land only when the roles exist with those ids.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.Main
{
    using System.Xml;
    using System.Web;
    using Nordenex.Configuration;
    using Nordenex.DataLayer;
    using Nordenex.IO;
    using Nordenex.Main.Extensions;
    using Nordenex.Modules;
    using Nordenex.Security;
    using Nordenex.Services;
    using Nordenex.Services.Text;

    /// <summary>
    /// Installer for the main module; the base class supplies the steps overridden here and members
    /// used below such as CopyModuleFiles and ModuleId.
    /// </summary>
    internal class BXMainModuleInstaller : BXModuleInstaller
    {
        /// <summary>
        /// Passes the owning BXMain to the base installer; no state is kept here, so every method
        /// works through static managers or the XML it is handed.
        /// </summary>
        public BXMainModuleInstaller(BXMain main) : base(main) { }

        /// <summary>
        /// Seeds roles, operations, languages and the default site; each item is created only when
        /// a lookup finds it missing, so running the step again leaves existing rows untouched.
        /// </summary>
        public override void InstallDB()
        {
            base.InstallDB();

            // системные роли

            string[] name = new string[] { "Admin", "Guest", "User" };
            // Role ids are tied to array position: Admin must get id 1, Guest 2 and User 3, and
            // InstallData later writes policies by exactly these ids.
            for (int i = 0; i < name.Length; i++)
                if (BXRoleManager.GetById(i + 1) == null)
                {
                    // Title and comment are read from the module's Install messages with keys
                    // built from the role name, e.g. Role.Admin.Title and Role.Admin.Comment; the
                    // third argument is true for all three roles.
                    BXRole role = BXRoleManager.Create(name[i], BXMain.GetModuleMessage("Install", "Role." + name[i] + ".Title"), true, BXMain.GetModuleMessage("Install", "Role." + name[i] + ".Comment"));
                    // Example: if id 2 is free but creating Guest returns id 7, role 7 is deleted
                    // and Guest stays absent; nothing here retries, so that slot simply remains
                    // empty.
                    if (role.RoleId != i + 1)
                        // роль создалась с новым номером, поэтому ее надо удалить
                        BXRoleManager.Delete(role.RoleId);
                }

            // создание системных операций

            foreach (string operationName in BXRoleOperation.Operations.GetNames())
                if (BXRoleOperationManager.GetByName(operationName) == null)
                    BXRoleOperationManager.Create(operationName, this.ModuleId);

            // создание языка и сайта по умолчанию

            string language = BXLoc.CurrentLocale.ToLowerInvariant();
            // The language id is the current locale lower-cased, e.g. "RU" becomes "ru"; a
            // language is created as the default only when none with that id exists, using culture
            // and name from the install messages.
            if (BXLanguage.GetById(language) == null)
            {
                BXLanguage bxLanguage = new BXLanguage()
                {
                    Id = language,
                    Culture = BXMain.GetModuleMessage("Install", "Language.Culture"),
                    Name = BXMain.GetModuleMessage("Install", "Language.Name"),
                    Default = true, Sort = 100, Active = true
                };
                // The default site created below takes this same id as its LanguageId.
                bxLanguage.Save();
            }
            // English is added as a non-default fallback only when the current language is
            // something else and no "en" entry exists; when the locale is already "en", the block
            // above covers it.
            if (language != "en" && BXLanguage.GetById("en") == null)
            {
                // язык английского в качестве запасного варианта
                BXLanguage bxLanguage = new BXLanguage()
                {
                    Id = "en",
                    Culture = "en-US",
                    Name = "English",
                    Default = false, Sort = 100, Active = true
                };
                bxLanguage.Save();
            }

            // сайт по умолчанию

            string siteid = "default";
            // The site id is fixed to "default"; an existing site with that id is left as is, even
            // if its language differs from the current one.
            if (BXSite.GetById(siteid) == null)
            {
                // Directory, DocRoot and ServerName are left empty and DomainLimited is false;
                // only the culture, name and title come from the install messages.
                BXSite bxSite = new BXSite()
                {
                    Id = siteid,
                    LanguageId = language,
                    Culture = BXMain.GetModuleMessage("Install", "Site.Culture"),
                    Name = BXMain.GetModuleMessage("Install", "Site.Name"),
                    SiteName = BXMain.GetModuleMessage("Install", "Site.Title"),
                    Default = true, Active = true, Sort = 100,
                    Directory = "", DocRoot = "", ServerName = "", DomainLimited = false
                };
                bxSite.Save();
            }

            // регистрация

            Activation.LicenseManager.Install();
        }

        /// <summary>
        /// Copies the module's install\system folder into the application's nordenex directory,
        /// with the leading ~ resolved by BXPath.MapPath.
        /// </summary>
        public override void InstallFiles()
        {
            CopyModuleFiles("install\\system", BXPath.MapPath("~/nordenex/"));
        }

        /// <summary>
        /// Rebuilds the IIS handlers list for .NET 3.5 from scratch, so any entry previously
        /// present, including one added by hand, is lost. It removes four ASP.NET AJAX handler
        /// names and then re-adds three of them with the 3.5 System.Web.Extensions types.
        /// </summary>
        private void SetHandlers35(XmlElement handlers)
        {
            // Removing index 0 until none remain clears every child; a forward index loop over the
            // live ChildNodes list would skip nodes as they shift down.
            while (handlers.ChildNodes.Count > 0)
                handlers.RemoveChild(handlers.ChildNodes[0]);

            // Each remove must come before the add that reuses the same name, because IIS applies
            // the collection in document order.
            handlers.Add("remove").Set("name", "WebServiceHandlerFactory-Integrated");
            handlers.Add("remove").Set("name", "ScriptHandlerFactory");
            handlers.Add("remove").Set("name", "ScriptHandlerFactoryAppServices");
            handlers.Add("remove").Set("name", "ScriptResource");
            // Catch-all mapping through aspnet_isapi.dll from the v2.0.50727 framework folder; its
            // preCondition restricts it to application pools in classic mode.
            handlers.Add("add")
                .Set("name", "All To ASP.NET")
                .Set("path", "*")
                .Set("verb", "*")
                .Set("type", "")
                .Set("modules", "IsapiModule")
                .Set("scriptProcessor", "%windir%\\Microsoft.NET\\Framework\\v2.0.50727\\aspnet_isapi.dll")
                .Set("resourceType", "Unspecified")
                .Set("requireAccess", "None")
                .Set("preCondition", "classicMode");

            // Maps GET requests for CaptchaImage.aspx to the product's captcha handler; it has no
            // preCondition, so it applies in either pipeline mode.
            handlers.Add("add")
                .Set("name", "CaptchaImage").Set("verb", "GET").Set("path", "CaptchaImage.aspx")
                .Set("type", "Nordenex.UI.CaptchaImageHandler");
            // These three AJAX handlers carry preCondition integratedMode; in classic mode the
            // httpHandlers entries written by SetHttpHandlers35 serve the same paths instead.
            handlers.Add("add")
                .Set("name", "ScriptHandlerFactory").Set("verb", "*").Set("path", "*.asmx").Set("preCondition", "integratedMode")
                .Set("type", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            handlers.Add("add")
                .Set("name", "ScriptHandlerFactoryAppServices").Set("verb", "*").Set("path", "*_AppService.axd").Set("preCondition", "integratedMode")
                .Set("type", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            handlers.Add("add")
                .Set("name", "ScriptResource").Set("verb", "GET,HEAD").Set("path", "ScriptResource.axd").Set("preCondition", "integratedMode")
                .Set("type", "System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
        }

        /// <summary>
        /// Framework 4 variant: after clearing, it writes only the classic-mode catch-all, pointing
        /// at the v4.0.30319 aspnet_isapi.dll, and the captcha handler; no AJAX removes or adds are
        /// emitted.
        /// </summary>
        private void SetHandlers4(XmlElement handlers)
        {
            while (handlers.ChildNodes.Count > 0)
                handlers.RemoveChild(handlers.ChildNodes[0]);

            handlers.Add("add")
                .Set("name", "All To ASP.NET")
                .Set("path", "*")
                .Set("verb", "*")
                .Set("type", "")
                .Set("modules", "IsapiModule")
                .Set("scriptProcessor", "%windir%\\Microsoft.NET\\Framework\\v4.0.30319\\aspnet_isapi.dll")
                .Set("resourceType", "Unspecified")
                .Set("requireAccess", "None")
                .Set("preCondition", "classicMode");

            handlers.Add("add")
                .Set("name", "CaptchaImage").Set("verb", "GET").Set("path", "CaptchaImage.aspx")
                .Set("type", "Nordenex.UI.CaptchaImageHandler");
        }

        /// <summary>
        /// Replaces the log service's provider list with a clear element and the single SQL log
        /// provider, whose name the callers also set as logService's defaultProvider.
        /// </summary>
        private void SetLogProviders(XmlElement providers)
        {
            while (providers.ChildNodes.Count > 0)
                providers.RemoveChild(providers.ChildNodes[0]);

            providers.Add("clear");
            providers.Add("add").Set("name", "BXSqlLogProvider").Set("type", "Nordenex.Services.BXSqlLogProvider");
        }

        /// <summary>
        /// Rewrites a modules list and serves both system.web/httpModules and
        /// system.webServer/modules. It emits remove entries only for those built-in names that the
        /// running application has loaded, then adds the session, script, authentication and
        /// product modules in a fixed order.
        /// </summary>
        private void SetModules35(XmlElement modules)
        {
            while (modules.ChildNodes.Count > 0)
                modules.RemoveChild(modules.ChildNodes[0]);

            // These are the names removed before being re-added below; any name not found in the
            // live module collection is dropped, so no remove targets an absent module.
            List<string> names = new List<string>(
                new string[] { "Session", "WindowsAuthentication", "FormsAuthentication", "ScriptModule" });

            // Without a current HttpContext, e.g. when installing outside a request, the lookup
            // throws; the empty catch then keeps all four names, so every remove is written.
            try
            {
                HttpModuleCollection coll = HttpContext.Current.ApplicationInstance.Modules;
                // Walking backwards lets RemoveAt drop the current item without shifting indices
                // still to visit. Example: with only Session and FormsAuthentication loaded, i=3
                // (ScriptModule) and i=1 (WindowsAuthentication) are removed, leaving two names.
                for (int i = names.Count - 1; i >= 0; i--)
                    if (coll.Get(names[i]) == null)
                        names.RemoveAt(i);
            }
            catch { }

            foreach (string name in names)
                modules.Add("remove").Set("name", name);

            // Add order is the order written to config: Session and ScriptModule first,
            // BXAuthorization before the Windows and Forms authentication modules, then
            // NordenexHttpModule and BXAuthentication last.
            modules.Add("add").Set("name", "Session").Set("type", "System.Web.SessionState.SessionStateModule");
            modules.Add("add").Set("name", "ScriptModule").Set("type",
                "System.Web.Handlers.ScriptModule, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            modules.Add("add").Set("name", "BXAuthorization").Set("type", "Nordenex.Security.BXAuthorizationModule");
            modules.Add("add").Set("name", "WindowsAuthentication").Set("type", "System.Web.Security.WindowsAuthenticationModule");
            modules.Add("add").Set("name", "FormsAuthentication").Set("type", "System.Web.Security.FormsAuthenticationModule");
            modules.Add("add").Set("name", "NordenexHttpModule").Set("type", "Nordenex.Main.NordenexHttpModule");
            modules.Add("add").Set("name", "BXAuthentication").Set("type", "Nordenex.Security.BXAuthenticationModule");
        }

        /// <summary>
        /// Same procedure as SetModules35, including the fallback when no HttpContext exists, but
        /// ScriptModule is neither removed nor added.
        /// </summary>
        private void SetModules4(XmlElement modules)
        {
            while (modules.ChildNodes.Count > 0)
                modules.RemoveChild(modules.ChildNodes[0]);

            List<string> names = new List<string>(new string[] { "Session", "WindowsAuthentication", "FormsAuthentication" });

            try
            {
                HttpModuleCollection coll = HttpContext.Current.ApplicationInstance.Modules;
                for (int i = names.Count - 1; i >= 0; i--)
                    if (coll.Get(names[i]) == null)
                        names.RemoveAt(i);
            }
            catch { }

            foreach (string name in names)
                modules.Add("remove").Set("name", name);

            modules.Add("add").Set("name", "Session").Set("type", "System.Web.SessionState.SessionStateModule");
            modules.Add("add").Set("name", "BXAuthorization").Set("type", "Nordenex.Security.BXAuthorizationModule");
            modules.Add("add").Set("name", "WindowsAuthentication").Set("type", "System.Web.Security.WindowsAuthenticationModule");
            modules.Add("add").Set("name", "FormsAuthentication").Set("type", "System.Web.Security.FormsAuthenticationModule");
            modules.Add("add").Set("name", "NordenexHttpModule").Set("type", "Nordenex.Main.NordenexHttpModule");
            modules.Add("add").Set("name", "BXAuthentication").Set("type", "Nordenex.Security.BXAuthenticationModule");
        }

        /// <summary>
        /// Builds system.web/httpHandlers, the list classic mode uses, for 3.5. After clearing, it
        /// writes the captcha handler and the three System.Web.Extensions handlers, each with
        /// validate set to false.
        /// </summary>
        private void SetHttpHandlers35(XmlElement httpHandlers)
        {
            while (httpHandlers.ChildNodes.Count > 0)
                httpHandlers.RemoveChild(httpHandlers.ChildNodes[0]);
            // Node gets the element name and an XPath predicate on verb and path; the attributes
            // Set writes repeat the values in that predicate.
            httpHandlers.Node("add", "[@verb='GET' and @path='CaptchaImage.aspx']")
                .Set("verb", "GET").Set("path", "CaptchaImage.aspx").Set("type", "Nordenex.UI.CaptchaImageHandler");
            XmlNode node1 = httpHandlers.SelectSingleNode("add[@verb='*' and @path='*.asmx']");
            if (node1 != null)
                httpHandlers.RemoveChild(node1);
            // A remove for *.asmx is written and the new add is inserted directly after it with
            // InsertAfter, so in document order the removal of the inherited *.asmx mapping
            // precedes its replacement.
            XmlElement removeNode = httpHandlers.Node("remove", "[@verb='*' and @path='*.asmx']")
                .Set("verb", "*").Set("path", "*.asmx");
            ((XmlElement)httpHandlers.InsertAfter(httpHandlers.OwnerDocument.CreateElement("add"), removeNode))
                .Set("verb", "*").Set("path", "*.asmx").Set("validate", "false")
                .Set("type", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            httpHandlers.Node("add", "[@verb='*' and @path='*_AppService.axd']")
                .Set("verb", "*").Set("path", "*_AppService.axd").Set("validate", "false")
                .Set("type", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            httpHandlers.Node("add", "[@verb='GET,HEAD' and @path='ScriptResource.axd']")
                .Set("verb", "GET,HEAD").Set("path", "ScriptResource.axd").Set("validate", "false")
                .Set("type", "System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
        }

        /// <summary>
        /// Framework 4 variant writes only the captcha handler into a cleared httpHandlers list.
        /// </summary>
        private void SetHttpHandlers4(XmlElement httpHandlers)
        {
            while (httpHandlers.ChildNodes.Count > 0)
                httpHandlers.RemoveChild(httpHandlers.ChildNodes[0]);
            httpHandlers.Node("add", "[@verb='GET' and @path='CaptchaImage.aspx']")
                .Set("verb", "GET").Set("path", "CaptchaImage.aspx").Set("type", "Nordenex.UI.CaptchaImageHandler");
        }

        /// <summary>
        /// Leaves only a clear element and the SQL role provider; callers set this provider name as
        /// roleManager's defaultProvider, so the two names must stay in step.
        /// </summary>
        private void SetRoleProviders(XmlElement providers)
        {
            while (providers.ChildNodes.Count > 0)
                providers.RemoveChild(providers.ChildNodes[0]);

            providers.Add("clear");
            providers.Add("add").Set("name", "BXSqlRoleProvider").Set("type", "Nordenex.Security.BXSqlRoleProvider");
        }

        /// <summary>
        /// Reduces the membership list to a clear element and one SQL membership provider that
        /// reads the BXConnectionString connection string; callers name this provider as
        /// membership's defaultProvider.
        /// </summary>
        private void SetMembershipProviders(XmlElement providers)
        {
            while (providers.ChildNodes.Count > 0)
                providers.RemoveChild(providers.ChildNodes[0]);

            providers.Add("clear");
            // All values are written as strings: maxInvalidPasswordAttempts is int.MaxValue, i.e.
            // "2147483647", passwords need at least 6 characters and no non-alphanumeric ones,
            // retrieval is off, reset is on and no question and answer are required.
            providers.Add("add")
                .Set("name", "BXSqlMembershipProvider")
                .Set("type", "Nordenex.Security.BXSqlMembershipProvider")
                .Set("connectionStringName", "BXConnectionString")
                .Set("enablePasswordRetrieval", "false")
                .Set("enablePasswordReset", "true")
                .Set("requiresCheckWord", "true")
                .Set("maxInvalidPasswordAttempts", int.MaxValue.ToString())
                .Set("minRequiredNonalphanumericCharacters", "0")
                .Set("minRequiredPasswordLength", "6")
                .Set("requiresQuestionAndAnswer", "false");
        }

        /// <summary>
        /// Registers six expression prefixes without clearing the element first, so other entries
        /// already under expressionBuilders stay; each call keys on expressionPrefix and sets only
        /// the type.
        /// </summary>
        private void SetExpressionBuilders(XmlElement expressionBuilders)
        {
            expressionBuilders.Node("add", "expressionPrefix", "Loc").Set("type", "Nordenex.Services.BXLocExpressionBuilder");
            expressionBuilders.Node("add", "expressionPrefix", "LocRaw").Set("type", "Nordenex.Services.BXLocRawExpressionBuilder");
            expressionBuilders.Node("add", "expressionPrefix", "Request").Set("type", "Nordenex.Components.RequestExpressionBuilder");
            expressionBuilders.Node("add", "expressionPrefix", "Parameters").Set("type", "Nordenex.Components.BXParamExpressionBuilder");
            expressionBuilders.Node("add", "expressionPrefix", "Results").Set("type", "Nordenex.Components.BXResultExpressionBuilder");
            expressionBuilders.Node("add", "expressionPrefix", "Options").Set("type", "Nordenex.Services.BXOptionsExpressionBuilder");
        }

        private void SetAssemblies35(XmlElement assemblies)
        {
            assemblies.Node("add", "assembly", "System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
            assemblies.Node("add", "assembly", "System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
            assemblies.Node("add", "assembly", "System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Web.Services, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Web.RegularExpressions, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Xml, Version=2.0.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
            assemblies.Node("add", "assembly", "System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
            assemblies.Node("add", "assembly", "System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            assemblies.Node("add", "assembly", "System.Xml.Linq, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
            assemblies.Node("add", "assembly", "System.Data.DataSetExtensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
        }

        private void SetAssemblies4(XmlElement assemblies)
        {
            assemblies.Node("add", "assembly", "System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
            assemblies.Node("add", "assembly", "System.Configuration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
            assemblies.Node("add", "assembly", "System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Web.Services, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Web.RegularExpressions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A");
            assemblies.Node("add", "assembly", "System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
        }

        /// <summary>
        /// Registers page tag prefixes; the predicates use starts-with on the assembly attribute,
        /// so they match a System.Web or System.Web.Extensions entry whatever version it names, and
        /// Set then writes the pinned version.
        /// </summary>
        private void SetPageControls35(XmlElement controls)
        {
            // Two asp entries share the namespace System.Web.UI and differ only in which assembly
            // name their assembly attribute starts with, so both tests are needed to keep them
            // apart.
            controls.Node("add", "[@tagPrefix='asp' and @namespace='System.Web.UI' and starts-with(@assembly, 'System.Web,')]")
                .Set("tagPrefix", "asp").Set("namespace", "System.Web.UI").Set("assembly", "System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            controls.Node("add", "[@tagPrefix='asp' and @namespace='System.Web.UI' and starts-with(@assembly, 'System.Web.Extensions,')]")
                .Set("tagPrefix", "asp").Set("namespace", "System.Web.UI").Set("assembly", "System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            controls.Node("add", "[@tagPrefix='asp' and @namespace='System.Web.UI.WebControls' and starts-with(@assembly, 'System.Web,')]")
                .Set("tagPrefix", "asp").Set("namespace", "System.Web.UI.WebControls").Set("assembly", "System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            controls.Node("add", "[@tagPrefix='asp' and @namespace='System.Web.UI.HtmlControls' and starts-with(@assembly, 'System.Web,')]")
                .Set("tagPrefix", "asp").Set("namespace", "System.Web.UI.HtmlControls").Set("assembly", "System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            controls.Node("add", "[@tagPrefix='bx' and @namespace='Nordenex.UI' and @assembly='Nordenex']")
                .Set("tagPrefix", "bx").Set("namespace", "Nordenex.UI").Set("assembly", "Nordenex");
        }

        private void SetPageControls4(XmlElement controls)
        {
            controls.Node("add", "[@tagPrefix='asp' and @namespace='System.Web.UI.HtmlControls' and starts-with(@assembly, 'System.Web,')]")
                .Set("tagPrefix", "asp").Set("namespace", "System.Web.UI.HtmlControls").Set("assembly", "System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            controls.Node("add", "[@tagPrefix='bx' and @namespace='Nordenex.UI' and @assembly='Nordenex']")
                .Set("tagPrefix", "bx").Set("namespace", "Nordenex.UI").Set("assembly", "Nordenex");
        }

        /// <summary>
        /// Rewrites the pages namespaces list: existing children are removed, a clear element is
        /// written first, and then the namespaces imported into every page, including System.Linq
        /// and System.Xml.Linq, are added in this order.
        /// </summary>
        private void SetPageNamespaces(XmlElement namespaces)
        {
            while (namespaces.ChildNodes.Count > 0)
                namespaces.RemoveChild(namespaces.ChildNodes[0]);
            namespaces.Add("clear");

            namespaces.Add("add").Set("namespace", "System");
            namespaces.Add("add").Set("namespace", "System.Collections");
            namespaces.Add("add").Set("namespace", "System.Collections.Generic");
            namespaces.Add("add").Set("namespace", "System.Collections.Specialized");
            namespaces.Add("add").Set("namespace", "System.Configuration");
            namespaces.Add("add").Set("namespace", "System.Text");
            namespaces.Add("add").Set("namespace", "System.Text.RegularExpressions");
            namespaces.Add("add").Set("namespace", "System.Linq");
            namespaces.Add("add").Set("namespace", "System.Xml.Linq");
            namespaces.Add("add").Set("namespace", "System.Web");
            namespaces.Add("add").Set("namespace", "System.Web.Caching");
            namespaces.Add("add").Set("namespace", "System.Web.SessionState");
            namespaces.Add("add").Set("namespace", "System.Web.Security");
            namespaces.Add("add").Set("namespace", "System.Web.Profile");
            namespaces.Add("add").Set("namespace", "System.Web.UI");
            namespaces.Add("add").Set("namespace", "System.Web.UI.WebControls");
            namespaces.Add("add").Set("namespace", "System.Web.UI.WebControls.WebParts");
            namespaces.Add("add").Set("namespace", "System.Web.UI.HtmlControls");
        }

        /// <summary>
        /// Declares custom configuration sections. The BXSection group with its logService section
        /// is always written, since both install branches later create a BXSection/logService
        /// element that needs this declaration to be read. The system.web.extensions groups are
        /// added only when installExtensions is true, which only the 3.5 branch passes.
        /// </summary>
        private static void SetConfigSections(XmlElement configSections, bool installExtensions)
        {
            XmlElement bxSection = configSections.Node("sectionGroup", "name", "BXSection");
            XmlElement section = bxSection.Node("section", "name", "logService");
            section
                .Set("requirePermission", "false")
                .Set("type", "Nordenex.Services.BXLogServiceConfigSection")
                .Set("allowDefinition", "MachineToApplication")
                .Set("allowLocation", "false");

            if (!installExtensions)
                return;

            // The nested groups mirror the path system.web.extensions/scripting/webServices, each
            // typed with a 3.5 System.Web.Extensions section group class.
            XmlElement extensionsSectionGroup = configSections.Node("sectionGroup", "name", "system.web.extensions")
                .Set("type", "System.Web.Configuration.SystemWebExtensionsSectionGroup, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            XmlElement scripting = extensionsSectionGroup.Node("sectionGroup", "name", "scripting")
                .Set("type", "System.Web.Configuration.ScriptingSectionGroup, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            scripting.Node("section", "name", "scriptResourceHandler")
                .Set("type", "System.Web.Configuration.ScriptingScriptResourceHandlerSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35")
                .Set("requirePermission", "false")
                .Set("allowDefinition", "MachineToApplication");
            XmlElement webServices = scripting.Node("sectionGroup", "name", "webServices")
                .Set("type", "System.Web.Configuration.ScriptingWebServicesSectionGroup, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            // jsonSerialization alone gets allowDefinition Everywhere; the other sections in this
            // group are limited to MachineToApplication.
            webServices.Node("section", "name", "jsonSerialization")
                .Set("type", "System.Web.Configuration.ScriptingJsonSerializationSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35")
                .Set("requirePermission", "false")
                .Set("allowDefinition", "Everywhere");
            webServices.Node("section", "name", "profileService")
                .Set("type", "System.Web.Configuration.ScriptingProfileServiceSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35")
                .Set("requirePermission", "false")
                .Set("allowDefinition", "MachineToApplication");
            webServices.Node("section", "name", "authenticationService")
                .Set("type", "System.Web.Configuration.ScriptingAuthenticationServiceSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35")
                .Set("requirePermission", "false")
                .Set("allowDefinition", "MachineToApplication");
            webServices.Node("section", "name", "roleService")
                .Set("type", "System.Web.Configuration.ScriptingRoleServiceSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35")
                .Set("requirePermission", "false")
                .Set("allowDefinition", "MachineToApplication");
        }

        /// <summary>
        /// Picks the configuration branch from the running CLR: under .NET 4, Environment.Version
        /// has Major 4 and selects the framework 4 layout, while the 2.0 CLR that hosts 3.5 gives
        /// Major 2 and selects the 3.5 layout. The method returns true whenever no exception is
        /// thrown.
        /// </summary>
        public override bool InstallAppConfiguration(XmlDocument webConfig)
        {
            if (Environment.Version.Major >= 4)
                InstallFramework4Configuration(webConfig);
            else
                InstallFramework35Configuration(webConfig);

            return true;
        }

        /// <summary>
        /// Builds the 3.5 web.config by visiting sections in order: configSections with the
        /// extensions declarations, system.web, system.webServer, system.codedom, the BXSection
        /// data and the runtime binding redirects.
        /// </summary>
        private void InstallFramework35Configuration(XmlDocument webConfig)
        {
            XmlElement configuration = webConfig.DocumentElement;

            // configSections must be the first child of configuration for the runtime to read the
            // file, so it is requested with 0, ahead of connectionStrings with 1.
            SetConfigSections(configuration.Node(0, "configSections"), true);
            configuration.Node(1, "connectionStrings");

            XmlElement webHttp = configuration.Node("system.web");

            // maxRequestLength is measured in kilobytes, so 10240 allows request bodies up to 10
            // MB.
            webHttp.Node(0, "httpRuntime").Set("maxRequestLength", "10240");

            // validateRequest false turns off request validation for pages, while event validation
            // and session state stay on.
            XmlElement pages = webHttp.Node(1, "pages")
                .Set("enableEventValidation", "true")
                .Set("enableSessionState", "true")
                .Set("validateRequest", "false");

            SetPageControls35(pages.Node("controls"));
            SetPageNamespaces(pages.Node("namespaces"));

            XmlElement compilation = webHttp.Node(2, "compilation");

            SetAssemblies35(compilation.Node("assemblies"));
            SetExpressionBuilders(compilation.Node("expressionBuilders"));

            // Forms authentication is enabled, with the cookie name .ASPXFORMSAUTH.
            webHttp.Node(2, "authentication").Set("mode", "Forms").Node("forms").Set("name", ".ASPXFORMSAUTH");

            // defaultProvider must match the provider name written by SetMembershipProviders;
            // userIsOnlineTimeWindow is 15 minutes.
            SetMembershipProviders(webHttp.Node(3, "membership")
                .Set("defaultProvider", "BXSqlMembershipProvider")
                .Set("userIsOnlineTimeWindow", "15")
                .Node("providers"));

            SetRoleProviders(webHttp.Node(4, "roleManager")
                .Set("enabled", "true")
                .Set("defaultProvider", "BXSqlRoleProvider")
                .Node("providers"));

            // Both the classic httpModules and httpHandlers lists and the integrated
            // system.webServer lists are written, so the site can run under either pipeline mode.
            SetModules35(webHttp.Node("httpModules"));
            SetHttpHandlers35(webHttp.Node("httpHandlers"));

            XmlElement webServer = configuration.Node("system.webServer");
            // validateIntegratedModeConfiguration false keeps IIS from rejecting the file in
            // integrated mode because system.web still holds httpModules and httpHandlers.
            webServer.Node("validation").Set("validateIntegratedModeConfiguration", "false");
            SetModules35(webServer.Node("modules"));
            SetHandlers35(webServer.Node("handlers"));

            // Only the 3.5 branch writes system.codedom, pinning the C# and VB providers to
            // compiler version v3.5.
            SetCompilers(configuration.Node("system.codedom").Node("compilers"));

            // BXSection holds the data for the group declared in SetConfigSections; the logService
            // defaultProvider name must match the provider that SetLogProviders adds.
            XmlElement BXSection = configuration.Node("BXSection");
            XmlElement logService = BXSection.Node("logService");
            SetLogProviders(logService.Set("defaultProvider", "BXSqlLogProvider").Node("providers"));

            // runtime/assemblyBinding belongs to the asm.v1 XML namespace, so it is requested by
            // namespace URI and local name rather than by plain element name.
            SetDependentAssemblies(configuration.Node("runtime")
                .NodeNamespaceLocal("urn:schemas-microsoft-com:asm.v1", "assemblyBinding", null));
        }

        /// <summary>
        /// Framework 4 counterpart: it writes no extensions section groups, codedom compilers or
        /// binding redirects, and pages gain 3.5 rendering compatibility and AutoID client ids.
        /// </summary>
        private void InstallFramework4Configuration(XmlDocument webConfig)
        {
            XmlElement configuration = webConfig.DocumentElement;

            SetConfigSections(configuration.Node(0, "configSections"), false);
            configuration.Node(1, "connectionStrings");

            XmlElement webHttp = configuration.Node("system.web");

            // requestValidationMode 2.0 brings back page-level request validation under .NET 4, so
            // the validateRequest=false set on pages below takes effect.
            webHttp.Node(0, "httpRuntime")
                .Set("maxRequestLength", "10240")
                .Set("requestValidationMode", "2.0");

            XmlElement pages = webHttp.Node(1, "pages")
                .Set("enableEventValidation", "true")
                .Set("enableSessionState", "true")
                .Set("validateRequest", "false")
                .Set("controlRenderingCompatibilityVersion", "3.5")
                .Set("clientIDMode", "AutoID");

            SetPageControls4(pages.Node("controls"));
            SetPageNamespaces(pages.Node("namespaces"));

            XmlElement compilation = webHttp.Node(2, "compilation").Set("targetFramework", "4.0");

            SetAssemblies4(compilation.Node("assemblies"));
            SetExpressionBuilders(compilation.Node("expressionBuilders"));

            webHttp.Node(2, "authentication").Set("mode", "Forms").Node("forms").Set("name", ".ASPXFORMSAUTH");

            SetMembershipProviders(webHttp.Node(3, "membership")
                .Set("defaultProvider", "BXSqlMembershipProvider")
                .Set("userIsOnlineTimeWindow", "15")
                .Node("providers"));

            SetRoleProviders(webHttp.Node(4, "roleManager")
                .Set("enabled", "true")
                .Set("defaultProvider", "BXSqlRoleProvider")
                .Node("providers"));

            SetModules4(webHttp.Node("httpModules"));
            SetHttpHandlers4(webHttp.Node("httpHandlers"));

            XmlElement webServer = configuration.Node("system.webServer");
            webServer.Node("validation").Set("validateIntegratedModeConfiguration", "false");
            SetModules4(webServer.Node("modules"));
            SetHandlers4(webServer.Node("handlers"));

            XmlElement BXSection = configuration.Node("BXSection");
            XmlElement logService = BXSection.Node("logService");
            SetLogProviders(logService.Set("defaultProvider", "BXSqlLogProvider").Node("providers"));
        }

        private void SetDependentAssemblies(XmlElement binding)
        {
            // These elements are namespaced, so the predicate tests local-name() for
            // assemblyIdentity; in XPath a plain name test does not match a child element in a
            // namespace.
            XmlElement dependentAssembly = binding
                .NodeNamespaceLocal("urn:schemas-microsoft-com:asm.v1", "dependentAssembly",
                    "[*[local-name()='assemblyIdentity' and @name='System.Web.Extensions' and @publicKeyToken='31bf3856ad364e35']]");
            dependentAssembly.NodeNamespaceLocal("urn:schemas-microsoft-com:asm.v1", "assemblyIdentity",
                    "[@name='System.Web.Extensions' and @publicKeyToken='31bf3856ad364e35']")
                .Set("name", "System.Web.Extensions").Set("publicKeyToken", "31bf3856ad364e35");
            // The bindingRedirect is keyed on its oldVersion range and the assemblyIdentity on
            // name and token, matching the attributes that Set then writes.
            dependentAssembly.NodeNamespaceLocal("urn:schemas-microsoft-com:asm.v1", "bindingRedirect", "[@oldVersion='1.0.0.0-1.1.0.0']")
                .Set("oldVersion", "1.0.0.0-1.1.0.0").Set("newVersion", "3.5.0.0");

            dependentAssembly = binding
                .NodeNamespaceLocal("urn:schemas-microsoft-com:asm.v1", "dependentAssembly",
                    "[*[local-name()='assemblyIdentity' and @name='System.Web.Extensions.Design' and @publicKeyToken='31bf3856ad364e35']]");
            dependentAssembly.NodeNamespaceLocal("urn:schemas-microsoft-com:asm.v1", "assemblyIdentity",
                    "[@name='System.Web.Extensions.Design' and @publicKeyToken='31bf3856ad364e35']")
                .Set("name", "System.Web.Extensions.Design").Set("publicKeyToken", "31bf3856ad364e35");
            dependentAssembly.NodeNamespaceLocal("urn:schemas-microsoft-com:asm.v1", "bindingRedirect", "[@oldVersion='1.0.0.0-1.1.0.0']")
                .Set("oldVersion", "1.0.0.0-1.1.0.0").Set("newVersion", "3.5.0.0");
        }

        /// <summary>
        /// Writes codedom compiler entries for .cs and .vb, each keyed by file extension, with
        /// CompilerVersion v3.5 and WarnAsError false; VB also gets OptionInfer true.
        /// </summary>
        private void SetCompilers(XmlElement compilers)
        {
            XmlElement compiler = compilers.Node("compiler", "extension", ".cs")
                .Set("language", "c#;cs;csharp").Set("warningLevel", "4")
                .Set("type", "Microsoft.CSharp.CSharpCodeProvider, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            compiler.Node("providerOption", "name", "CompilerVersion").Set("value", "v3.5");
            compiler.Node("providerOption", "name", "WarnAsError").Set("value", "false");

            compiler = compilers.Node("compiler", "extension", ".vb")
                .Set("language", "vb;vbs;visualbasic;vbscript").Set("warningLevel", "4")
                .Set("type", "Microsoft.VisualBasic.VBCodeProvider, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            compiler.Node("providerOption", "name", "CompilerVersion").Set("value", "v3.5");
            compiler.Node("providerOption", "name", "OptionInfer").Set("value", "true");
            compiler.Node("providerOption", "name", "WarnAsError").Set("value", "false");
        }

        /// <summary>
        /// Creates a mail template for each event type per language. Languages with no site are
        /// skipped, and a type that already has a template linked to a site of that language is
        /// left alone, so running the step again creates no duplicates.
        /// </summary>
        public override void InstallEvents()
        {
            base.InstallEvents();

            // шаблоны почтовых уведомлений
            BXLanguageCollection langs = BXLanguage.GetList(null, null, null, null, BXTextEncoder.EmptyTextEncoder);
            // Example: with languages ru and en but only the default site on ru, templates are
            // created for ru alone; en gets none until some site uses it.
            foreach (BXLanguage lang in langs)
            {
                // ищем шаблоны только для этого языка
                BXSiteCollection sites = BXSite.GetList(
                    new BXFilter(new BXFilterItem(BXSite.Fields.Language.ID, BXSqlFilterOperators.Equal, lang.Id)),
                    null, null, null, BXTextEncoder.EmptyTextEncoder);

                // Every site of the language is attached to each template created for it.
                List<BXMailerTemplate.BXSite> templateSites = new List<BXMailerTemplate.BXSite>();
                foreach (BXSite site in sites)
                    templateSites.Add(new BXMailerTemplate.BXSite(site.Id));

                if (templateSites.Count < 1)
                    continue;

                // Event type names come from BXMain; each one forms the keys
                // EventTemplate.<type>.EmailTo, .Subject and .Message, read from the Install
                // messages in this language.
                foreach (string type in BXMain.GetMailerEventTypes())
                {
                    // проверяем, есть ли этот шаблон для данного языка
                    BXMailerTemplateCollection templates = BXMailerTemplate.GetList(
                        new BXFilter(
                            new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, type),
                            new BXFilterItem(BXMailerTemplate.Fields.Sites.Site.Language.ID, BXSqlFilterOperators.Equal, lang.Id)),
                        null);
                    // The check matches on name and on the language of any linked site, so a
                    // template for this type under another language does not block creating one
                    // here.
                    if (templates.Count > 0)
                        continue;

                    BXMailerTemplate template = new BXMailerTemplate(type);
                    template.Active = true;
                    // #DEFAULT_EMAIL_FROM# is stored as a literal placeholder; it is not expanded
                    // here.
                    template.EmailFrom = "#DEFAULT_EMAIL_FROM#";
                    template.EmailTo = BXLoc.GetMessage(lang.Id, "~/nordenex/modules/Main/Install", "EventTemplate." + type + ".EmailTo");
                    template.Bcc = string.Empty;
                    template.BodyType = BXMailerTemplateBodyType.Text;
                    template.Subject = BXLoc.GetMessage(lang.Id, "~/nordenex/modules/Main/Install", "EventTemplate." + type + ".Subject");
                    template.Message = BXLoc.GetMessage(lang.Id, "~/nordenex/modules/Main/Install", "EventTemplate." + type + ".Message");

                    template.Sites.AddRange(templateSites);
                    template.Save();
                }
            }
        }

        /// <summary>
        /// Grants Admin every operation and writes default role policies. Failures in the grant and
        /// in each role update are swallowed, so the install continues even when rights cannot be
        /// granted or a role cannot be updated.
        /// </summary>
        public override void InstallData()
        {
            base.InstallData();
            try
            {
                // устанавливаем все операции администратору
                BXRoleManager.AddRolesToOperations(new string[] { "Admin" }, BXRoleOperation.Operations.GetNames());
            }
            catch { } // сначала может не быть прав, просто вылетем по эксепшену
            // Option initialization runs after the grant attempt and outside any try, so an
            // exception here is not suppressed.
            BXConfigurationUtility.Options.Init();
            BXSiteOptions.Init();
            // Установка начальных политик ролей
            var roles = new[] {
                    new { Id = 1, SessionTimeout = 15, SessionIPMask = "255.255.255.255", MaxStoreNum = 1, StoreIPMask = "255.255.255.255", StoreTimeout = 4320, CheckwordTimeout = 60 },
                    new { Id = 2, SessionTimeout = 30, SessionIPMask = "0.0.0.0", MaxStoreNum = 20, StoreIPMask = "255.0.0.0", StoreTimeout = 133920, CheckwordTimeout = 266400 },
                    new { Id = 3, SessionTimeout = 30, SessionIPMask = "0.0.0.0", MaxStoreNum = 20, StoreIPMask = "255.0.0.0", StoreTimeout = 133920, CheckwordTimeout = 266400 }
                };
            // Ids 1, 2 and 3 are the ones InstallDB reserves for Admin, Guest and User; Admin gets
            // a full IP mask and a MaxStoreNum of 1, while Guest and User share identical values.
            foreach (var policy in roles)
            {
                try
                {
                    BXRole role = BXRoleManager.GetById(policy.Id);

                    // A missing role, e.g. one deleted in InstallDB because it got another id, is
                    // skipped rather than created.
                    if (role == null)
                        continue;

                    // The values go into BXSecurityPolicy's Draft properties, and the Policy that
                    // object produces is assigned to the role.
                    role.Policy = new BXSecurityPolicy
                    {
                        SessionTimeoutDraft = policy.SessionTimeout,
                        SessionIPMaskDraft = policy.SessionIPMask,
                        MaxStoreNumDraft = policy.MaxStoreNum,
                        StoreIPMaskDraft = policy.StoreIPMask,
                        StoreTimeoutDraft = policy.StoreTimeout,
                        CheckwordTimeoutDraft = policy.CheckwordTimeout
                    }.Policy;

                    // Each role is updated inside its own try, so a failure on one role does not
                    // stop the others.
                    BXRoleManager.Update(role);
                }
                catch
                {
                }
            }
        }
    }
}
