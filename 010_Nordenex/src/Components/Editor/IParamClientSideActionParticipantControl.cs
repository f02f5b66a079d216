/*
 * Requires a participating control to report its client-side ID as a string.
 */
namespace Nordenex.Components.Editor
{
	public interface IParamClientSideActionParticipantControl
	{
		string GetClientID();
	}
}
