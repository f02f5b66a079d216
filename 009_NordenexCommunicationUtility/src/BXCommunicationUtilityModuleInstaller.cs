/*
 * Registers the module's permission model and mail templates with the platform on install and
 * removes them on uninstall. InstallDB creates the private-message and rating-voting role
 * operations, tagging each new one with the module Id. InstallData builds tasks from those same
 * operation names, binds the tasks to roles and adds the current user to the admin roles.
 * InstallEvents creates one mail template per event type for each language that has sites, and the
 * uninstall methods delete operations by module Id and templates by event type name. Every install
 * step looks records up before creating them, so running it again does not duplicate them.
 */
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Security;
using Nordenex.DataLayer;

namespace Nordenex.CommunicationUtility
{
	public class BXCommunicationUtilityModuleInstaller : BXModuleInstaller
	{
		public BXCommunicationUtilityModuleInstaller(BXModule module)
			: base(module)
		{
		}

		#region Установка/Удаление модуля

		/// <summary>
		/// Установка таблиц и операций для модуля
		/// </summary>
		public override void InstallDB()
		{
			// An operation is looked up by name first, so a reinstall creates only the missing
			// ones. New ones get the module Id, which is what UninstallDB filters on.
			foreach (string operationName in BXPrivateMessage.Operations.GetNames())
			{
				BXRoleOperation operation = BXRoleOperationManager.GetByName(operationName);
				if (operation == null)
					BXRoleOperationManager.Create(operationName, BXCommunicationUtilityModuleConfiguration.Id);
			}

			// Voting operations get the same module Id, so one uninstall filter removes both
			// groups.
			foreach (string operationName in Rating.BXRatingVoting.Operations.GetNames())
			{
				BXRoleOperation operation = BXRoleOperationManager.GetByName(operationName);
				if (operation == null)
					BXRoleOperationManager.Create(operationName, BXCommunicationUtilityModuleConfiguration.Id);
			}
			base.InstallDB();
		}

		/// <summary>
		/// Удаление таблиц и операций для модуля
		/// </summary>
		public override void UninstallDB()
		{
			// Only operations whose ModuleId equals this module's Id are selected. An operation
			// that already existed under another module before InstallDB ran is left in place.
			var filter = new BXFormFilter(new BXFormFilterItem[] { new BXFormFilterItem("ModuleId", BXCommunicationUtilityModuleConfiguration.Id, BXSqlFilterOperators.Equal) });
			BXRoleOperationCollection operations = BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new string[] { "OperationName", "Asc" }));
			foreach (BXRoleOperation operation in operations)
			{
				BXRoleOperationManager.Delete(operation.OperationId);
			}
			base.UninstallDB();
		}

		/// <summary>
		/// Создание системных ролей для модуля
		/// </summary>
		public override void InstallData()
		{
			// The admin task gets every private-message operation. The member task gets the five
			// fixed names listed below.
			string adminName = "BXPMessagesAdministrator";
			string memberName = "BXPMessagesUser";
			System.Collections.Generic.Dictionary<string, string[]> tasks = new System.Collections.Generic.Dictionary<string, string[]>(3);
			tasks[adminName] = BXPrivateMessage.Operations.GetNames();
			tasks[memberName] = new string[]
			{
				"PMessagesFolderManage", 
				"PMessagesReply", 
				"PMessagesRead", 
				"PMessagesTopicCreate", 
				"PMessagesOwnTopicDelete"
			};

			BXRoleTask task;
			foreach (System.Collections.Generic.KeyValuePair<string, string[]> taskInfo in tasks)
			{
				// An existing task with this name is reused rather than recreated.
				task = BXRoleTaskManager.GetByName(taskInfo.Key);
				if (task == null)
				{
					task = BXRoleTaskManager.Create(
						taskInfo.Key,
						BXCommunicationUtilityModule.GetMessage("Task." + taskInfo.Key + ".Title"),
						null);
				}

				// Operations are attached only while the task has none, so a task whose operations
				// were already set is left as it is.
				if (task != null && task.GetOperations().Count == 0)
				{
					BXRoleTaskManager.AddTasksToOperations(new string[] { taskInfo.Key }, taskInfo.Value);
				}
			}

			BXRole adminRole = BXRoleManager.GetByName(adminName);
			if(adminRole == null)
			{
				adminRole = BXRoleManager.Create(
					adminName,
					BXCommunicationUtilityModule.GetMessage("Role.BXPMessagesAdministrator.Title"),
					true,
					null);
			}

			// The role and task share one name. The binding is added only when the task exists and
			// the role is not yet bound to it.
			if (adminRole != null
				&& BXRoleTaskManager.GetByName(adminName) != null
				&& !adminRole.GetTasks().Exists(delegate(BXRoleTask overtask) { return System.String.Equals(overtask.TaskName, adminName); }))
			{
				BXRoleManager.AddRolesToTasks(new string[] { adminName }, new string[] { adminName });
			}

			// The member task goes to the existing role with id 3, which is not created here. If
			// that role is missing, the member task stays unassigned.
			BXRole memberRole = BXRoleManager.GetById(3);
			if (memberRole != null && !memberRole.GetTasks().Exists(delegate(BXRoleTask overtask) { return System.String.Equals(overtask.TaskName, memberName); }))
			{
				BXRoleManager.AddRolesToTasks(new string[] { memberRole.RoleName }, new string[] { memberName });
			}

			// The identity of whoever runs the install. It may be null, and so may its User, and
			// both are checked before roles are added.
			BXIdentity identity = BXPrincipal.Current.GetIdentity();

			// The installing user is added to the admin role unless they already hold a role with
			// that name.
			if (adminRole != null 
				&& identity != null 
				&& identity.User != null
				&& !identity.User.GetRoles().Exists(delegate(BXRole nextRole) { return nextRole.RoleName == adminRole.RoleName; }))
			{
				identity.User.AddToRole(adminRole.RoleName);
			}

			#region Voting 

				//create role
			string votingAdminTaskName = "BXRatingVotingAdministrator";

			BXRoleTask votingAdmintask = BXRoleTaskManager.GetByName(votingAdminTaskName);
			if (votingAdmintask == null)
			{
				votingAdmintask = BXRoleTaskManager.Create(
					votingAdminTaskName,
					BXCommunicationUtilityModule.GetMessage("Task.BXRatingVotingAdministrator.Title"),
					null);
			}

			// As with the message tasks, the voting task gets all voting operations only while it
			// has none.
			if (votingAdmintask != null && votingAdmintask.GetOperations().Count == 0)
			{

				BXRoleTaskManager.AddTasksToOperations(new string[] { votingAdminTaskName }, Nordenex.CommunicationUtility.Rating.BXRatingVoting.Operations.GetNames());
			}


			// The voting role reuses the task name, so the lookup and creation key on that name.
			BXRole votingAdminRole = BXRoleManager.GetByName(votingAdminTaskName);
			if (votingAdminRole == null)
			{
				votingAdminRole = BXRoleManager.Create(
					votingAdminTaskName,
					BXCommunicationUtilityModule.GetMessage("Role.BXPMessagesAdministrator.Title"),
					true,
					null);
			}

			if (votingAdminRole != null
				&& votingAdmintask != null
				&& !votingAdminRole.GetTasks().Exists(delegate(BXRoleTask overtask) { return System.String.Equals(overtask.TaskName, votingAdminTaskName); }))
			{
				BXRoleManager.AddRolesToTasks(new string[] { votingAdminRole.RoleName }, new string[] { votingAdminTaskName });
			}

			// Role membership here is compared ordinally, and only a missing role is added.
			if (votingAdminRole != null
				&& identity != null
				&& identity.User != null
				&& !identity.User.GetRoles().Exists(delegate(BXRole nextRole) { return System.String.Equals(nextRole.RoleName, votingAdminRole.RoleName, System.StringComparison.Ordinal); }))
			{
				identity.User.AddToRole(votingAdminRole.RoleName);
			}

			#endregion

			base.InstallData();
		}

		public override void InstallEvents()
		{
			base.InstallEvents();
			BXLanguageCollection langs = BXLanguage.GetList();
			foreach (var lang in langs)
			{
				// Sites are gathered per language, so each template is attached to every site of
				// one language only.
				BXSiteCollection sites = BXSite.GetList(new BXFilter(new BXFilterItem(BXSite.Fields.Language.ID, BXSqlFilterOperators.Equal, lang.Id)));
				System.Collections.Generic.List<BXMailerTemplate.BXSite> siteCodes = new System.Collections.Generic.List<BXMailerTemplate.BXSite>();
				foreach (var site in sites)
				{
					siteCodes.Add(new BXMailerTemplate.BXSite(site.Id));
				}

				if (siteCodes.Count < 1) //нет ни одного сайта с такой языгвой версией
					continue;

				string[] types = BXCommunicationUtilityModuleConfiguration.GetEventTypes();
				foreach (var eventTypeCode in types)
				{
					BXMailerTemplateCollection templates = BXMailerTemplate.GetList(new BXFilter(
						new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventTypeCode),
						new BXFilterItem(BXMailerTemplate.Fields.Sites.Site.Language.ID, BXSqlFilterOperators.Equal, lang.Id)));
					// If a template with this event name is already attached to a site of this
					// language, none is created. For example, two languages with sites give at
					// most two templates per event type.
					if (templates.Count > 0)
						continue;

					BXMailerTemplate template = new BXMailerTemplate(eventTypeCode);

					template.Active = true;
					template.EmailFrom = "#DEFAULT_EMAIL_FROM#";
					template.EmailTo = "#EmailTo#";
					template.Bcc = "";
					template.BodyType = BXMailerTemplateBodyType.Text;

					// Subject and body come from the module's localized messages for this
					// language, keyed by event type.
					template.Subject = BXLoc.GetModuleMessage(lang.Id, "CommunicationUtility", "EventTemplate." + eventTypeCode + ".Subject");
					template.Message = BXLoc.GetModuleMessage(lang.Id, "CommunicationUtility", "EventTemplate." + eventTypeCode + ".Message");

					template.Sites.AddRange(siteCodes);

					template.Save();
				}
			}
		}

		public override void UninstallEvents()
		{
			base.UninstallEvents();

			string[] types = BXCommunicationUtilityModuleConfiguration.GetEventTypes();
			foreach (var eventTypeCode in types)
			{
				// The name is lower-cased before matching, and templates of every language with
				// that name are deleted.
				BXMailerTemplateCollection templates = BXMailerTemplate.GetList(new BXFilter(
					new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventTypeCode.ToLowerInvariant())));
				foreach (var template in templates)
				{
					template.Delete();
				}
			}
		}

		#endregion
	}
}
