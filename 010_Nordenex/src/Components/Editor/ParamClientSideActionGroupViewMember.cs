/*
 * Builds the client script that registers one parameter's editor control as a member of named
 * groups in a group view. AdjustControls must run before GetClientScript: it searches the tree
 * under the first control for a participant control and caches that control's client ID. Until an
 * ID is found, GetClientScript returns an empty string. PrepareRegistratorConstructionScript emits
 * the same registration, but it takes the element ID from the script variable el at run time
 * instead of using the cached ID.
 */
using System;
using System.Web.UI;
using Nordenex.Services.Js;

namespace Nordenex.Components.Editor
{
	public class ParamClientSideActionGroupViewMember : ParamClientSideActionGroupView
	{
		/// <summary>
		/// Never null or empty once constructed, because every constructor path checks it.
		/// </summary>
		private string[]
			_groupNames;

		private string
			_id = string.Empty,
			_parameterId = string.Empty;

		private ParamClientSideActionGroupViewMemberDisplayCondition
			_displayCondition = ParamClientSideActionGroupViewMemberDisplayCondition.Or;

		private string
			_memberControlClientID = string.Empty;

		public ParamClientSideActionGroupViewMember(string viewId, string parameterId, params string[] groupNames)
			: base(ParamClientSideActionType.GroupViewMember, viewId)
		{
			if (string.IsNullOrEmpty(parameterId))
			{
				throw new ArgumentException("Is not defined!", "parameterId");
			}
			_parameterId = parameterId;
			// The member ID defaults to the parameter ID. The four-argument constructor replaces
			// it after this constructor has run.
			_id = parameterId;

			if (groupNames == null || groupNames.Length == 0)
			{
				throw new ArgumentException("Is not defined!", "groupNames");
			}
			_groupNames = groupNames;
		}

		public ParamClientSideActionGroupViewMember(string viewId, string parameterId, string id, string[] groupNames)
			: this(viewId, parameterId, groupNames)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("Is not defined!", "id");
			}
			_id = id;
		}

		/// <summary>
		/// The second argument is forwarded into the parameterId slot of the three-argument
		/// constructor, so it serves as both the parameter ID and the member ID.
		/// </summary>
		public ParamClientSideActionGroupViewMember(string viewId, string id, string[] groupNames, ParamClientSideActionGroupViewMemberDisplayCondition displayCondition)
			: this(viewId, id, groupNames)
		{
			_displayCondition = displayCondition;
		}

		public string ID
		{
			get { return _id; }
		}

		public string ParameterID
		{
			get { return _parameterId; }
		}

		public string[] GroupNames
		{
			get { return _groupNames; }
		}

		public ParamClientSideActionGroupViewMemberDisplayCondition DisplayCondition
		{
			get { return _displayCondition; }
			set { _displayCondition = value; }
		}

		public override void AdjustControls(Control[] controls, Page page)
		{
			if (controls == null || controls.Length == 0)
			{
				return;
			}

			ProcessControl(controls[0]);
		}

		/// <summary>
		/// Depth-first search that stops at the first participant control. Once an ID is cached,
		/// every later call returns at once, so repeated AdjustControls calls keep the first match.
		/// </summary>
		private void ProcessControl(Control control)
		{
			if (control == null)
			{
				throw new ArgumentNullException("control");
			}

			if (!string.IsNullOrEmpty(_memberControlClientID))
			{
				return;
			}

			IParamClientSideActionParticipantControl
				participantControl = control as IParamClientSideActionParticipantControl;

			if (participantControl != null)
			{
				_memberControlClientID = participantControl.GetClientID();
				return;
			}

			foreach (Control childControl in control.Controls)
			{
				ProcessControl(childControl);
				if (!string.IsNullOrEmpty(_memberControlClientID))
				{
					break;
				}
			}
		}

		protected override string GetClientScriptId()
		{
			// For example, view "view1" and member "title" give "view1_title".
			return (ViewID + "_" + _id);
		}

		protected override string GetClientScript()
		{
			if (string.IsNullOrEmpty(_memberControlClientID))
			{
				return string.Empty;
			}

			// Each group name is JS-encoded, single-quoted and joined with " ,". Groups a and b
			// give 'a' ,'b', which is placed inside a JS array literal.
			System.Text.StringBuilder sbGroupNames = new System.Text.StringBuilder();
			foreach (string groupName in _groupNames)
			{
				if (sbGroupNames.Length > 0)
				{
					sbGroupNames.Append(" ,");
				}

				sbGroupNames.Append("'");
				sbGroupNames.Append(BXJSUtility.Encode(groupName));
				sbGroupNames.Append("'");
			}

			// Groups are ensured before the member is created, and the same group list is passed
			// again to ensureMemberCreated. Any condition other than Or is emitted as and.
			return string.Format
			(
				"Nordenex.ParamClientSideActionGroupView.getEntryById('{0}').ensureGroupsCreated([{1}], false); Nordenex.ParamClientSideActionGroupView.getEntryById('{0}').ensureMemberCreated('{2}', '{3}', '{4}', Nordenex.ParamClientSideActionGroupViewMemberDisplayCondition.{5}(), [{1}]);",
				ViewID,
				sbGroupNames.ToString(),
				_id,
				_parameterId,
				_memberControlClientID,
				(_displayCondition == ParamClientSideActionGroupViewMemberDisplayCondition.Or ? "or" : "and")
			);
		}

		protected override string PrepareRegistratorConstructionScript()
		{
			System.Text.StringBuilder sbGroupNames = new System.Text.StringBuilder();
			foreach (string groupName in _groupNames)
			{
				if (sbGroupNames.Length > 0)
				{
					sbGroupNames.Append(" ,");
				}

				sbGroupNames.Append("'");
				sbGroupNames.Append(BXJSUtility.Encode(groupName));
				sbGroupNames.Append("'");
			}

			System.Text.StringBuilder sbBuilder = new System.Text.StringBuilder();
			sbBuilder.AppendFormat(
				"Nordenex.ParamClientSideActionGroupView.getEntryById('{0}').ensureGroupsCreated([{1}], false); Nordenex.ParamClientSideActionGroupView.getEntryById('{0}').ensureMemberCreated('{2}', '{3}', el.id, Nordenex.ParamClientSideActionGroupViewMemberDisplayCondition.{4}(), [{1}]);",
				ViewID,
				sbGroupNames.ToString(),
				_id,
				_parameterId,
				(_displayCondition == ParamClientSideActionGroupViewMemberDisplayCondition.Or ? "or" : "and")
			);

			return sbBuilder.ToString();
		}
	}
}
