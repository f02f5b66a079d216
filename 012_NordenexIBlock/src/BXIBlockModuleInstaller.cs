/*
 * Installs and removes the permission objects, custom fields and files of the iblock module.
 * InstallDB creates one role operation for each name in BXIBlock.Operations that does not exist
 * yet. InstallData makes sure an administer task exists and is bound to those operation names. It
 * then makes sure an editor role exists and holds that task, and adds the current user to that
 * role. Both uninstall methods delete the operations whose ModuleId equals the module's id.
 * UninstallDB also removes the custom-field entities of every iblock and the files owned by the
 * module. Each override finishes by calling the base installer.
 */
namespace Nordenex.IBlock
{
    using Nordenex.DataLayer;
    using static Nordenex.DataLayer.BXEntity;
    using Nordenex.IO;
    using Nordenex.Modules;
    using Nordenex.Security;
    using System;
    using System.Runtime.CompilerServices;

    internal class BXIBlockModuleInstaller : BXModuleInstaller
    {
        /// <summary>
        /// The role name and task name are looked up and created by name, so running the install
        /// again reuses existing objects instead of creating duplicates.
        /// </summary>
        private string editorRoleName = "Editor";
        private string adminTaskName = "IBlockAdminister";

        public BXIBlockModuleInstaller(BXModule module) : base(module)
        {
        }

        public override void InstallData()
        {
            string[] operationNames = BXIBlock.Operations.GetNames();
            BXRoleTask adminTask = BXRoleTaskManager.GetByName(this.adminTaskName);
            if (adminTask == null)
            {
                adminTask = BXRoleTaskManager.Create(this.adminTaskName, BXIBlockModule.GetMessage("Task." + this.adminTaskName + ".Title"), null);
            }
            // Operations are bound only when the task has none. A task that already has
            // operations, even a partial set, is left as it is.
            if ((adminTask != null) && (adminTask.GetOperations().Count == 0))
            {
                BXRoleTaskManager.AddTasksToOperations(new string[] { this.adminTaskName }, operationNames);
            }
            BXRole editorRole = BXRoleManager.GetByName(this.editorRoleName);
            bool addTaskToRole = false;
            if (editorRole == null)
            {
                editorRole = BXRoleManager.Create(this.editorRoleName, BXIBlockModule.GetMessage("Role.Editor.Title"), true, null);
            }
            BXIdentity identity = BXPrincipal.Current.GetIdentity();
            // The current user is added to the editor role only when there is a signed-in identity
            // with a user and that user does not already have the role, so an anonymous or
            // user-less context skips this step.
            if (((editorRole != null) && (identity != null)) && ((identity.User != null) && !identity.User.GetRoles().Exists(role => role.RoleName == editorRole.RoleName)))
            {
                identity.User.AddToRole(editorRole.RoleName, null, null);
            }
            // The task is attached to the role only when no task with the exact same name is
            // already linked. This keeps repeated installs from adding the link twice.
            if (!editorRole.GetTasks().Exists(task => string.Equals(task.TaskName, this.adminTaskName)))
            {
                addTaskToRole = true;
            }
            if (addTaskToRole)
            {
                string[] roleNames = new string[] { this.editorRoleName };
                BXRoleManager.AddRolesToTasks(roleNames, new string[] { this.adminTaskName });
            }
            base.InstallData();
        }

        public override void InstallDB()
        {
            string[] operationNames = BXIBlock.Operations.GetNames();
            // Each operation is checked on its own, so a partly completed earlier install only
            // adds the names that are still missing.
            foreach (string operationName in operationNames)
            {
                if (BXRoleOperationManager.GetByName(operationName) == null)
                {
                    BXRoleOperationManager.Create(operationName, BXIBlockModuleConfiguration.ModuleId);
                }
            }
            base.InstallDB();
        }

        public override void UninstallData()
        {
            // Operations are selected by ModuleId, so only this module's operations are deleted.
            // The ordering by name only sets the order of the deletes.
            BXFormFilter filter = new BXFormFilter(new BXFormFilterItem[] { new BXFormFilterItem("ModuleId", BXIBlockModuleConfiguration.ModuleId, BXSqlFilterOperators.Equal) });
            BXRoleOperationCollection list = BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new string[] { "OperationName", "Asc" }));
            foreach (BXRoleOperation operation in list)
            {
                BXRoleOperationManager.Delete(operation.OperationId);
            }
            // Sends a command to the search module to drop the content it indexed for this module.
            new BXCommand("Nordenex.Search.DeleteContent").AddP("moduleId", "iblock").Send();
        }

        public override void UninstallDB()
        {
            BXFormFilter filter = new BXFormFilter(new BXFormFilterItem[] { new BXFormFilterItem("ModuleId", BXIBlockModuleConfiguration.ModuleId, BXSqlFilterOperators.Equal) });
            BXRoleOperationCollection list = BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new string[] { "OperationName", "Asc" }));
            foreach (BXRoleOperation operation in list)
            {
                BXRoleOperationManager.Delete(operation.OperationId);
            }
            using (BXSqlConnection connection = new BXSqlConnection())
            {
                connection.Open();
                // Each iblock gets its own transaction. The three custom-field entities of one
                // block (element, section and block) are removed together or not at all, and a
                // failure on one block leaves blocks already committed removed.
                foreach (BXIBlock block in BXIBlock.GetList(new BXFilter(), null))
                {
                    using (BXSqlTransaction transaction = connection.BeginTransaction())
                    {
                        BXCustomEntityManager.RemoveEntity(BXIBlockElement.GetCustomFieldsKey(block.Id), transaction);
                        BXCustomEntityManager.RemoveEntity(BXIBlockSection.GetCustomFieldsKey(block.Id), transaction);
                        BXCustomEntityManager.RemoveEntity(BXIBlock.GetCustomFieldsKey(block.Id), transaction);
                        transaction.Commit();
                    }
                }
            }
            // Files are matched by OwnerModuleId, so only files recorded as owned by this module
            // are deleted.
            foreach (BXFile file in BXFile.GetList(new BXFilter(new IBXFilterItem[] { new BXFilterItem(BXFile.Fields.OwnerModuleId, BXSqlFilterOperators.Equal, BXIBlockModuleConfiguration.ModuleId) }), null))
            {
                file.Delete();
            }
            base.UninstallDB();
        }
    }
}
