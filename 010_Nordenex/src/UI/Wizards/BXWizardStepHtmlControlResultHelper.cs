/*
 * Builds the navigation results that an HTML-based wizard step returns. Each method creates a new
 * navigate result aimed at the next, previous, first or last step.
 */
namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Создание результатов навигации для шага, основанного на интерфейсе HTML.
	/// </summary>
	public sealed class BXWizardStepHtmlControlResultHelper
	{
		/// <summary>
		/// The control argument is not kept, so the helper holds no state.
		/// </summary>
		internal BXWizardStepHtmlControlResultHelper(BXWizardStepHtmlControl control)
		{
		}

		public BXWizardResult Next()
		{
			return new BXWizardResultNavigate(BXWizardResultNavigateTarget.Next);
		}

		public BXWizardResult Previous()
		{
			return new BXWizardResultNavigate(BXWizardResultNavigateTarget.Previous);
		}

		public BXWizardResult First()
		{
			return new BXWizardResultNavigate(BXWizardResultNavigateTarget.First);
		}

		public BXWizardResult Last()
		{
			return new BXWizardResultNavigate(BXWizardResultNavigateTarget.Last);
		}
	}
}
