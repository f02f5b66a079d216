namespace Nordenex.UI
{
	/// <summary>
	/// Tells the visual editor how to build the client-side view of a component parameter: the
	/// source of a JavaScript function that takes the registration options and returns the view.
	/// </summary>
	public class BXWysiwygEditorRegistrator
	{
		private string registratorFunction;

		/// <summary>
		/// JavaScript function source; null when the parameter has no special view.
		/// </summary>
		public string RegistratorFunction
		{
			get { return registratorFunction; }
			set { registratorFunction = value; }
		}
	}
}
