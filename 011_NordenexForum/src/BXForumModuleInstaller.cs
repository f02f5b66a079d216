/*
 * Sets up and removes the forum module's permission operations, role tasks, admin role and mail
 * templates, calling the base installer in each step. InstallDB creates any missing operation
 * records before the base step runs, and UninstallDB deletes every operation registered under the
 * module id before base removal. InstallData builds four role tasks with their operation sets,
 * ensures the admin role exists and is linked to the admin task, and adds the current user to that
 * role. InstallEvents creates one template per event type for each language that has sites, and
 * UninstallEvents deletes templates by event type name.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.Forum
{
	public class BXForumModuleInstaller : Modules.BXModuleInstaller
	{
		public BXForumModuleInstaller(Modules.BXModule module) : base(module)
		{ }

		public override void InstallDB()
		{
			// Only operations not found by name are created, so running the install again adds no
			// duplicates.
			string[] ops = BXForum.Operations.GetNames();
			foreach (string opName in ops)
				if (BXRoleOperationManager.GetByName(opName) == null)
					BXRoleOperationManager.Create(opName, BXForumModuleConfiguration.Id);

			base.InstallDB();
		}

		public override void UninstallDB()
		{
			BXFormFilter filter = new BXFormFilter(
						new BXFormFilterItem("ModuleId", BXForumModuleConfiguration.Id, BXSqlFilterOperators.Equal)
					);
			// Selects every operation whose ModuleId is the forum module, and each one is then
			// deleted by its id.
			BXRoleOperationCollection ops = BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new string[] { "OperationName", "Asc" }));
			foreach (BXRoleOperation op in ops)
			{
				BXRoleOperationManager.Delete(op.OperationId);
			}

			base.UninstallDB();
		}

		public override void InstallData()
		{
			const string adminName = "BXForumAdmin";
			const string moderName = "BXForumModerator";
			const string memberName = "BXForumMember";
			const string guestName = "BXForumGuest";

			var roleSettings = new Dictionary<string, string[]>(3);
			roleSettings[adminName] = BXForum.Operations.GetNames();
			// The moderator task gets every forum operation except ForumAdminManage.
			roleSettings[moderName] = Array.FindAll(BXForum.Operations.GetNames(), op => op != "ForumAdminManage");
			roleSettings[memberName] = new string[] { "ForumPublicRead", "ForumTopicReply", "ForumTopicCreate", "ForumOwnTopicEdit", "ForumOwnPostEdit", "ForumSubscriptionManage" };
			roleSettings[guestName] = new string[] { "ForumPublicRead" };

			foreach (KeyValuePair<string, string[]> roleSetting in roleSettings)
			{
				BXRoleTask roleTask = BXRoleTaskManager.GetByName(roleSetting.Key);
				if (roleTask == null)
					roleTask = BXRoleTaskManager.Create(roleSetting.Key, BXForumModule.GetMessage("Task." + roleSetting.Key + ".Title"), null);

				// Operations are attached only while the task has none, so a task that already has
				// operations keeps its current set.
				if (roleTask != null && roleTask.GetOperations().Count == 0)
					BXRoleTaskManager.AddTasksToOperations(new string[] { roleSetting.Key }, roleSetting.Value);
			}

			BXRole adminRole = BXRoleManager.GetByName(adminName);
			// The admin role is created only when no role with that name exists yet.
			if (adminRole == null)
			{
				adminRole = BXRoleManager.Create(adminName, BXForumModule.GetMessage("Role." + adminName + ".Title"), true, null);
			}

			//add BXForumAdmin task to BXForumAdmin role
			if (adminRole != null && BXRoleTaskManager.GetByName(adminName) != null)
			{
				// calculate Has Role or not
				if (!adminRole.GetTasks().Exists(task => string.Equals(task.TaskName, adminName)))
				{
					// create relation
					BXRoleManager.AddRolesToTasks(new string[] { adminName }, new string[] { adminName });
				}
			}

			// With no identity or no user behind it, the role assignment below is skipped.
			BXIdentity identity = BXPrincipal.Current.GetIdentity();

			//add BXForumAdmin role to current user
			if (adminRole != null && identity != null && identity.User != null)
			{
				// Compares role names so the user is not added to a role they already hold.
				if (!identity.User.GetRoles().Exists(role => role.RoleName == adminRole.RoleName))
					identity.User.AddToRole(adminRole.RoleName, null, null);
			}

			base.InstallData();
		}

		public override void InstallEvents()
		{
			base.InstallEvents();

			//Create events templates for all installed sites and languages
			BXLanguageCollection langs = BXLanguage.GetList(null, null);
			foreach (var lang in langs)
			{
				BXSiteCollection sites = BXSite.GetList(new BXFilter(new BXFilterItem(BXSite.Fields.Language.ID, BXSqlFilterOperators.Equal, lang.Id)), null);
				var bxsites = new List<Services.BXMailerTemplate.BXSite>();
				foreach (BXSite site in sites)
				{
					bxsites.Add(new Services.BXMailerTemplate.BXSite(site.Id));
				}

				// Languages that have no sites get no templates, because a template needs at least
				// one site.
				if (bxsites.Count >= 1)
				{
					foreach (string eventTypeName in BXForumModuleConfiguration.GetEventTypes())
					{
						var emt = Services.BXMailerTemplate.GetList(new BXFilter(
							new BXFilterItem(Services.BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventTypeName),
							new BXFilterItem(Services.BXMailerTemplate.Fields.Sites.Site.Language.ID, BXSqlFilterOperators.Equal, lang.Id)), null);

						// A template is skipped when one with this event name already exists for a
						// site of this language.
						if (emt.Count <= 0)
						{
							Services.BXMailerTemplate template = new Services.BXMailerTemplate(eventTypeName);
							template.Active = true;
							// The sender and recipient are left as #...# macros to be filled in
							// when mail is sent.
							template.EmailFrom = "#DEFAULT_EMAIL_FROM#";
							template.EmailTo = "#EmailTo#";
							template.Bcc = string.Empty;
							template.BodyType = Services.BXMailerTemplateBodyType.Text;
							// Subject and body come from the forum module's messages in this
							// language.
							template.Subject = Services.BXLoc.GetModuleMessage(lang.Id, "forum", "EventTemplate." + eventTypeName + ".Subject");
							template.Message = Services.BXLoc.GetModuleMessage(lang.Id, "forum", "EventTemplate." + eventTypeName + ".Message");
							template.Sites.AddRange(bxsites);
							template.Save();
						}
					}
				}
			}
		}

		public override void UninstallEvents()
		{
			base.UninstallEvents();

			//Removes all templates of the module's event types
			foreach (string eventTypeName in BXForumModuleConfiguration.GetEventTypes())
			{
				// The filter matches on name only, so templates for every language and site are
				// deleted.
				Services.BXMailerTemplateCollection emt = Services.BXMailerTemplate.GetList(new BXFilter(
					new BXFilterItem(Services.BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventTypeName)), null);
				foreach (var template in emt)
				{
					template.Delete();
				}
			}
		}
	}
}
