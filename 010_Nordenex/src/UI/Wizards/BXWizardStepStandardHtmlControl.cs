/*
 * Splits wizard actions into one virtual method each, so a step overrides only the actions it
 * supports. Every handler here returns a BXWizardResultError. An action whose handler is not
 * overridden therefore fails with an error, instead of getting null as the base class returns for
 * actions it does not map.
 */
using Nordenex.DataTypes;

namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Поддержка стандартного шага, основанного на интерфейсе HTML.
	/// </summary>
	public abstract class BXWizardStepStandardHtmlControl : BXWizardStepHtmlControl
	{
		public BXWizardStepStandardHtmlControl()
		{
		}

		protected override BXWizardResult OnWizardAction(string action, BXCommonBag parameters)
		{
			// Matching is exact and case-sensitive, and the empty string means showing the step. A
			// null action matches no case and falls through to default, which gives an error.
			switch (action)
			{
				case ("next"): return this.OnActionNext(parameters);
				case ("prev"): return this.OnActionPrevious(parameters);
				case ("first"): return this.OnActionFirst(parameters);
				case ("last"): return this.OnActionLast(parameters);
				case ("finish"): return this.OnActionFinish(parameters);
				case ("cancel"): return this.OnActionCancel(parameters);
				case (""): return this.OnActionShow(parameters);
				default:
					{
						return new BXWizardResultError(string.Format("Action \"{0}\" is not supported.", action));
					}
			}
		}

		/// <summary>
		/// An override replaces this error with the real result for the action.
		/// </summary>
		protected virtual BXWizardResult OnActionNext(BXCommonBag parameters)
		{
			return new BXWizardResultError(string.Format("Action \"{0}\" is not supported.", "next"));
		}

		protected virtual BXWizardResult OnActionPrevious(BXCommonBag parameters)
		{
			return new BXWizardResultError(string.Format("Action \"{0}\" is not supported.", "prev"));
		}

		protected virtual BXWizardResult OnActionFirst(BXCommonBag parameters)
		{
			return new BXWizardResultError(string.Format("Action \"{0}\" is not supported.", "first"));
		}

		protected virtual BXWizardResult OnActionLast(BXCommonBag parameters)
		{
			return new BXWizardResultError(string.Format("Action \"{0}\" is not supported.", "last"));
		}

		protected virtual BXWizardResult OnActionFinish(BXCommonBag parameters)
		{
			return new BXWizardResultError(string.Format("Action \"{0}\" is not supported.", "finish"));
		}

		protected virtual BXWizardResult OnActionCancel(BXCommonBag parameters)
		{
			return new BXWizardResultError(string.Format("Action \"{0}\" is not supported.", "cancel"));
		}

		protected virtual BXWizardResult OnActionShow(BXCommonBag parameters)
		{
			return new BXWizardResultError("Default action is not supported.");
		}
	}
}
