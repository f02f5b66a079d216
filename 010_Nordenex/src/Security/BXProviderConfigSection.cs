/*
 * Configuration section that holds a defaultProvider name and a providers collection: the usual
 * shape for choosing one named provider among several configured ones.
 */
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using System.Security.Permissions;

namespace Nordenex.Security
{
	[AspNetHostingPermission(System.Security.Permissions.SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class BXProviderConfigSection : ConfigurationSection
	{
		[ConfigurationProperty("defaultProvider")]
		public string DefaultProvider
		{
			get { return base["defaultProvider"] as string; }
			set { base["defaultProvider"] = value; }
		}

		[ConfigurationProperty("providers")]
		public ProviderSettingsCollection Providers
		{
			get { return base["providers"] as ProviderSettingsCollection; }
		}
	}
}
