/*
 * Lets an ASP.NET user control act as a wizard step. GetStep lazily wraps the control in a nested
 * Step object, and that object's Init, OnWizardInit and OnWizardAction forward to the control.
 * WizardContext, and so GetMessage, read the context from that Step object, so GetStep must have
 * been called first.
 */
using System.Web;
using System.Web.UI;

using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Поддержка шага, основанного на интерфейсе HTML.
	/// </summary>
	public abstract class BXWizardStepHtmlControl : System.Web.UI.UserControl, IBXWizardStepProvider
	{
		private BXWizardStep step;
		private BXWizardStepHtmlControlUIHelper helper;

		private BXWizardStepHtmlControlUIHelper ui;
		private BXWizardStepHtmlControlResultHelper result;

		public BXWizardStepHtmlControl()
		{
		}

		BXWizardStep IBXWizardStepProvider.GetStep()
		{
			// The same Step instance is returned on every call.
			return this.step ?? (this.step = new Step(this));
		}

		protected internal BXWizardStepHtmlControlUIHelper UI
		{
			// Built from WizardContext only if Step.Init has not already set it.
			get { return this.ui ?? (this.ui = new BXWizardStepHtmlControlUIHelper(this.WizardContext)); }
		}

		protected BXWizardStepHtmlControlResultHelper Result
		{
			get { return this.result ?? (this.result = new BXWizardStepHtmlControlResultHelper(this)); }
		}

		protected BXWizardContext WizardContext
		{
			get { return this.step.WizardContext; }
		}

		protected virtual void OnWizardInit() { }

		/// <summary>
		/// Maps only the four navigation actions to the result helper. Any other action yields
		/// null.
		/// </summary>
		protected virtual BXWizardResult OnWizardAction(string action, BXCommonBag parameters)
		{
			switch (action)
			{
				case "next": return this.Result.Next();
				case "prev": return this.Result.Previous();
				case "first": return this.Result.First();
				case "last": return this.Result.Last();
			}

			return null;
		}

		protected string Encode(object val)
		{
			// A null value, or a null ToString result, gives null rather than an empty string.
			if (val == null)
				return null;

			string str = val.ToString();
			if (str == null)
				return null;

			return HttpUtility.HtmlEncode(str);
		}

		protected string JSEncode(object val)
		{
			if (val == null)
				return null;

			string str = val.ToString();
			if (str == null)
				return null;

			return BXJSUtility.Encode(str);
		}

		protected string GetMessage(string id)
		{
			// Messages are looked up by the wizard's locale and this control's app-relative path.
			return BXLoc.GetMessage(this.WizardContext.Locale, this.AppRelativeVirtualPath, id);
		}

		private class Step : BXWizardStep
		{
			private BXWizardStepHtmlControl parent;

			public Step(BXWizardStepHtmlControl parent)
			{
				this.parent = parent;
			}

			public override void Init(BXWizardContext context)
			{
				base.Init(context);

				// Replaces any helper made earlier, so the UI helper uses the context passed to
				// Init.
				this.parent.ui = new BXWizardStepHtmlControlUIHelper(context);
			}

			public override void OnWizardInit()
			{
				this.parent.OnWizardInit();
			}

			public override BXWizardResult OnWizardAction(string action, BXCommonBag parameters)
			{
				return this.parent.OnWizardAction(action, parameters);
			}
		}
	}
}
