/*
 * Reads and writes a per-user page-edit-control flag, stored as the "global"/"settings" profile
 * option. Load falls back to the user-0 record and marks the object as default when the user has
 * none. Save must come after Load and writes the flag back under this object's user id.
 */
using System;
using Nordenex.DataLayer;
using Nordenex;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Security;
using Nordenex.Modules;
using Nordenex.IO;
using Nordenex.Services;
using System.Web;
using Nordenex.Configuration;

namespace Nordenex.UI.Hermitage
{
	#region BXHermitageUserSettings
	public class BXHermitageUserSettings
	{
		private int userId;
		private bool isDefault = false;
		private bool isLoaded = false;

		private BXProfileValue profileValue = null;

		private bool enablePageEditControl = true;

		public BXHermitageUserSettings(int userId)
		{
			// Negative ids are clamped to 0, which Load and Save then treat as the user-0 record.
			this.userId = userId >= 0 ? userId : 0;
		}

		public int UserId
		{
			get { return userId; }
		}

		public bool IsDefault
		{
			get { return isDefault; }
		}

		public bool EnablePageEditControl
		{
			get { return enablePageEditControl; }
			set { enablePageEditControl = value; }
		}

		public bool IsLoaded
		{
			get { return isLoaded; }
		}

		public void Load()
		{
			profileValue = BXProfileManager<BXProfileValue>.GetOption("global", "settings", null, userId);
			// The fallback runs only for positive ids, because for id 0 the first lookup already
			// read the user-0 record.
			if (profileValue == null && userId > 0)
			{
				profileValue = BXProfileManager<BXProfileValue>.GetOption("global", "settings", null, 0);
				isDefault = true;
			}
			string settingsValue;

			if (profileValue != null && profileValue.TryGetValue("page_edit_control_enable", out settingsValue))
			{
				bool enable_visual_mode;
				// "True"/"False" parse as booleans and "Y"/"N" are matched case-insensitively. Any
				// other text keeps the current value, which starts as true.
				if (bool.TryParse(settingsValue, out enable_visual_mode))
				{
					enablePageEditControl = enable_visual_mode;
				}
				else
				{
					if (string.Equals(settingsValue, "Y", StringComparison.OrdinalIgnoreCase))
						enablePageEditControl = true;
					else if (string.Equals(settingsValue, "N", StringComparison.OrdinalIgnoreCase))
						enablePageEditControl = false;
				}
			}

			isLoaded = true;
		}

		public void Save()
		{
			if (!isLoaded)
				throw new InvalidOperationException("Can not be saved - is not loaded!");

			// If Load fell back to the user-0 record, that same value object is written here with
			// this user's id.
			if (profileValue == null)
				profileValue = new BXProfileValue();
			profileValue["page_edit_control_enable"] = enablePageEditControl.ToString();

			BXProfileManager<BXProfileValue>.SetOption("global", "settings", (userId == 0), profileValue, userId);
		}
	}
	#endregion
}
