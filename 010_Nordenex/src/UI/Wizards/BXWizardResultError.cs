namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Результат работы беседника, указывающий, что в результате работы произошла ошибка
	/// </summary>
	public sealed class BXWizardResultError : BXWizardResult
	{
		private string htmlMessage;

		/// <summary>
		/// HTML-сообщение об ошибке
		/// </summary>
		public string HtmlMessage
		{
			get { return htmlMessage; }
		}

		/// <summary>
		/// The message is kept unchanged and not encoded here, so any escaping falls to the caller.
		/// </summary>
		public BXWizardResultError(string htmlMessage)
			: base(BXWizardResultType.Error)
		{
			this.htmlMessage = htmlMessage;
		}
	}
}
