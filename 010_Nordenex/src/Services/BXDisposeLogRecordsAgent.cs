/*
 * Trims the b_Log table as a scheduled agent, so that only rows whose id lies within Count of the
 * current maximum id survive. On application start, ReceiveMessage registers the agent
 * "dispose_log_records" with Count 5000 and a one-day period, and the scheduler later calls
 * Execute with those parameters.
 */
using System;
using System.Data;
using Nordenex;
using Nordenex.Components;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;

namespace Nordenex.Services
{
	/// <summary>
	/// Агент очистки лога событий. Имя агента: dispose_log_records.
	/// </summary>
	[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
	public class BXDisposeLogRecordsAgent : IBXAgentExecutor, IBXMessageReceiver
	{
		public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
		{
			int cnt = parameters.Get<int>("Count", 5000);

			object value;

			using (BXSqlCommand cmd = new BXSqlCommand("SELECT MAX(id) FROM b_Log"))
			{
				value = cmd.ExecuteScalar();
			}

			if (!Convert.IsDBNull(value))
			{
				// Rows from MAX(id) - cnt upward are kept; with MAX(id) 12000 and Count 5000, rows
				// with an id below 7000 are deleted. An empty table gives DBNull, and nothing is
				// deleted.
				int minId = (int)value;

				using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM b_Log WHERE id < @minid"))
				{
					cmd.PushParam("@minid", SqlDbType.Int, minId - cnt);
					cmd.ExecuteNonQuery();
				}
			}

			return true; // повторять
		}

		public void ReceiveMessage(BXCommand command)
		{
			if (command == null)
				return;

			// Looking the agent up by name keeps repeated application starts from creating
			// duplicate agents.
			if (BXSchedulerAgent.GetByName("dispose_log_records") == null)
			{
				BXSchedulerAgent agent = new BXSchedulerAgent("dispose_log_records");

				agent.Active = true;
				agent.Periodic = false;
				agent.Period = TimeSpan.FromDays(1);
				agent.Parameters["Count"] = 5000;
				agent.StartTime = DateTime.Now;
				agent.SetClassNameAndAssembly(typeof(BXDisposeLogRecordsAgent));
				agent.Save();
			}
		}
	}
}
