using Nordenex.DataLayer;

namespace Nordenex.Services
{
	/// <summary>
	/// Typed collection of scheduler agents for the data layer.
	/// </summary>
	public class BXSchedulerAgentCollection : BXEntityCollection<BXSchedulerAgent, BXSchedulerAgentCollection, BXSchedulerAgent.Scheme>
	{
		public BXSchedulerAgentCollection()
		{
		}
	}
}
