namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Результат работы беседника, указывающий, что требуется перейти на другой шаг
	/// </summary>
	public sealed class BXWizardResultNavigate : BXWizardResult
	{
		private BXWizardResultNavigateTarget target;

		/// <summary>
		/// Направление перехода
		/// </summary>
		public BXWizardResultNavigateTarget Target
		{
			get { return target; }
		}

		/// <summary>
		/// Holds only a direction, not a step name, unlike the action result which names its step.
		/// </summary>
		public BXWizardResultNavigate(BXWizardResultNavigateTarget target)
			: base(BXWizardResultType.Navigate)
		{
			this.target = target;
		}
	}
}
