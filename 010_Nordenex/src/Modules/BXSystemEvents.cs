/*
 * Raises the four system commands by name, each sent with BXSystemEvents as the sender type, and
 * returns the sent command to the caller.
 */
using System.Web;

#pragma warning disable 1591

namespace Nordenex.Modules
{
	#region Classes & Handlers

	internal static class BXSystemEvents
	{
		internal static BXCommand SendListenersLoaded()
		{
			return new BXCommand("ListenersLoaded").Send(typeof(BXSystemEvents));
		}

		internal static BXCommand SendRegisterMailEventTypes()
		{
			return new BXCommand("RegisterMailEventTypes").Send(typeof(BXSystemEvents));
		}

		internal static BXCommand SendApplicationStart()
		{
			return new BXCommand("ApplicationStart").Send(typeof(BXSystemEvents));
		}

		internal static BXCommand SendApplicationEnd()
		{
			return new BXCommand("ApplicationEnd").Send(typeof(BXSystemEvents));
		}
	}
	#endregion //Classes & Handlers
}

#pragma warning restore 1591
