namespace Nordenex.UI
{
	/// <summary>
	/// View of a boolean custom field (its "view" setting). Field, the default 0, shows the value
	/// as a single check box that sits inline with its caption.
	/// </summary>
	public enum CFView
	{
		Field = 0
	}
}
