using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// Runs a page as a wizard dialog. The steps are declared in markup; all of them are rendered
	/// and only the current one is shown, so Previous and Next switch steps on the client. The
	/// current step index goes back to the server in a hidden field. Done posts back (or closes the
	/// dialog when no ButtonClick handler is attached).
	/// </summary>
	[ParseChildren(true)]
	[PersistChildren(false)]
	public class BXPageAsDialogWizardBehaviour : BXPageAsDialogBaseAdapter
	{
		private BXPageAsDialogWizardStepCollection _steps = null;

		public BXPageAsDialogWizardBehaviour()
			: base()
		{
			ButtonSet.Layout = BXPageAsDialogButtonSetLayout.PreviousNextDoneCancel;
		}

		[PersistenceMode(PersistenceMode.InnerProperty)]
		public BXPageAsDialogWizardStepCollection Steps
		{
			get
			{
				if (_steps == null)
					_steps = new BXPageAsDialogWizardStepCollection();
				return _steps;
			}
		}

		/// <summary>
		/// Name of the client object that drives the steps.
		/// </summary>
		public string ClientObjectName
		{
			get { return "BXDialogWizard_" + ClientID; }
		}

		protected string CurrentStepFieldName
		{
			get { return UniqueID + "$currentStep"; }
		}

		/// <summary>
		/// First wizard behaviour of the page (the form, master pages and HTML containers are
		/// searched), or null.
		/// </summary>
		public static BXPageAsDialogWizardBehaviour Find(Page page)
		{
			if (page == null)
				throw new ArgumentNullException("page");

			return FindFirstControlByType(typeof(BXPageAsDialogWizardBehaviour), page) as BXPageAsDialogWizardBehaviour;
		}

		/// <summary>
		/// Steps are initialized here; template containers are placed right after the behaviour in
		/// its parent, so their content lives in the server form.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			int index = Parent != null ? Parent.Controls.IndexOf(this) : -1;
			for (int i = 0; i < Steps.Count; i++)
			{
				BXPageAsDialogWizardStep step = Steps[i];
				step.Initialize();
				if (step.ContentTemplateContainer != null && Parent != null)
					Parent.Controls.AddAt(++index, step.ContentTemplateContainer);
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			if (Page == null || !Page.IsPostBack)
				return;

			int index;
			string value = Page.Request.Form[CurrentStepFieldName];
			if (!string.IsNullOrEmpty(value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index >= 0 && index < Steps.Count)
				Steps.CurrentIndex = index;
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			if (!Enabled)
				return;

			// Linked containers are ordinary controls of the page: the ones of other steps are
			// hidden the same way the template containers hide themselves.
			for (int i = 0; i < Steps.Count; i++)
			{
				BXPageAsDialogWizardStep step = Steps[i];
				Control linked = step.LinkedContentContainer;
				if (linked == null || step.IsCurrent)
					continue;

				HtmlControl html = linked as HtmlControl;
				WebControl web = linked as WebControl;
				if (html != null)
					html.Style[HtmlTextWriterStyle.Display] = "none";
				else if (web != null)
					web.Style[HtmlTextWriterStyle.Display] = "none";
			}

			Page.ClientScript.RegisterHiddenField(CurrentStepFieldName, Steps.CurrentIndex.ToString(CultureInfo.InvariantCulture));
			Page.ClientScript.RegisterStartupScript(GetType(), ClientID, GetClientObjectScript(), true);
		}

		/// <summary>
		/// Previous and Next run on the client; Done asks the current step first and then does what
		/// the base adapter does; Cancel is left to the base adapter.
		/// </summary>
		public override string GetClientScript(BXPageAsDialogButtonEntry buttonEntry)
		{
			switch (buttonEntry)
			{
				case BXPageAsDialogButtonEntry.Previous:
					return string.Format("{0}.Exec('{1}'); return false;", ClientObjectName, BXPageAsDialogWizardNavigationCommand.GetNameByType(BXPageAsDialogWizardCommandType.GoToPrevious));
				case BXPageAsDialogButtonEntry.Next:
					return string.Format("{0}.Exec('{1}'); return false;", ClientObjectName, BXPageAsDialogWizardNavigationCommand.GetNameByType(BXPageAsDialogWizardCommandType.GoToNext));
				case BXPageAsDialogButtonEntry.Done:
					return string.Format("if({0}.Exec('{1}')) {{ {2} }}", ClientObjectName, BXPageAsDialogWizardNavigationCommand.GetNameByType(BXPageAsDialogWizardCommandType.Complete), base.GetClientScript(buttonEntry));
				default:
					return base.GetClientScript(buttonEntry);
			}
		}

		/// <summary>
		/// Commands a step allows. A step without declared commands gets Previous unless it is the
		/// first one, Next unless it is the last one, and Done on the last one.
		/// </summary>
		private List<BXPageAsDialogWizardNavigationCommand> GetStepCommands(int index)
		{
			List<BXPageAsDialogWizardNavigationCommand> result = new List<BXPageAsDialogWizardNavigationCommand>();
			BXPageAsDialogWizardStep step = Steps[index];
			if (step.NavigationCommands.Count > 0)
			{
				foreach (BXPageAsDialogWizardNavigationCommand command in step.NavigationCommands)
					result.Add(command);
				return result;
			}

			if (index > 0)
				result.Add(new BXPageAsDialogWizardNavigationCommand(BXPageAsDialogWizardCommandType.GoToPrevious));
			if (index < Steps.Count - 1)
				result.Add(new BXPageAsDialogWizardNavigationCommand(BXPageAsDialogWizardCommandType.GoToNext));
			else
				result.Add(new BXPageAsDialogWizardNavigationCommand(BXPageAsDialogWizardCommandType.Complete));
			return result;
		}

		private string GetClientObjectScript()
		{
			StringBuilder sb = new StringBuilder();
			string name = ClientObjectName;
			sb.Append("window.").Append(name).Append(" = {");
			sb.Append(" 'current':").Append(Steps.CurrentIndex.ToString(CultureInfo.InvariantCulture)).Append(",");
			sb.Append(" 'field':'").Append(BXJSUtility.Encode(CurrentStepFieldName)).Append("',");
			sb.Append(" 'buttons':{");
			sb.Append(" 'prev':'").Append(BXPageAsDialogButtonSet.GetButtonId(BXPageAsDialogButtonEntry.Previous)).Append("',");
			sb.Append(" 'next':'").Append(BXPageAsDialogButtonSet.GetButtonId(BXPageAsDialogButtonEntry.Next)).Append("',");
			sb.Append(" 'finish':'").Append(BXPageAsDialogButtonSet.GetButtonId(BXPageAsDialogButtonEntry.Done)).Append("',");
			sb.Append(" 'cancel':'").Append(BXPageAsDialogButtonSet.GetButtonId(BXPageAsDialogButtonEntry.Cancel)).Append("' },");
			sb.Append(" 'steps':[");
			for (int i = 0; i < Steps.Count; i++)
			{
				BXPageAsDialogWizardStep step = Steps[i];
				if (i > 0)
					sb.Append(",");
				sb.Append(" { 'id':'").Append(BXJSUtility.Encode(step.ID)).Append("'");
				sb.Append(", 'container':'").Append(BXJSUtility.Encode(step.CurrentContentContainerClientID)).Append("'");
				sb.Append(", 'cancel':").Append(step.CancellationIsAllowed ? "true" : "false");
				if (!string.IsNullOrEmpty(step.OnShowClientScript))
					sb.Append(", 'onShow':function(){ ").Append(step.OnShowClientScript).Append(" }");
				sb.Append(", 'commands':{");
				List<BXPageAsDialogWizardNavigationCommand> commands = GetStepCommands(i);
				for (int j = 0; j < commands.Count; j++)
				{
					BXPageAsDialogWizardNavigationCommand command = commands[j];
					if (j > 0)
						sb.Append(",");
					sb.Append(" '").Append(BXPageAsDialogWizardNavigationCommand.GetNameByType(command.CommandType)).Append("':{");
					sb.Append(" 'target':'").Append(BXJSUtility.Encode(command.TargetStepID)).Append("'");
					if (!string.IsNullOrEmpty(command.OnCallClientScript))
						sb.Append(", 'onCall':function(){ ").Append(command.OnCallClientScript).Append(" }");
					sb.Append(" }");
				}
				sb.Append(" } }");
			}
			sb.AppendLine(" ],");
			sb.AppendLine(" 'Find':function(id){ for(var i = 0; i < this.steps.length; i++) if(this.steps[i].id == id) return i; return -1; },");
			sb.AppendLine(" 'Show':function(index){");
			sb.AppendLine("  for(var i = 0; i < this.steps.length; i++){ var el = document.getElementById(this.steps[i].container); if(el) el.style.display = (i == index ? '' : 'none'); }");
			sb.AppendLine("  this.current = index;");
			sb.AppendLine("  var f = document.getElementsByName(this.field); if(f && f.length > 0) f[0].value = index;");
			sb.AppendLine("  this.UpdateButtons();");
			sb.AppendLine("  var s = this.steps[index]; if(s && s.onShow) s.onShow();");
			sb.AppendLine(" },");
			sb.AppendLine(" 'UpdateButtons':function(){");
			sb.AppendLine("  var s = this.steps[this.current]; if(!s) return;");
			sb.AppendLine("  for(var key in this.buttons){ var b = document.getElementById(this.buttons[key]); if(!b) continue; b.disabled = (key == 'cancel') ? !s.cancel : !s.commands[key]; }");
			sb.AppendLine(" },");
			sb.AppendLine(" 'Exec':function(name){");
			sb.AppendLine("  var s = this.steps[this.current]; if(!s) return false;");
			sb.AppendLine("  var c = s.commands[name]; if(!c) return false;");
			sb.AppendLine("  if(c.onCall && c.onCall() === false) return false;");
			sb.AppendLine("  if(name == 'prev' || name == 'next'){ var t = c.target ? this.Find(c.target) : this.current + (name == 'next' ? 1 : -1); if(t >= 0 && t < this.steps.length) this.Show(t); }");
			sb.AppendLine("  return true;");
			sb.AppendLine(" }");
			sb.AppendLine("};");
			sb.Append("window.setTimeout(function(){ if(window.").Append(name).Append(") window.").Append(name).AppendLine(".UpdateButtons(); }, 0);");
			return sb.ToString();
		}
	}
}
