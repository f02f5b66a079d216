/*
 * Collects site updaters added by event handlers; the list is created on the first Add, so it
 * stays null if nothing is added.
 */
using System;
using System.Collections.Generic;
using System.Net.Cache;
using System.Web;
using System.Security.Principal;
using System.Runtime.Remoting.Messaging;

namespace SiteUpdater
{
	class BXUpdaterConfigGetUpdatersEventArgs : EventArgs
	{
		internal List<BXSiteUpdater> list;

		public void Add(BXSiteUpdater updater)
		{
			// Null is rejected before the list is created.
			if (updater == null)
				throw new ArgumentNullException("updater");
			(list ?? (list = new List<BXSiteUpdater>())).Add(updater);
		}
	}
}
