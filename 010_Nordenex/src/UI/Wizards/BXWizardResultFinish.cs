namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Результат работы беседника, указывающий, что работа беседника успешно завершена
	/// </summary>
	public sealed class BXWizardResultFinish : BXWizardResult
	{
		/// <summary>
		/// Carries nothing beyond the Finish result type.
		/// </summary>
		public BXWizardResultFinish() : base(BXWizardResultType.Finish) { }
	}
}
