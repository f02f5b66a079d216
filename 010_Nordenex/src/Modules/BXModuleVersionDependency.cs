using System;
using System.Linq;
using System.Xml;
using Nordenex.Main;

namespace Nordenex.Modules
{
	/// <summary>
	/// Represents version module dependency
	/// </summary>
	public class BXModuleVersionDependency : BXModuleDependency
	{
		/// <summary>
		/// Missing attributes leave the current values unchanged. A missing or empty id makes Init
		/// return false, while an empty version means any installed version is accepted.
		/// </summary>
		private String moduleId = String.Empty;

		/// <summary>
		/// Required Version
		/// </summary>
		public String Version
		{
			get
			{
				return this.version;
			}
			set
			{
				this.version = value;
			}
		}

		private String version = String.Empty;

		/// <summary>
		/// Id of the module
		/// </summary>
		public String ModuleId
		{
			get
			{
				return this.moduleId;
			}
			set
			{
				this.moduleId = value;
			}
		}

		public BXModuleVersionDependency()
			: base()
		{
		}

		/// <summary>
		/// Initalizes modulevesion dependency from given XmlNode
		/// </summary>
		/// <param name="xmlNode">XmlNode holding the dependency</param>
		/// <returns>True if initalization succeeds</returns>
		public override bool Init(XmlNode xmlNode)
		{
			if (xmlNode == null)
				return false;

			XmlAttribute moduleIdAttribute = xmlNode.Attributes["id"];
			XmlAttribute versionAttribute = xmlNode.Attributes["version"];

			if (moduleIdAttribute != null)
				this.moduleId = moduleIdAttribute.Value;

			if (versionAttribute != null)
				this.version = versionAttribute.Value;

			return !String.IsNullOrEmpty(this.moduleId);
		}

		/// <summary>
		/// Validates dependency
		/// </summary>
		/// <returns>True if dependency is valid</returns>
		public override bool Validate()
		{
			BXModule module = BXModuleFactory.GetFactory().GetModule(this.moduleId);
			if (module == null || !module.IsInstalled)
			{
				this.ValidationError = String.Format(BXMain.GetModuleMessage("Modules", "Error.ModuleIsNotInstalled"), BXModuleManager.GetModuleName(this.moduleId));
				return false;
			}

			// System.Version compares component by component, so a required "1.10" exceeds an
			// installed "1.9". A version string that Version cannot parse throws instead of
			// failing validation.
			if (!String.IsNullOrEmpty(version) && !String.IsNullOrEmpty(module.Version))
			{
				Version wantVersion = new Version(version);
				Version curVersion = new Version(module.Version);
				if (wantVersion > curVersion)
				{
					this.ValidationError = String.Format(BXMain.GetModuleMessage("Modules", "Error.ModuleVersionIsRequired"), BXModuleManager.GetModuleName(this.moduleId), wantVersion);
					return false;
				}
			}

			return true;
		}
	}
}
