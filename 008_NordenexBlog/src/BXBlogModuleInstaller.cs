/*
 * Installs and removes the blog module's database records, role data and mail templates by
 * overriding the hooks of the base module installer. InstallDB registers each operation name from
 * BXBlog.Operations that is missing. InstallData builds four tasks from those operations, gives
 * the current user the blog admin role, and links community roles to tasks. InstallEvents creates
 * mail templates per language. The uninstall overrides undo this: they delete operations and
 * custom field entities, remove image directories, request deletion of search content, and delete
 * templates by event name.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.Hosting;
using System.Collections.Generic;

using Nordenex;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.DataLayer;

namespace Nordenex.Blog
{
    public class BXBlogModuleInstaller : BXModuleInstaller
    {
        public BXBlogModuleInstaller(BXModule module) : base(module) { }

        /// <summary>Инициализирует операции модуля блога в соответствии с их описанием в <see cref="BXBlog.Operations" />.</summary>
        /// <remarks>Этот метод не сбрасывает разрешения для операций, уже присутствующих в БД.<br />
        /// Для сброса всех операций и назначенных для них ролей необходимо вызвать метод <see cref="UninstallDB" />, а затем вызвать этот метод.</remarks>
        public override void InstallDB()
        {
            // Доступные операции объявлены вручную в BXBlog.Operations.
            // Поэтому нет смысла инициализировать их из XML-файла установки.
            string[] ops = BXBlog.Operations.GetNames();
            for (int i = 0; i < ops.Length; i++)
                // Добавлять те операции, которых еще нет (например, при обновлении)
                if (BXRoleOperationManager.GetByName(ops[i]) == null)
                    BXRoleOperationManager.Create(ops[i], BXBlogModuleConfiguration.Id);
            // The base installer runs only after every blog operation name exists in the operation
            // table.
            base.InstallDB();
        }

        /// <summary>Деинсталлирует БД модуля блога.</summary>
        public override void UninstallDB()
        {
            // Selects every operation registered under the blog module id, whoever created it. All
            // of them are deleted, so role assignments to these operations go with them.
            var filter = new BXFormFilter(new BXFormFilterItem("ModuleId", BXBlogModuleConfiguration.Id, BXSqlFilterOperators.Equal));
            foreach (BXRoleOperation operation in BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new string[] { "OperationName", "Asc" })))
                BXRoleOperationManager.Delete(operation.OperationId);

            using (BXSqlConnection con = new BXSqlConnection())
            {
                con.Open();
                // Both custom entities are removed in one transaction. If either call throws,
                // Commit is never reached.
                using (BXSqlTransaction tran = con.BeginTransaction())
                {
                    // Кастомные поля сущностей так просто не удаляются
                    BXCustomEntityManager.RemoveEntity(BXBlogModuleConfiguration.BlogCustomFieldEntityId, tran);
                    BXCustomEntityManager.RemoveEntity(BXBlogModuleConfiguration.PostCustomFieldEntityId, tran);
                    tran.Commit();
                }
            }
            { // Удаляем директории миниатюр и изображений
                // Failures while deleting are swallowed, so a locked or inaccessible directory
                // stays on disk and uninstall carries on.
                string thumbsDir = HostingEnvironment.MapPath(BXBlogModuleConfiguration.ImageThumbnailDirectoryVirtualPath);
                if (Directory.Exists(thumbsDir)) { try { Directory.Delete(thumbsDir, true); } catch { } }
                // The trailing slash matters: Combine("~/upload", name) would resolve to "~/name",
                // while Combine("~/upload/", name) gives "~/upload/name".
                string imgDir = HostingEnvironment.MapPath(VirtualPathUtility.Combine(
                        VirtualPathUtility.AppendTrailingSlash("~/upload"),
                        BXBlogModuleConfiguration.ImageDirectoryName));
                if (Directory.Exists(imgDir)) { try { Directory.Delete(imgDir, true); } catch { } }
                // The base uninstall runs last, after the module's operations, entities and files
                // are gone.
                base.UninstallDB();
            }
        }

        /// <summary>Инициализирует роли и задачи.</summary>
        public override void InstallData()
        {
            // role and task names
            const string administratorTaskName = "BXBlogAdmin";
            // The administrator name is used both for a task and for a role.
            const string editorTaskName = "BXBlogModerator";
            const string memberTaskName = "BXBlogMember";
            const string guestTaskName = "BXBlogGuest";

            // create tasks and associate operations with them
            Dictionary<string, string[]> taskOperationXRef = new Dictionary<string, string[]>(4);
            // The administrator task gets every operation. The moderator task gets all of them
            // except AdminManagement.
            taskOperationXRef[administratorTaskName] = BXBlog.Operations.GetNames();
            taskOperationXRef[editorTaskName] = Array.FindAll(BXBlog.Operations.GetNames(),
                    delegate(string op) { return op != BXBlog.Operations.AdminManagement; });
            // Members get six operations. Guests can only view public blogs and post comments.
            taskOperationXRef[memberTaskName] = new string[] {
                 BXBlog.Operations.BlogPublicView,
                 BXBlog.Operations.Blogging,
                 BXBlog.Operations.PostComment,
                 BXBlog.Operations.OwnCommentDelete,
                 BXBlog.Operations.OwnBlogCommentDelete,
                 BXBlog.Operations.FilteredHtmlWrite
            };
            taskOperationXRef[guestTaskName] = new string[] {
                 BXBlog.Operations.BlogPublicView,
                 BXBlog.Operations.PostComment
            };

            // A missing task is created with the localized title "Task.<name>.Title". Operations
            // are attached only when the task has none. This keeps a task that already has
            // operations as it is, but it also means operations added later are never attached to
            // that task here.
            foreach (KeyValuePair<string, string[]> kvp in taskOperationXRef)
            {
                BXRoleTask task = BXRoleTaskManager.GetByName(kvp.Key);
                if (task == null)
                    task = BXRoleTaskManager.Create(kvp.Key, BXBlogModule.GetMessage("Task." + kvp.Key + ".Title"), null);

                // The null check covers Create returning no task. In that case the task is
                // skipped.
                if ((task != null) && (task.GetOperations().Count == 0))
                {
                    BXRoleTaskManager.AddTasksToOperations(new string[] { kvp.Key }, kvp.Value);
                }
            }

            BXIdentity identity;
            // The admin role is looked up or created under the same name as the administrator
            // task, "BXBlogAdmin".
            BXRole blogAdminRole = BXRoleManager.GetByName(administratorTaskName);
            if (blogAdminRole == null)
                blogAdminRole = BXRoleManager.Create(administratorTaskName, BXBlogModule.GetMessage("Role.BXBlogAdmin.Title"), true, null);

            // The installing user joins the admin role only if there is a current identity with a
            // user who is not already in it. With no identity or user, this step is skipped.
            identity = BXPrincipal.Current.GetIdentity();
            if (blogAdminRole != null && identity != null && identity.User != null
                && !identity.User.GetRoles().Exists(delegate(BXRole role) { return role.RoleName == blogAdminRole.RoleName; }))
            {
                identity.User.AddToRole(blogAdminRole.RoleName, null, null);
            }

            // Для назначения ролей используем стандартные роли комьюнити:
            {
                // Maps the role BXBlogAdmin to the administrator task, "Guest" to the guest task
                // and "User" to the member task. No role is mapped to the moderator task.
                Dictionary<string, string> communityXref = new Dictionary<string, string>(3);
                communityXref[administratorTaskName] = administratorTaskName;
                communityXref["Guest"] = guestTaskName;
                communityXref["User"] = memberTaskName;
                // Уже назначенные задачи повторно не назначаем
                foreach (KeyValuePair<string, string> kvp in communityXref)
                {
                    string roleName = kvp.Key;
                    string taskName = kvp.Value;
                    BXRole role = null;
                    // A task is assigned only when both the role and the task exist and the role
                    // does not already have it. Roles missing from the site are skipped.
                    if ((role = BXRoleManager.GetByName(roleName)) != null
                        && BXRoleTaskManager.GetByName(taskName) != null
                        && !role.GetTasks().Exists(delegate(BXRoleTask task) { return string.Equals(task.TaskName, taskName); })
                    )
                    {
                        BXRoleManager.AddRolesToTasks(new string[] { roleName }, new string[] { taskName });
                    }
                }
            }
            base.InstallData();
        }

        /// <summary>Деинсталлирует данные модуля блога.</summary>
        public override void UninstallData()
        {
            // Deletion of indexed search content is requested by sending a named command with
            // moduleId "blog".
            BXCommand cmd = new BXCommand("Nordenex.Search.DeleteContent");
            cmd.AddP("moduleId", "blog");
            cmd.Send();

            base.UninstallData();
        }

        /// <summary>
        /// For each language, the sites of that language are collected. For each event type, a
        /// template is created only if no template of that name is bound to a site of that
        /// language. Example: with sites s1 (ru), s2 (en) and s3 (en), the en template gets s2 and
        /// s3, and a language with no sites gets no template.
        /// </summary>
        public override void InstallEvents()
        {
            base.InstallEvents();

            BXLanguageCollection langs = BXLanguage.GetList((BXFilter)null, (BXOrderBy)null);
            foreach (BXLanguage lang in langs)
            {
                BXSiteCollection sites = BXSite.GetList(new BXFilter(new BXFilterItem(BXSite.Fields.Language.ID, BXSqlFilterOperators.Equal, lang.Id)), null);
                List<BXMailerTemplate.BXSite> mailSites = new List<BXMailerTemplate.BXSite>();
                foreach (BXSite site in sites)
                {
                    mailSites.Add(new BXMailerTemplate.BXSite(site.Id));
                }
                if (mailSites.Count >= 1)
                {
                    foreach (string eventName in BXBlogModuleConfiguration.GetEventTypes())
                    {
                        BXMailerTemplateCollection templates = BXMailerTemplate.GetList(new BXFilter(
                                new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventName),
                                new BXFilterItem(BXMailerTemplate.Fields.Sites.Site.Language.ID, BXSqlFilterOperators.Equal, lang.Id)), null);
                        if (templates.Count <= 0)
                        {
                            BXMailerTemplate template;
                            template = new BXMailerTemplate(eventName);
                            template.Active = true;
                            template.EmailFrom = "#DEFAULT_EMAIL_FROM#";
                            template.EmailTo = "#EmailTo#";
                            template.Bcc = String.Empty;
                            template.BodyType = BXMailerTemplateBodyType.Text;
                            // Subject and body are read from the module's localized messages for
                            // the language being processed, not the current one.
                            template.Subject = BXLoc.GetModuleMessage(lang.Id, "Blog", "EventTemplate." + eventName + ".Subject");
                            template.Message = BXLoc.GetModuleMessage(lang.Id, "Blog", "EventTemplate." + eventName + ".Message");

                            template.Sites.AddRange(mailSites);
                            template.Save();
                        }
                    }
                }
            }
        }

        /// <summary>Деинсталлирует почтовые события модуля блога</summary>
        public override void UninstallEvents()
        {
            // Every template with a blog event name is deleted, in every language and site,
            // including templates edited or added after install.
            base.UninstallEvents();

            foreach (string eventName in BXBlogModuleConfiguration.GetEventTypes())
            {
                BXMailerTemplateCollection templates = BXMailerTemplate.GetList(new BXFilter(
                        new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventName)), null);
                foreach (BXMailerTemplate template in templates)
                {
                    template.Delete();
                }
            }
        }
    }
}
