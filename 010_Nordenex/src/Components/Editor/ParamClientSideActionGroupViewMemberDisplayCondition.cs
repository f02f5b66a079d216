/*
 * Or and And, numbered one and two, so zero matches neither.
 */
namespace Nordenex.Components.Editor
{
	public enum ParamClientSideActionGroupViewMemberDisplayCondition
	{
		Or = 1,
		And = 2
	}
}
