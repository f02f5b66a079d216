/*
 * Installs and removes the security module's database and web.config footprint. InstallDB creates
 * any missing role operation named by BXSecurityModuleOperations, and UninstallDB deletes those
 * recorded under this module's Id. InstallData grants the operations to the Admin role and
 * initializes configuration, and the app-configuration methods add or remove the HTTP module
 * registration.
 */
using System.Data.SqlClient;
using Nordenex.Modules;
using Nordenex.DataLayer;
using System.Xml;
using Nordenex.Services.Text;

namespace Nordenex.Security
{
	internal class BXSecurityModuleInstaller : BXModuleInstaller
	{
		#region Function: BXSecurityModuleInstaller(BXModule)
		public BXSecurityModuleInstaller(BXModule module)
			: base(module)
		{
		}
		#endregion

		#region Function: BXModuleInstaller.InstallDB
		public override void InstallDB()
		{
			base.InstallDB();

			// install operations

			string[] operationIds = BXSecurityModuleOperations.GetNames();

			foreach (string operationId in operationIds)
			{
				if (BXRoleOperationManager.GetByName(operationId) == null)
					BXRoleOperationManager.Create(operationId, BXSecurityModuleConfiguration.Id);
			}
		}
		#endregion
		#region Function: BXModuleInstaller.UninstallDB
		public override void UninstallDB()
		{
			// delete operations

			BXRoleOperationCollection operationsCollection = BXRoleOperationManager.GetList(new BXFormFilter(new BXFormFilterItem("ModuleId", BXSecurityModuleConfiguration.Id)),
				new BXOrderBy_old("OperationName", "Asc"));
			foreach (BXRoleOperation operation in operationsCollection)
				BXRoleOperationManager.Delete(operation.OperationId);

			base.UninstallDB();
		}
		#endregion

		#region Function: BXModuleInstaller.InstallData
		public override void InstallData()
		{
			#region Part.1: Modify roles
			// Any failure while granting to Admin is ignored, so configuration and base data are
			// still installed.
			try 
			{
				// add operations to admin group
				BXRoleManager.AddRolesToOperations(new string[] {"Admin"}, BXSecurityModuleOperations.GetNames());
			}
			catch
			{
			}
			#endregion

			BXSecurityModuleConfiguration.Init();

			base.InstallData();
		}
		#endregion


		/// <summary>
		/// Registers the module in the first classic httpModules element and the first
		/// system.webServer modules element that exist, and returns true if either one changed.
		/// </summary>
		public override bool InstallAppConfiguration(XmlDocument webConfig)
		{
			bool changed = false;
			XmlNode httpModules = webConfig.SelectSingleNode("/configuration/system.web/httpModules[1]");

			if (null != httpModules)
				changed |= InstallModuleRegistration(webConfig, (XmlElement)httpModules);
			
			XmlNode webModules = webConfig.SelectSingleNode("/configuration/system.webServer/modules[1]");

			if (webModules != null)
				changed |= InstallModuleRegistration(webConfig, (XmlElement)webModules);

			return changed;
		}

		/// <summary>
		/// Adds nothing when an add element with exactly this type attribute already exists, so
		/// repeated installs do not duplicate it. The new entry goes right after the last clear
		/// element, because entries before a clear are removed, or first when there is no clear.
		/// </summary>
		bool InstallModuleRegistration(XmlDocument doc, XmlElement node)
		{
			if (node.SelectSingleNode("./add[@type='Nordenex.Security.BXSecurityHttpModule']") != null)
				return false;

			XmlElement adder = node.OwnerDocument.CreateElement("add");

			adder.Attributes.Append(doc.CreateAttribute("name")).Value = "BXSecurityHttpModule";
			adder.Attributes.Append(doc.CreateAttribute("type")).Value = "Nordenex.Security.BXSecurityHttpModule";

			XmlNode clearer = node.SelectSingleNode("./clear[last()]");

			if (clearer == null)
				node.PrependChild(adder);
			else
				node.InsertAfter(adder, clearer);

			return true;
		}


		public override bool UninstallAppConfiguration(XmlDocument webConfig)
		{
			bool changed = false;
			XmlNode httpModules = webConfig.SelectSingleNode("/configuration/system.web/httpModules[1]");

			if (null != httpModules)
				changed |= UninstallModuleRegistration(webConfig, (XmlElement)httpModules);
			
			XmlNode webModules = webConfig.SelectSingleNode("/configuration/system.webServer/modules[1]");

			if (webModules != null)
				changed |= UninstallModuleRegistration(webConfig, (XmlElement)webModules);

			return changed;
		}

		/// <summary>
		/// Removes every add element whose type matches exactly, and returns false when there are
		/// none.
		/// </summary>
		bool UninstallModuleRegistration(XmlDocument doc, XmlElement node)
		{
			XmlNodeList nodes = node.SelectNodes("./add[@type='Nordenex.Security.BXSecurityHttpModule']");

			if (nodes.Count == 0)
				return false;

			foreach (XmlElement e in nodes)
				node.RemoveChild(e);

			return true;
		}
	}
}
