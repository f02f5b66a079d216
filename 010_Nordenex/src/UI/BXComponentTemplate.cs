using System;
using System.Web.UI;

using Nordenex.Components;

namespace Nordenex.UI
{
	/// <summary>
	/// Base class of a component template: the control that renders the results a component has
	/// prepared, with access to the component and its parameters.
	/// </summary>
	public class BXComponentTemplate : BXControl
	{
		internal BXComponent parentComponent;
		internal BXComponentResults results;
		internal BXComponentParameters parameters;

		private string title;
		private bool requiresEpilogue;

		/// <summary>
		/// Title shown in the template list of the component settings.
		/// </summary>
		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		/// <summary>
		/// When set, the component renders the epilogue (epilogue.ascx beside the template or
		/// RenderEpilogue) after its output, also when the output comes from the cache.
		/// </summary>
		public bool RequiresEpilogue
		{
			get { return requiresEpilogue; }
			set { requiresEpilogue = value; }
		}

		/// <summary>
		/// Called when the template is loaded, before the parameter defaults are filled in, so a
		/// template can add the parameters it needs.
		/// </summary>
		protected internal virtual void PreLoadTemplateDefinition(BXParametersDefinition definition)
		{
		}

		/// <summary>
		/// Called when the full parameter definition is built for the settings editor.
		/// </summary>
		protected internal virtual void LoadTemplateDefinition(BXParametersDefinition definition)
		{
		}

		/// <summary>
		/// Writes the epilogue when there is no epilogue.ascx beside the template.
		/// </summary>
		protected internal virtual void RenderEpilogue(HtmlTextWriter writer)
		{
		}
	}

	/// <summary>
	/// Component template bound to a component type.
	/// </summary>
	public class BXComponentTemplate<T> : BXComponentTemplate
		where T : BXComponent
	{
	}
}
