/*
 * Six client-side action kinds; Unspecified is zero, the default for an unset value.
 */
namespace Nordenex.Components.Editor
{
	public enum ParamClientSideActionType
	{
		Unspecified = 0,
		ShowSefRelated = 1,
		GroupViewSwitch = 2,
		GroupViewSelector = 3,
		GroupViewMember = 4,
		Pack = 5
	}
}
