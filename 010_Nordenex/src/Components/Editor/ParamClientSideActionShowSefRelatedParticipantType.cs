/*
 * Obsolete with a compile warning only; its attribute names the group-view types that replace it.
 */
using System;

namespace Nordenex.Components.Editor
{
	[Obsolete("Use ParamClientSideActionGroupViewMember, ParamClientSideActionGroupViewSwitch, ParamClientSideActionGroupViewSelector", false)]
	public enum ParamClientSideActionShowSefRelatedParticipantType
	{
		Sef = 1,
		NonSef = 2
	}
}
