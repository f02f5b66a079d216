/*
 * Turns the admin panel's stored profile settings into two on/off flags. The settings are read
 * fresh on every access.
 */
using System;
using System.Web;
using Nordenex.Configuration;

public static class BXAdminPanelHelper
{
	public static bool IsFixed
	{
		get
		{
			BXProfileValue panelOpts = BXProfileManager<BXProfileValue>.GetOption("admin_panel", "settings", (BXProfileValue)null);
			string fixSetting;
			// Defaults to fixed. The result is false only when a "fix" value exists and equals
			// "off", ignoring case.
			return (panelOpts == null) || (!panelOpts.TryGetValue("fix", out fixSetting)) || (!string.Equals(fixSetting, "off", StringComparison.OrdinalIgnoreCase));
		}
	}

	public static bool IsCollapsed
	{
		get
		{
			BXProfileValue panelOpts = BXProfileManager<BXProfileValue>.GetOption("admin_panel", "settings", (BXProfileValue)null);
			string collapsedSetting;
			// Defaults to expanded. The result is true only when a "collapsed" value exists and
			// equals "on", ignoring case.
			return (panelOpts != null) && (panelOpts.TryGetValue("collapsed", out collapsedSetting)) && (string.Equals(collapsedSetting, "on", StringComparison.OrdinalIgnoreCase));
		}
	}
}
