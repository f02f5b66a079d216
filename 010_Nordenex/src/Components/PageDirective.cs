/*
 * One directive kind, Page, valued one, so zero names no member.
 */
namespace Nordenex.Components
{
	public enum PageDirective
	{
		Page = 1
	}
}
