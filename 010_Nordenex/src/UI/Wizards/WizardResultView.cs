/*
 * Describes buttons and an HTML-rendered result for a wizard step. A button is a plain holder of
 * text, style, target step, action, parameters and a client click script. Buttons are gathered in
 * a list with shortcut Add overloads. The HTML view carries a RenderMethod delegate and passes
 * HtmlView as the result type to its base constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Web.UI;

namespace Nordenex.UI.Wizards
{
	public sealed class BXWizardResultViewButton
	{
		private string	text;
		private string	cssClass;
		private string	step;
		private string	action;
		private string	parameters;
		private string	clientClickScript;

		public string Text
		{
			get { return text; }
			set { text = value; }
		}

		public string CssClass
		{
			get { return cssClass; }
			set { cssClass = value; }
		}
		
		public string Step
		{
			get { return step; }
			set { step = value; }
		}

		public string Action
		{
			get { return action; }
			set { action = value; }
		}
		
		public string Parameters
		{
			get { return parameters; }
			set { parameters = value; }
		}

		public string ClientClickScript
		{
			get { return clientClickScript; }
			set { clientClickScript = value; }
		}
	}

	public sealed class BXWizardResultViewButtonCollection : Collection<BXWizardResultViewButton>
	{
		public void Add(string action, string text)
		{
			// The short form leaves step, CSS class and parameters null, and neither overload sets
			// ClientClickScript.
			this.Add(action, text, null, null, null);
		}
		public void Add(string action, string text, string step, string cssClass, string parameters)
		{
			this.Add(new BXWizardResultViewButton() { Action = action, Text = text, Step = step, CssClass = cssClass, Parameters = parameters });
		}
	}

	public sealed class BXWizardResultHtmlView : BXWizardResultView
	{
		private RenderMethod renderMethod;

		public RenderMethod RenderMethod
		{
			get { return this.renderMethod; }
			set { this.renderMethod = value; }
		}

		public BXWizardResultHtmlView()
			: base(BXWizardResultType.HtmlView)
		{
		}
	}
}
