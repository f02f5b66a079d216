using System;
using System.Collections.Generic;

namespace Nordenex.Configuration
{
	public sealed class BXSiteOptionsContainer
	{
		/// <summary>
		/// Keys ignore letter case, so "S1" and "s1" share one settings object.
		/// </summary>
		private Dictionary<string, BXSiteOptions> options = new Dictionary<string, BXSiteOptions>(StringComparer.OrdinalIgnoreCase);
		private BXSiteOptions defaultOptions;

		internal BXSiteOptionsContainer() { }

		internal void DropOptionsCaches()
		{
			if (this.defaultOptions != null)
			{
				this.defaultOptions.cachedSiteMapMenuTypes = null;
			}
			lock(this.options)
			{
				foreach (BXSiteOptions siteOptions in this.options.Values)
				{
					siteOptions.cachedSiteMapMenuTypes = null;
				}
			}
		}

		public BXSiteOptions this[string siteId]
		{
			get 
			{
				if (siteId == null) 
				{
					// Requests with no site code share one lazily created default.
					return this.defaultOptions ?? (this.defaultOptions = new BXSiteOptions(null));
				}

				BXSiteOptions value;
				lock (this.options) 
				{
					if (!this.options.TryGetValue(siteId, out value)) 
					{
						// The lookup is under the lock too, so it never reads the map while another
						// thread adds to it, and two threads that both miss create one settings object.
						this.options[siteId] = value = new BXSiteOptions(siteId);
					}
				}
				return value; 
			}
		}
	}
}
