namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Результат работы беседника, указывающий, что работа беседника отменена
	/// </summary>
	public sealed class BXWizardResultCancel : BXWizardResult
	{
		/// <summary>
		/// Carries nothing beyond the Cancel result type.
		/// </summary>
		public BXWizardResultCancel() : base(BXWizardResultType.Cancel) { }
	}
}
