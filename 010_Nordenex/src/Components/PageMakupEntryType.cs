/*
 * Seven page markup entry kinds numbered one to seven, so zero is unnamed.
 */
namespace Nordenex.Components
{
	public enum PageMakupEntryType
	{
		AspCode = 1,
		Comment = 2,
		Directive = 3,
		EndTag = 4,
		ScriptRunat = 5,
		Tag = 6,
		Text = 7
	}
}
