/*
 * Wizard step results and navigation targets, each with Unknown at zero, plus contracts that
 * supply a step or a sub-sequence path for an id and context.
 */
namespace Nordenex.UI.Wizards
{
	public enum BXWizardResultNavigateTarget
	{
		Unknown = 0,
		Previous = 1,
		Next = 2,
		First = 3,
		Last = 4
	}

	public enum BXWizardResultType
	{
		Unknown = 0,
		HtmlView = 1,
		Action = 2,
		Navigate = 3,
		Finish = 4,
		Cancel = 5,
		Error = 6,
		Callback = 7
	}

	public interface IBXWizardStepProvider
	{
		BXWizardStep GetStep();
	}

	public interface IBXWizardSubSequenceProvider
	{
		string GetSubSequencePath(string id, BXWizardContext context);
	}
}
