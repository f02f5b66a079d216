/*
 * Runs stored scheduler agents on one background thread for each application domain. A single
 * instance is created when the type loads, and reads appSettings once to decide whether this
 * machine, site, virtual path and application may run the scheduler. EventListener starts the
 * thread when the application starts and stops it when the application ends. The thread loops: it
 * loads active agents, runs those that are due, reschedules or drops them, then sleeps until the
 * nearest start time, for at most two minutes, or until Check signals wakeUp. lockObject guards
 * creation and state checks of the thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Configuration;
using System.Threading;
using System.Web.Hosting;
using Nordenex.Modules;
using Nordenex.DataLayer;
using Nordenex.Activation;

namespace Nordenex.Services
{
	public sealed class BXScheduler
	{
		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationEnd")]
		internal class EventListener : IBXMessageReceiver
		{
			public void ReceiveMessage(BXCommand command)
			{
				// Actions are matched ignoring case. Any other action is ignored.
				if (StringComparer.OrdinalIgnoreCase.Compare(command.Action, "Nordenex.Modules.BXSystemEvents.ApplicationStart") == 0)
				{
					BXScheduler.Start();
				}
				else if (StringComparer.OrdinalIgnoreCase.Compare(command.Action, "Nordenex.Modules.BXSystemEvents.ApplicationEnd") == 0)
				{
					BXScheduler.Stop();
				}
			}
		}

		#region Private Constants

		/// <summary>
		/// AbortTimeout bounds the Join after Abort. MaxSleepTime caps each idle wait, so newly
		/// added agents are picked up within two minutes even without Check.
		/// </summary>
		private const int AbortTimeout = 10000; // 10 seconds
		private const int MaxSleepTime = 120000; // 2 min

		#endregion

		#region Private Enums
		/// <summary>
		/// Tells the thread loop whether to keep an agent, drop it from the current pass, or end
		/// the thread.
		/// </summary>
		private enum AgentExecutionState : int
		{
			Normal = 0,
			Remove = 1,
			StopThread = 2
		}
		#endregion

		#region Private Data Members

		private static BXScheduler instance;
		private static object lockObject;

		private bool enabled;

		// Thread Data Members

		private Thread thread;
		/// <summary>
		/// AutoResetEvent releases one wait per Set. A Set made while the thread is busy makes its
		/// next wait return at once.
		/// </summary>
		private System.Threading.AutoResetEvent wakeUp = new System.Threading.AutoResetEvent(false);

		#endregion

		#region Static Constructor

		static BXScheduler()
		{
			lockObject = new object();
			instance = new BXScheduler();
		}

		#endregion

		#region Constructors

		private BXScheduler()
		{
			// Availability is decided once, when the singleton is built.
			enabled = CheckAvailability();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// An absent key imposes no limit. A present key must list the current value exactly
		/// (Array.IndexOf is case-sensitive), otherwise the scheduler stays disabled.
		/// </summary>
		private bool CheckAvailability()
		{
			NameValueCollection settings = WebConfigurationManager.AppSettings;
			string[] allowedMachines = settings.GetValues("Nordenex.Scheduler.MachineName");
			if (allowedMachines != null && Array.IndexOf<string>(allowedMachines, Environment.MachineName) < 0)
				return false;

			string[] allowedSites = settings.GetValues("Nordenex.Scheduler.SiteName");
			if (allowedSites != null && Array.IndexOf<string>(allowedSites, HostingEnvironment.SiteName) < 0)
				return false;

			string[] allowedVPathes = settings.GetValues("Nordenex.Scheduler.VirtualPath");
			if (allowedVPathes != null && Array.IndexOf<string>(allowedVPathes, HostingEnvironment.ApplicationVirtualPath) < 0)
				return false;

			string[] allowedAppIds = settings.GetValues("Nordenex.Scheduler.ApplicationId");
			if (allowedAppIds != null && Array.IndexOf<string>(allowedAppIds, HostingEnvironment.ApplicationID) < 0)
				return false;

			return true;
		}

		private bool CheckActive(out string message)
		{
			lock (lockObject)
			{
				if (thread == null)
				{
					message = "Inactive - No Thread";
					return false;
				}

				// A thread counts as active unless it is unstarted or stopped. The message records
				// the state seen.
				if ((thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) == 0)
				{
					message = "Active - " + thread.ThreadState;
					return true;
				}

				message = "Inactive - " + thread.ThreadState;
				return false;
			}
		}

		/// <summary>
		/// The first CheckActive avoids taking the lock while the thread runs. The second, taken
		/// inside the lock, keeps two callers from both starting a thread.
		/// </summary>
		private void StartInternal()
		{
			if (!LicenseManager.Check2())
				return;

			string message1;
			if (enabled && !CheckActive(out message1))
			{
				lock (lockObject)
				{
					string message2;
					if (!CheckActive(out message2))
					{
						thread = null;
						thread = new Thread(ThreadFunc);
						thread.Name = "BXScheduler";
						thread.Priority = ThreadPriority.Lowest;
						thread.Start(message1 + ", " + message2);
					}
				}
			}
		}

		private void StopInternal()
		{
			bool joinRequired = false;

			lock (lockObject)
			{
				// Aborts only a thread that is waiting, sleeping or joining, such as one in
				// PutToSleep. A thread in any other state is left running.
				joinRequired = thread != null && (thread.ThreadState & ThreadState.WaitSleepJoin) > 0;
				if (joinRequired)
					thread.Abort();
			}

			// Joins outside the lock, so other callers are not blocked during the wait of up to
			// ten seconds.
			if (joinRequired)
				thread.Join(AbortTimeout);
		}

		private void CheckInternal()
		{
			// Wakes a sleeping thread so it rescans agents at once, then starts a thread if none
			// is active.
			wakeUp.Set();
			StartInternal();
		}

		private void PutToSleep(BXSchedulerAgent nearest)
		{
			int sleep = MaxSleepTime;

			if (nearest != null)
			{
				TimeSpan nearestAgentEvent = nearest.StartTime - DateTime.Now;

				// Example: an agent due in 30 s gives a sleep of 30000 ms, and one due in 5 min is
				// capped at 120000. An overdue agent gives 0, so the loop rescans without waiting.
				// With no agent, the sleep is 120000 ms.
				if (nearestAgentEvent > TimeSpan.FromTicks(0))
					sleep = (int)Math.Min(MaxSleepTime, nearestAgentEvent.TotalMilliseconds);
				else
					sleep = 0;
			}

			if (sleep > 0)
				wakeUp.WaitOne(sleep, false);
		}

		private static AgentExecutionState ThreadSafeExecuteAgent(BXSchedulerAgent agent)
		{
			#region Variables

			bool result = true;
			// Captured before rescheduling, so every log line for this run shows the originally
			// planned time.
			DateTime plannedStartTime = agent.StartTime;
			DateTime currentDateTime = DateTime.Now;

			#endregion

			BXLogService.LogAll(
				"ExecuteAgent",
				string.Format("Agent {0} ({1}) started", agent.Name, plannedStartTime.ToString("dd.MM.yyyy HH.mm.ss.fff")),
				BXLogMessageType.Info,
				"Nordenex.Services.BXScheduler");

			// Execute the agent
			try
			{
				bool skipRescheduling = false;
				try
				{
					// False from Execute means the agent is dropped from the current pass. After
					// an exception, result stays true.
					result = agent.Execute();
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception ex)
				{
					BXLogService.LogAll(ex, 0, BXLogMessageType.Error, "Nordenex.Services.BXScheduler (Agent: " + agent.Name + ")");
						
					// A failing agent with no positive period is deactivated, and is saved only if
					// it still exists in storage.
					if (agent.Period.Ticks <= 0)
					{
						// Only if it is non-periodic
						agent.Active = false;

						if (BXSchedulerAgent.GetById(agent.Id) != null)
							agent.Save();

						skipRescheduling = true;
					}
				}

				if (!skipRescheduling)
				{
					if (result)
						agent.StartTime = agent.Periodic ? agent.StartTime.Add(agent.Period) : currentDateTime.Add(agent.Period);

					if (result && BXSchedulerAgent.GetById(agent.Id) != null)
						agent.Save();
				}
			}
			catch (ThreadAbortException)
			{
				try
				{
					BXLogService.LogAll(
						"ExecuteAgent",
						string.Format("Agent {0} ({1}) thread was terminated", agent.Name, plannedStartTime.ToString("dd.MM.yyyy HH.mm.ss.fff")),
						BXLogMessageType.Info,
						"Nordenex.Services.BXScheduler");
				}
				catch 
				{ 
				}
				return AgentExecutionState.StopThread;
			}

			BXLogService.LogAll(
				"ExecuteAgent",
				string.Format("Agent {0} ({1}) executed", agent.Name, plannedStartTime.ToString("dd.MM.yyyy HH.mm.ss.fff")),
				BXLogMessageType.Info,
				"Nordenex.Services.BXScheduler");

			return result ? AgentExecutionState.Normal : AgentExecutionState.Remove;
		}

		private void ThreadFunc(object info)
		{
			try
			{
				while (true)
				{
					DateTime now = DateTime.Now;
					BXSchedulerAgentCollection agents = null;

					try
					{
						// To be sure that there is no risk for infinite loop. Strictly speaking, we only need those timed out agents
						//  that are at the beginning of the returned list, before any !timedOut agent. So, count with some delta.

						int timedOutAgentCount = BXSchedulerAgent.Count(
							new BXFilter(
								new BXFilterItem(BXSchedulerAgent.Fields.Active, BXSqlFilterOperators.Equal, true),
								new BXFilterItem(BXSchedulerAgent.Fields.StartTime, BXSqlFilterOperators.LessOrEqual, now)));
						// The extra row makes the page, when one exists, include the first agent
						// that is not yet due, which supplies the next wake-up time. With 3 due
						// agents, 4 are fetched in start-time order.
						timedOutAgentCount ++;

						agents = BXSchedulerAgent.GetList(new BXFilter(new BXFilterItem(BXSchedulerAgent.Fields.Active, BXSqlFilterOperators.Equal, true)),
							new BXOrderBy(new BXOrderByPair(BXSchedulerAgent.Fields.StartTime, BXOrderByDirection.Asc))
							, null, new BXQueryParams(new BXPagingOptions(0, timedOutAgentCount)));
					}
					catch
					{
						// A failed query leaves an empty list, so the thread sleeps the full two
						// minutes and retries.
						agents = new BXSchedulerAgentCollection();
					}

					AgentExecutionState executionState = AgentExecutionState.Normal;
					int agentIndex = 0;
					// An index is used because RemoveAt shifts later agents down. The index is not
					// advanced after a removal.
					while (agentIndex < agents.Count)
					{
						BXSchedulerAgent agent = (BXSchedulerAgent)agents[agentIndex];
						if (agent.StartTime <= now)
						{
							executionState = ThreadSafeExecuteAgent(agent);
							if (executionState == AgentExecutionState.StopThread) 
								break;
							else if (executionState == AgentExecutionState.Remove)
							{
								agents.RemoveAt(agentIndex);
								continue; // allow the loop to end naturally, on agents.Count
							}
						}

						agentIndex ++;
					}

					if (executionState == AgentExecutionState.StopThread) 
						break;

					BXSchedulerAgent agentWithNearestExecution = null;
					foreach (BXSchedulerAgent agent in agents)
					{
						// Agents deactivated after a failure are skipped, so they do not set the
						// wake-up time.
						if (agent.Active)
						{
							if (agentWithNearestExecution == null || agent.StartTime < agentWithNearestExecution.StartTime)
								agentWithNearestExecution = agent;
						}
					}

					PutToSleep(agentWithNearestExecution);
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				// Any other exception ends the thread after a critical log entry. The thread then
				// reads as stopped, so Start or Check can create a new one.
				try
				{
					BXLogService.LogAll(ex, BXLogMessageType.Critical, "Nordenex.Services.BXScheduler (Top Level)");
				}
				catch 
				{
				}
			}
		}
		#endregion

		#region Public Properties

		public static bool IsActive
		{
			get { return instance.IsActiveInternal; }
		}
		private bool IsActiveInternal
		{
			// Same activity test as CheckActive, without the message.
			get { lock (lockObject) return thread != null && (thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) == 0; }
		}

		#endregion

		#region Public Methods

		public static void Start()
		{
			instance.StartInternal();
		}

		public static void Stop()
		{
			instance.StopInternal();
		}

		public static void Check()
		{
			instance.CheckInternal();
		}

		#endregion
	}
}
