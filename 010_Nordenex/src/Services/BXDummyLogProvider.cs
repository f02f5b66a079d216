namespace Nordenex.Services
{
	/// <summary>
	/// Log provider that drops every message; it stands for a provider name that is not configured.
	/// </summary>
	public class BXDummyLogProvider : BXLogProvider
	{
		public override void LogMessage(BXLogMessage message)
		{
		}

		public override void Flush()
		{
		}
	}
}
