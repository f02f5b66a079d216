/*
 * Emits client script that binds a group view to the single-selection control that picks its
 * group. AdjustControls finds the first BXComponentParameterViewSingleSelection in the tree under
 * the first control and caches its ClientID. GetClientScript stays empty until that ID is set.
 */
using System;
using System.Web.UI;
using Nordenex.UI;

namespace Nordenex.Components.Editor
{
	public class ParamClientSideActionGroupViewSelector : ParamClientSideActionGroupView
	{
		private string
			_id = string.Empty,
			_selectorControlClientID = string.Empty;

		public ParamClientSideActionGroupViewSelector(string viewId, string id)
			: base(ParamClientSideActionType.GroupViewSelector, viewId)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("Is not defined!", "id");
			}

			_id = id;
		}

		public string ID
		{
			get { return _id; }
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
		/// Depth-first search. Once an ID is cached, later calls return without searching.
		/// </summary>
		private void ProcessControl(Control control)
		{
			if (control == null)
			{
				throw new ArgumentNullException("control");
			}

			if (!string.IsNullOrEmpty(_selectorControlClientID))
			{
				return;
			}

			BXComponentParameterViewSingleSelection
				selector = control as BXComponentParameterViewSingleSelection;

			if (selector != null)
			{
				_selectorControlClientID = selector.ClientID;
				return;
			}

			foreach (Control childControl in control.Controls)
			{
				ProcessControl(childControl);
				if (!string.IsNullOrEmpty(_selectorControlClientID))
				{
					break;
				}
			}
		}

		protected override string GetClientScriptId()
		{
			return (ViewID + "_" + _id);
		}

		protected override string GetClientScript()
		{
			if (string.IsNullOrEmpty(_selectorControlClientID))
			{
				return string.Empty;
			}

			// The selector is created inline, but apply is deferred by a 100 ms timeout instead of
			// running immediately.
			return string.Format
			(
				"Nordenex.ParamClientSideActionGroupViewSelector.create('{0}', '{1}', '{2}'); window.setTimeout(function(){{ Nordenex.ParamClientSideActionGroupViewSelector.getEntryById('{0}').apply(); }}, 100);",
				_id,
				ViewID,
				_selectorControlClientID
			);
		}

		protected override string PrepareRegistratorConstructionScript()
		{
			System.Text.StringBuilder sbBuilder = new System.Text.StringBuilder();
			// Same script as GetClientScript, except that the selector element ID comes from el.id
			// when the registrator runs, so no cached ID is needed.
			sbBuilder.AppendFormat
			(
				"Nordenex.ParamClientSideActionGroupViewSelector.create('{0}', '{1}', el.id); window.setTimeout(function(){{ Nordenex.ParamClientSideActionGroupViewSelector.getEntryById('{0}').apply(); }}, 100);",
				_id,
				ViewID
			);

			return sbBuilder.ToString();
		}
	}
}
