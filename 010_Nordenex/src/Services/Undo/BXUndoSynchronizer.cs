using System;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.DataTypes;

namespace Nordenex.Services.Undo
{
	/// <summary>
	/// Scheduler agent that removes outdated undo records. Agent name: undo_synchronizer.
	/// </summary>
	public class BXUndoSynchronizer : IBXAgentExecutor
	{
		private const string AgentName = "undo_synchronizer";
		private static object startLock = new object();

		/// <summary>
		/// Registers the agent once, keyed by its name; it runs every hour.
		/// </summary>
		public static void Start()
		{
			lock (startLock)
			{
				if (BXSchedulerAgent.GetByName(AgentName) != null)
					return;

				BXSchedulerAgent agent = new BXSchedulerAgent(AgentName);
				agent.Active = true;
				agent.Periodic = false;
				agent.Period = TimeSpan.FromHours(1);
				agent.Parameters["Hours"] = 24;
				agent.StartTime = DateTime.Now;
				agent.SetClassNameAndAssembly(typeof(BXUndoSynchronizer));
				agent.Save();
			}
		}

		/// <summary>
		/// Deletes the undo records created more than Hours (24 by default) hours ago.
		/// </summary>
		public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
		{
			int hours = parameters.Get<int>("Hours", 24);

			using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM b_Undo WHERE CreatedUtc < @createdUtc"))
			{
				cmd.PushParam("@createdUtc", SqlDbType.DateTime, DateTime.UtcNow.AddHours(-hours));
				cmd.ExecuteNonQuery();
			}

			return true;
		}
	}
}
