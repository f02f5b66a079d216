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
        private string editorRoleName = "Editor";
        private string adminTaskName = "IBlockAdminister";

        public BXIBlockModuleInstaller(BXModule module) : base(module)
        {
        }

        /// <summary>
        /// Safe to run again: the task, role, task operations, user membership and role-task link
        /// are each added only if missing.
        /// </summary>
        public override void InstallData()
        {
            string[] first = BXIBlock.Operations.GetNames();
            BXRoleTask byName = BXRoleTaskManager.GetByName(this.adminTaskName);
            if (byName == null)
            {
                byName = BXRoleTaskManager.Create(this.adminTaskName, BXIBlockModule.GetMessage("Task." + this.adminTaskName + ".Title"), null);
            }
            // Operations are attached only when the task has none, so operations already on the
            // task are not replaced.
            if ((byName != null) && (byName.GetOperations().Count == 0))
            {
                BXRoleTaskManager.AddTasksToOperations(new string[] { this.adminTaskName }, first);
            }
            BXRole iblockAdminRole = BXRoleManager.GetByName(this.editorRoleName);
            bool flag = false;
            if (iblockAdminRole == null)
            {
                iblockAdminRole = BXRoleManager.Create(this.editorRoleName, BXIBlockModule.GetMessage("Role.Editor.Title"), true, null);
            }
            BXIdentity identity = BXPrincipal.Current.GetIdentity();
            // The installing user is put into the editor role so they can use the module right
            // after install.
            if (((iblockAdminRole != null) && (identity != null)) && ((identity.User != null) && !identity.User.GetRoles().Exists(role => role.RoleName == iblockAdminRole.RoleName)))
            {
                identity.User.AddToRole(iblockAdminRole.RoleName, null, null);
            }
            // A failed role creation leaves the role null, and this line then throws.
            if (!iblockAdminRole.GetTasks().Exists(task => string.Equals(task.TaskName, this.adminTaskName)))
            {
                flag = true;
            }
            if (flag)
            {
                string[] roleNames = new string[] { this.editorRoleName };
                BXRoleManager.AddRolesToTasks(roleNames, new string[] { this.adminTaskName });
            }
            base.InstallData();
        }

        /// <summary>
        /// Operations must exist before InstallData links them to the admin task.
        /// </summary>
        public override void InstallDB()
        {
            string[] strArray = BXIBlock.Operations.GetNames();
            foreach (string str in strArray)
            {
                if (BXRoleOperationManager.GetByName(str) == null)
                {
                    BXRoleOperationManager.Create(str, BXIBlockModuleConfiguration.ModuleId);
                }
            }
            base.InstallDB();
        }

        public override void UninstallData()
        {
            BXFormFilter filter = new BXFormFilter(new BXFormFilterItem[] { new BXFormFilterItem("ModuleId", BXIBlockModuleConfiguration.ModuleId, BXSqlFilterOperators.Equal) });
            BXRoleOperationCollection list = BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new string[] { "OperationName", "Asc" }));
            foreach (BXRoleOperation operation in list)
            {
                BXRoleOperationManager.Delete(operation.OperationId);
            }
            // Asks the search module to drop indexed content for this module by message, with no
            // direct reference to it.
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
            // One transaction per block, so fields of blocks already handled stay removed if a
            // later block fails.
            using (BXSqlConnection connection = new BXSqlConnection())
            {
                connection.Open();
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
            // Files are removed through BXFile one by one instead of by bulk SQL.
            foreach (BXFile file in BXFile.GetList(new BXFilter(new IBXFilterItem[] { new BXFilterItem(BXFile.Fields.OwnerModuleId, BXSqlFilterOperators.Equal, BXIBlockModuleConfiguration.ModuleId) }), null))
            {
                file.Delete();
            }
            // The module's own tables are dropped last, after the block list above has been read
            // from them.
            base.UninstallDB();
        }
    }
}
