/*
 * A configuration element for one module entry, with required id and type attributes stored
 * through the base element's indexer.
 */
#region Using Directives

using System;
using System.Configuration;

#endregion

namespace Nordenex.Modules
{
	public class BXModuleConfigElement : ConfigurationElement
	{
		[ConfigurationProperty("id", IsRequired = true)]
		public string Id
		{
			get { return (string)this["id"]; }
			set { this["id"] = value; }
		}

		[ConfigurationProperty("type", IsRequired = true)]
		public string Type
		{
			get { return (string)this["type"]; }
			set { this["type"] = value; }
		}
	}
}
