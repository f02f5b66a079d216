/*
 * Installs and removes the sale module's database records and mail templates by extending the base
 * module installer. InstallDB runs the base install, registers each module operation name the role
 * system does not yet know, and creates the initial order status if no status carries its XmlId
 * code. InstallEvents creates one active text mail template for each event type that is still
 * missing, for every language that has sites. The uninstall methods delete operations by module id
 * and templates by event name. Each install step checks for existing records first, so running it
 * again adds only what is missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Nordenex;
using Nordenex.Services;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Services.Js;
using Nordenex.Security;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.UI;
using Nordenex.Services.Text;
using Nordenex.Sale;
using DataView = System.Data.DataView;
using Page = System.Web.UI.Page;
using Uri = Nordenex.BXUri;

namespace Nordenex.Sale
{
    internal class BXSaleModuleInstaller : BXModuleInstaller
    {
        #region Constructors
        public BXSaleModuleInstaller(BXModule module)
            : base(module)
        {

        }

        #endregion

        #region Methods

        /// <summary>
        /// Установка БД.
        /// </summary>
        public override void InstallDB()
        {
            base.InstallDB();

            string[] operations = BXSaleModule.Operations.GetNames();

            foreach (string operation in operations)
            {
                // Lookup is by name only, so an operation that already exists is left as it is and
                // not created again.
                if (BXRoleOperationManager.GetByName(operation) == null)
                    BXRoleOperationManager.Create(operation, BXSaleModuleConfiguration.Id);
            }

			BXSaleOrderStatusCollection initialStatuses = 
				BXSaleOrderStatus.GetList(new BXFilter(new BXFilterItem(BXSaleOrderStatus.Fields.XmlId, BXSqlFilterOperators.Equal, BXSaleModuleConfiguration.InitialOrderStatusCode)));

			// A status is created only when none has the initial code. It is non-final and gets a
			// name and description for every language from the module messages StatusName.<code>
			// and StatusDesc.<code>.
			if (initialStatuses.Count == 0)
			{
				// Создание начального статуса.
				BXSaleOrderStatus initialStatus = new BXSaleOrderStatus();
				initialStatus.IsFinal = false;
				initialStatus.XmlId = BXSaleModuleConfiguration.InitialOrderStatusCode;
				BXLanguageCollection langs = BXLanguage.GetList();
				foreach (BXLanguage lang in langs)
				{
					initialStatus.LocalizationInfo.
						Add(lang.Id, new BXSaleOrderStatusLocalizationInfo(
							BXLoc.GetModuleMessage(lang.Id, BXSaleModuleConfiguration.Id, "StatusName." + BXSaleModuleConfiguration.InitialOrderStatusCode),
							BXLoc.GetModuleMessage(lang.Id, BXSaleModuleConfiguration.Id, "StatusDesc." + BXSaleModuleConfiguration.InitialOrderStatusCode)));
				}
				initialStatus.Save();
			}
        }

        /// <summary>
        /// Удаление БД.
        /// </summary>
        public override void UninstallDB()
        {

            // Operations are found by ModuleId, so every operation of this module is removed,
            // including any not in the current name list. This runs before the base uninstall.
            BXRoleOperationCollection ops = BXRoleOperationManager.GetList(new BXFormFilter(new BXFormFilterItem("ModuleId", BXSaleModuleConfiguration.Id)), null);
            foreach (BXRoleOperation op in ops)
                BXRoleOperationManager.Delete(op.OperationId);

            base.UninstallDB();

        }

        public override void InstallEvents()
        {
            base.InstallEvents();

            // Добавление почтовых шаблонов
            BXLanguageCollection langs = BXLanguage.GetList();
            foreach (BXLanguage lang in langs)
            {
                BXSiteCollection sites = BXSite.GetList(new BXFilter(new BXFilterItem(BXSite.Fields.Language.ID, BXSqlFilterOperators.Equal, lang.Id)));
                List<BXMailerTemplate.BXSite> siteList = new List<BXMailerTemplate.BXSite>();
                foreach (BXSite site in sites)
                    siteList.Add(new BXMailerTemplate.BXSite(site.Id));

                // A language with no sites gets no templates. For example, with two languages
                // where only one is assigned to sites, templates are made for that one alone.
                if (siteList.Count >= 1)
                    foreach (string eventId in BXSaleModuleConfiguration.GetEventTypes())
                    {
                        // The existing-template check matches both event name and site language,
                        // so a template for the same event in another language does not block this
                        // one.
                        BXMailerTemplateCollection template = BXMailerTemplate.GetList(new BXFilter(
                                                                                            new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventId),
                                                                                            new BXFilterItem(BXMailerTemplate.Fields.Sites.Site.Language.ID, BXSqlFilterOperators.Equal, lang.Id)));
                        if (template.Count <= 0)
                        {
                            BXMailerTemplate mailTemplate = new BXMailerTemplate(eventId);
                            mailTemplate.Active = true;
                            mailTemplate.EmailFrom = "#DEFAULT_EMAIL_FROM#";
                            mailTemplate.EmailTo = "#EmailTo#";
                            mailTemplate.Bcc = string.Empty;
                            mailTemplate.BodyType = BXMailerTemplateBodyType.Text;

                            mailTemplate.Subject = BXLoc.GetModuleMessage(lang.Id, "sale", "EventTemplate." + eventId + ".Subject");
                            mailTemplate.Message = BXLoc.GetModuleMessage(lang.Id, "sale", "EventTemplate." + eventId + ".Message");
                            // The template is bound to every site of the current language gathered
                            // above. Its subject and message come from
                            // EventTemplate.<event>.Subject and EventTemplate.<event>.Message.
                            mailTemplate.Sites.AddRange(siteList);

                            mailTemplate.Save();
                        }
                    }
            }
        }


        public override void UninstallEvents()
        {
            base.UninstallEvents();

            foreach (string eventId in BXSaleModuleConfiguration.GetEventTypes())
            {
                // This deletes every template with the event's name across all languages and
                // sites, not only the ones the installer created.
                BXMailerTemplateCollection template = BXMailerTemplate.GetList(new BXFilter(new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventId)));
                foreach (BXMailerTemplate tem in template)
                    tem.Delete();

            }
        }
        #endregion
    }
}
