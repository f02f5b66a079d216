using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Dialogs of the web editor, one popup per dialog type. The editor opens them by the type name
	/// (ProcessDialogCommand) and gives the file dialog to its own scripts (window._fileDialog).
	/// Under a modal dialog the popups may close themselves together with it.
	/// </summary>
	public class BXWebEditorDialogCollection : Control
	{
		/// <summary>
		/// One dialog: JSName is its popup object, ExtraJSName the object that receives the
		/// caller of the dialog and the editor object.
		/// </summary>
		public class Dialog
		{
			private BXPopupDialog popup;

			internal Dialog(BXPopupDialog popup)
			{
				this.popup = popup;
			}

			public string JSName
			{
				get { return this.popup.JavaScriptObject; }
			}

			public string ExtraJSName
			{
				get { return this.popup.JavaScriptObject + "_extra"; }
			}
		}

		private static readonly string[] dialogTypes = new string[] { "file" };

		private bool runningUnderModalDialog;
		private bool enableChildDialogsSelfdestruction;
		private Dictionary<string, Dialog> dialogs = new Dictionary<string, Dialog>(StringComparer.OrdinalIgnoreCase);

		public BXWebEditorDialogCollection()
			: this(false, false)
		{
		}

		public BXWebEditorDialogCollection(bool runningUnderModalDialog, bool enableChildDialogsSelfdestruction)
		{
			this.runningUnderModalDialog = runningUnderModalDialog;
			this.enableChildDialogsSelfdestruction = enableChildDialogsSelfdestruction;

			foreach (string type in dialogTypes)
			{
				BXPopupDialog popup = new BXPopupDialog();
				popup.ID = type;
				this.Controls.Add(popup);
				this.dialogs.Add(type, new Dialog(popup));
			}
		}

		public IEnumerable<string> DialogTypes
		{
			get { return dialogTypes; }
		}

		public Dialog this[string type]
		{
			get
			{
				Dialog dialog;
				if (!this.dialogs.TryGetValue(type, out dialog))
					throw new ArgumentException(string.Format("Unknown dialog type '{0}'!", type), "type");
				return dialog;
			}
		}

		/// <summary>
		/// Script for ProcessDialogCommand(command, obj): hands obj and the editor (this) to the
		/// dialog and shows it.
		/// </summary>
		public string CallDialogScript(string type)
		{
			Dialog dialog = this[type];
			return string.Format("window.{0} = {{ 'obj':obj, 'editor':this }}; window.{1}.Show();", dialog.ExtraJSName, dialog.JSName);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			// Under a modal dialog the popups are closed when the modal window unloads.
			if (this.runningUnderModalDialog && this.enableChildDialogsSelfdestruction)
				foreach (Dialog dialog in this.dialogs.Values)
					ScriptManager.RegisterStartupScript(this, GetType(), dialog.JSName,
						string.Format("if(window.attachEvent) window.attachEvent('onunload', function(){{ if(window.{0}) window.{0}.Close(); }}); else window.addEventListener('unload', function(){{ if(window.{0}) window.{0}.Close(); }}, false);", dialog.JSName), true);
		}
	}
}
