/*
 * Gives a module, built only from its configuration record (id and version), one job: answering
 * two global options messages, and only when an Options.ascx control exists in the module's
 * folder. The constructor resolves that control path once. SupplyEventsCache registers the module
 * for both messages only when the path was found. ReceiveMessage then answers the subscribe
 * message with the localized module name and the edit message with the control's virtual path. The
 * nested installer reports success for both web.config hooks without changing the document.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.IO;
using Nordenex.Security;
using System.Web.UI;
using Nordenex.UI;
using System.Web;
using Nordenex.Modules;
using Nordenex.Services;

namespace Nordenex.Modules
{
	sealed class BXAssemblylessModule : BXModule
	{
		/// <summary>
		/// Both configuration hooks return true without touching the XmlDocument.
		/// </summary>
		private class Installer : BXModuleInstaller
		{
			public Installer(BXModule module) : base(module) { }

			public override bool InstallAppConfiguration(XmlDocument webConfig)
			{
				return true;
			}

			public override bool UninstallAppConfiguration(XmlDocument webConfig)
			{
				return true;
			}
		}

		string moduleId;
		string version;
		string optionsPath;

		public BXAssemblylessModule(BXModuleConfig config)
		{
			this.moduleId = config.ModuleId;
			this.version = config.Version;

			// Example: module "forum" maps to "~/nordenex/modules/forum/Options.ascx". The path
			// becomes null when the file is absent, which disables both options messages.
			this.optionsPath = string.Format("~/nordenex/modules/{0}/Options.ascx", this.moduleId);
			// The existence check runs once, at construction, so an Options.ascx added later is
			// not seen by this instance.
			if (!File.Exists(BXPath.MapPath(this.optionsPath)))
				this.optionsPath = null;
		}

		public override string ModuleId
		{
			get { return this.moduleId; }
		}

		public override string Version
		{
			get { return this.version; }
		}

		/// <summary>
		/// Gets the localized module name
		/// </summary>
		public override string Name
		{
			get
			{
				return BXLoc.GetModuleMessage(this.ModuleId, "Module.Name");
			}
		}

		public override string Description
		{
			get
			{
				return BXLoc.GetModuleMessage(this.ModuleId, "Module.Description");
			}
		}

		public override void ReceiveMessage(BXCommand command)
		{
			// Each branch also checks optionsPath, so a message that reaches the module without a
			// control adds no result.
			if (string.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsSubscribe") && this.optionsPath != null)
				command.AddCommandResult(this.moduleId, new BXCommandResult(BXCommandResultType.Ok, this.Name));
			else if (string.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsEdit") && this.optionsPath != null)
				command.AddCommandResult(this.moduleId, new BXCommandResult(BXCommandResultType.Ok, this.optionsPath));
		}

		/// <summary>
		/// Gets the installer for the this module.
		/// </summary>
		/// <returns>The new installer instance</returns>
		public override BXModuleInstaller GetInstaller()
		{
			return new Installer(this);
		}

		internal void SupplyEventsCache(BXEventListenerCache cache)
		{
			// These registrations follow the same condition that ReceiveMessage checks, so the
			// module is only asked about messages it can answer.
			if (this.optionsPath != null)
			{
				cache.Add(new BXEventListenerCacheEntry("Nordenex.Main.OnGlobalOptionsSubscribe", this));
				cache.Add(new BXEventListenerCacheEntry("Nordenex.Main.OnGlobalOptionsEdit", this));
			}
		}
	}
}
