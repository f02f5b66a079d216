/*
 * Declares a configuration section holding a providers collection and the name of the default
 * provider. That name defaults to BXSqlLogProvider and must not be empty.
 */
using System.Configuration;

namespace Nordenex.Services
{
	public class BXLogServiceConfigSection : ConfigurationSection
	{
		#region Properties

		#region Providers

		[ConfigurationProperty("providers")]
		public ProviderSettingsCollection Providers
		{
			get { return ((ProviderSettingsCollection)(base["providers"])); }
		}

		#endregion

		#region DefaultProvider

		[ConfigurationProperty("defaultProvider", DefaultValue = "BXSqlLogProvider")]
		[StringValidator(MinLength = 1)]
		public string DefaultProvider
		{
			get { return ((string)(base["defaultProvider"])); }
			set { base["defaultProvider"] = value; }
		}
		#endregion

		#endregion
	}
}
