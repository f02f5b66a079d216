/*
 * Attaches client-side behaviour to the controls that edit component parameters, by changing the
 * server controls and registering startup JavaScript on the page. The base class only stores a
 * type tag and offers no-op hooks. The show-SEF action either wires a checkbox to a client filter
 * or tags controls with CSS classes that the filter shows or hides. Group views register a
 * per-view clear script and then a subclass script, and can also emit a JS object whose register
 * function builds the same client entry from a DOM element. The switch learns its checkbox's
 * ClientID only in AdjustControls, so that call must come before RegisterClientScripts, or no
 * switch script is produced.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web;
using System.Text;
using Nordenex.UI;
using Nordenex.Services.Js;

namespace Nordenex.Components.Editor
{
	/// <summary>
	/// Base for parameter actions; the constructor is protected, so instances come only from
	/// subclasses, which fix the type tag once.
	/// </summary>
	public class ParamClientSideAction
	{
		protected ParamClientSideActionType _paramClientSideActionType;
		public ParamClientSideActionType ParamClientSideActionType
		{
			get { return _paramClientSideActionType; }
		}

		protected ParamClientSideAction(ParamClientSideActionType paramClientSideActionType)
		{
			this._paramClientSideActionType = paramClientSideActionType;
		}

		/// <summary>
		/// Default hooks do nothing, so a subclass overrides only the stages it needs.
		/// </summary>
		public virtual void AdjustParamPresentation(
			BXParam param, 
			BXComponent component) { }

		public virtual void AdjustControls(Control[] controls, Page page) { }
		
		public virtual void RegisterClientScripts(Page page) { return; }
		/// <summary>
		/// Empty by default; group views return a JavaScript expression that builds a registrator
		/// object.
		/// </summary>
		public virtual string GetRegistratorConstructionScript() { return String.Empty;}

	}

	[Obsolete("Use ParamClientSideActionGroupViewMember, ParamClientSideActionGroupViewSwitch, ParamClientSideActionGroupViewSelector", false)]
	public class ParamClientSideActionShowSefRelated : ParamClientSideAction
	{
		/// <summary>
		/// Chooses which role AdjustControls gives this action: the checkbox that drives filtering,
		/// or an element that is shown or hidden.
		/// </summary>
		protected bool _isTrigger;
		/// <summary>
		/// When null, SetupParticipant treats the participant as "nonsef", because only an explicit
		/// Sef value yields "sef".
		/// </summary>
		private ParamClientSideActionShowSefRelatedParticipantType? _participantType = null;

		public ParamClientSideActionShowSefRelated() :
			base(ParamClientSideActionType.ShowSefRelated)
		{ 
		}

		public ParamClientSideActionShowSefRelated(bool isTrigger) :
			this()
		{
			this._isTrigger = isTrigger;
		}

		public ParamClientSideActionShowSefRelated(ParamClientSideActionShowSefRelatedParticipantType participantType) :
			this()
		{
			this._participantType = participantType;
		}

		public bool IsTrigger
		{
			get { return _isTrigger; }
			set { _isTrigger = value; }
		}

		public ParamClientSideActionShowSefRelatedParticipantType? ParticipantType
		{
			get { return _participantType; }
			set { _participantType = value; }
		}

		/// <summary>
		/// Only the first control is processed; any others in the array are ignored.
		/// </summary>
		public override void AdjustControls(Control[] controls, Page page)
		{
			if (controls == null || controls.Length == 0)
				return;

			if (this._isTrigger)
				this.SetupTrigger(controls[0], page, true);
			else
				this.SetupParticipant(controls[0], page);
		}

		/// <summary>
		/// Walks the control tree. A checkbox-like control gets the onclick filter. Otherwise,
		/// while handleContainer is true, the first HTML or web control reached gets the
		/// "pageaddressingcontrol" class, and its descendants are walked with handleContainer false
		/// so they are not tagged again.
		/// </summary>
		private void SetupTrigger(Control control, Page page, bool handleContainer)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			Page target = page != null ? page : control.Page;
			if (target != null)
			{
				// The fixed key makes ScriptManager register this function once per type, however
				// many triggers exist. The 'nonsef' test comes first because 'nonsef' also
				// contains 'sef'. Checked shows "sef" elements and hides "nonsef" ones.
				ScriptManager.RegisterStartupScript(target, this.GetType(), "ParamClientSideActionShowSefRelated$Trigger",
					@"window.ParamClientSideActionShowSefRelated$Trigger = function(elem, triggerElem){ 
						if(elem.className.indexOf('nonsef') >= 0) 
							elem.style.display = triggerElem.checked ? 'none' : ''; 
						else if(elem.className.indexOf('sef') >= 0)
							elem.style.display = triggerElem.checked ? '' : 'none';
						}
						",
					true);
			}

			// The onclick passes the checkbox itself, the container class to search and the
			// show/hide function to the client editor's filterSection.
			if (control is BXComponentParameterViewYesNo 
				|| control is HtmlInputCheckBox
				|| control is CheckBox)
			{
				((IAttributeAccessor)control).SetAttribute("onclick", "Nordenex.ComponentParametersEditor.getInstance().filterSection(this, \"pageaddressingcontrol\", ParamClientSideActionShowSefRelated$Trigger);");
				
				if (target != null)
				{
					// Runs the filter once at startup so the initial checked state is applied. The
					// fixed key means only one trigger per type gets this startup call.
					ScriptManager.RegisterStartupScript(target, this.GetType(), "ParamClientSideActionShowSefRelated$StartFilter", 
						string.Format(@"Nordenex.ComponentParametersEditor.getInstance().filterSection(document.getElementById(""{0}""), ""pageaddressingcontrol"", ParamClientSideActionShowSefRelated$Trigger);",
							control.ClientID), 
						true);
				}
			}
			else
			{
				if (handleContainer)
				{
					HtmlControl htmlControl = null;
					WebControl webControl = null;

					if ((htmlControl = control as HtmlControl) != null)
					{
						htmlControl.Attributes["class"] = string.IsNullOrEmpty(htmlControl.Attributes["class"])
							? "pageaddressingcontrol"
							: htmlControl.Attributes["class"] + " " + "pageaddressingcontrol";

						handleContainer = false;
					}
					else if ((webControl = control as WebControl) != null)
					{
						webControl.CssClass = string.IsNullOrEmpty(webControl.CssClass)
							? "pageaddressingcontrol"
							: webControl.CssClass + " " + "pageaddressingcontrol";

						handleContainer = false;
					}
				}

				foreach (Control current in control.Controls)
					this.SetupTrigger(current, page, handleContainer);
			
			}
			
		}

		/// <summary>
		/// Tags the first HTML or web control found and then stops; recursion goes only into
		/// controls that are neither. For example, class "row" with a Sef participant becomes "row
		/// pageaddressingcontrol sef", and an empty class becomes "pageaddressingcontrol sef".
		/// </summary>
		private void SetupParticipant(Control control, Page page)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			string sefString = this._participantType == ParamClientSideActionShowSefRelatedParticipantType.Sef
				? "sef"
				: "nonsef";


			HtmlControl htmlControl = control as HtmlControl;
			if (htmlControl != null)
			{
				htmlControl.Attributes["class"] = string.IsNullOrEmpty(htmlControl.Attributes["class"])
					? "pageaddressingcontrol " + sefString
					: htmlControl.Attributes["class"] + " " + "pageaddressingcontrol " + sefString;

				return;
			}

			WebControl webControl = control as WebControl;
			if (webControl != null)
			{
				webControl.CssClass = string.IsNullOrEmpty(webControl.CssClass)
					? "pageaddressingcontrol " + sefString
					: webControl.CssClass + " " + "pageaddressingcontrol " + sefString;

				return;
			}

			foreach (Control current in control.Controls)
				this.SetupParticipant(current, page);
		}
	}
	
	/// <summary>
	/// Groups parameter actions under a client view id; an empty or null id becomes "defaultView",
	/// so unnamed views share one client entry.
	/// </summary>
	public abstract class ParamClientSideActionGroupView : ParamClientSideAction
	{
		private string _viewId = String.Empty;

		protected ParamClientSideActionGroupView(ParamClientSideActionType type, string viewId) :
			base(type)
		{
			this._viewId = !String.IsNullOrEmpty(viewId) ? viewId : "defaultView";
		}

		public string ViewID
		{
			get { return this._viewId; }
		}

		/// <summary>
		/// Uses page.GetType(), so page must not be null. The clear script is keyed by the view id
		/// alone, so several actions on one view register it only once. Both scripts are skipped on
		/// the client when the Nordenex.ParamClientSideActionGroupView library is absent.
		/// </summary>
		public override void RegisterClientScripts(Page page)
		{
			base.RegisterClientScripts(page);

			ScriptManager.RegisterStartupScript(page, page.GetType(), this.ViewID, 
				string.Format(@"if(typeof(Nordenex) != 'undefined' && typeof(Nordenex.ParamClientSideActionGroupView) != 'undefined'){{ Nordenex.ParamClientSideActionGroupView.ensureEntryCreated('{0}').clear(); }}", this._viewId), 
				true);
		
			ScriptManager.RegisterStartupScript(page, page.GetType(), this.GetClientScriptId(),
				string.Format(@"if(typeof(Nordenex) != 'undefined' && typeof(Nordenex.ParamClientSideActionGroupView) != 'undefined'){{ {0} }}", this.GetClientScript()), 
				true);
		}

		protected abstract string GetClientScriptId();
		protected abstract string GetClientScript();

		/// <summary>
		/// Returns "new Object({ register: function(el, itemElementByIdFunc, contextId) {...} });".
		/// The doubled braces are string.Format escapes. register returns early unless el has
		/// tagName and id, ensures the view entry exists, sets contextId when one is given, then
		/// runs the subclass snippet.
		/// </summary>
		public override string GetRegistratorConstructionScript()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(
				string.Format(
					"new Object(" +
					"{{ register: function(el, itemElementByIdFunc, contextId)" +
					"{{ if(!(typeof(el) == 'object' && 'tagName' in el && 'id' in el)) return; " +
					"if(typeof(Nordenex) != 'undefined' && typeof(Nordenex.ParamClientSideActionGroupView) != 'undefined')" +
					"{{ var view = Nordenex.ParamClientSideActionGroupView.ensureEntryCreated('{0}'); " +
					"if(contextId)view.setContextId(contextId);  {1} }}" +
					" }} }}" +
					");",
					this._viewId, 
					this.PrepareRegistratorConstructionScript()
				)
			);
			return sb.ToString();
		}

		protected abstract string PrepareRegistratorConstructionScript();

	}

	/// <summary>
	/// Binds a yes/no parameter control to a client switch that turns between an "on" group and an
	/// "off" group of the view.
	/// </summary>
	public class ParamClientSideActionGroupViewSwitch : ParamClientSideActionGroupView
	{
		private string _id = String.Empty;
		private string _onGroupName = String.Empty;
		private string _offGroupName = String.Empty;
		private string _switchControlClientID = String.Empty;

		public ParamClientSideActionGroupViewSwitch(
			string viewId,
			string id,
			string onGroupName,
			string offGroupName)
			: base(ParamClientSideActionType.GroupViewSwitch, viewId)
		{
			// Only the id is required; the group names are stored as given, even if null or empty.
			if (String.IsNullOrEmpty(id))
				throw new ArgumentException("Is not defined!", "id");

			this._onGroupName = onGroupName;
			this._offGroupName = offGroupName;
			this._id = id;
		}

		public string ID
		{
			get { return _id; }
		}

		public string OnGroupName
		{
			get { return _onGroupName; }
			set { _onGroupName = value; }
		}

		public string OffGroupName
		{
			get { return _offGroupName; }
			set { _offGroupName = value; }
		}


		public override void AdjustControls(Control[] controls, Page page)
		{
			if (controls == null || controls.Length == 0)
				return;

			this.ProcessControl(controls[0]);
		}

		/// <summary>
		/// Depth-first search for the first BXComponentParameterViewYesNo. Once a ClientID is
		/// stored, later calls and remaining siblings return at once, so the first match found wins
		/// for the life of this instance.
		/// </summary>
		private void ProcessControl(Control control)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			if (!String.IsNullOrEmpty(this._switchControlClientID))
				return;

			BXComponentParameterViewYesNo param = control as BXComponentParameterViewYesNo;
			if (param != null)
			{
				this._switchControlClientID = param.ClientID;
				return;
			}

			foreach (Control child in control.Controls)
			{
				this.ProcessControl(child);
				if (!String.IsNullOrEmpty(this._switchControlClientID))
					return;
			}
		}

		protected override string GetClientScriptId()
		{
			// For example, view "defaultView" and id "sw1" give the key "defaultView_sw1", so each
			// switch on a view gets its own startup script.
			return ViewID + "_" + this._id;
		}

		protected override string GetClientScript()
		{
			if (String.IsNullOrEmpty(this._switchControlClientID))
				return String.Empty;

			// Creates the client switch, then calls apply after a 100 ms timeout so that the
			// initial state is applied once the page is set up.
			return string.Format("Nordenex.ParamClientSideActionGroupViewSwitch.create('{0}', '{1}', '{2}', '{3}', '{4}'); window.setTimeout(function(){{ Nordenex.ParamClientSideActionGroupViewSwitch.getEntryById('{0}').apply(); }}, 100);",
				this._id, this.ViewID, this._switchControlClientID, this._onGroupName, this._offGroupName
			);
		}

		/// <summary>
		/// Same calls as GetClientScript, but it takes the switch element from el.id in the
		/// register function instead of the ClientID found on the server.
		/// </summary>
		protected override string PrepareRegistratorConstructionScript()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("Nordenex.ParamClientSideActionGroupViewSwitch.create('{0}', '{1}', el.id, '{2}', '{3}'); " +
				"window.setTimeout(function(){{ Nordenex.ParamClientSideActionGroupViewSwitch.getEntryById('{0}').apply(); }}, 100);",
				this._id, this.ViewID, this._onGroupName, this._offGroupName
			);

			return sb.ToString();
		}
	}
}
