/*
 * Runs rating maintenance as a scheduler agent that does one slice of work per run and then
 * reschedules itself. Start saves or updates a named agent. Its parameter bag holds a Mode flag
 * set plus the type lists, rating id, custom actions and interval. Each run, Execute reads Mode
 * from that bag and runs the pending mode with the highest priority. A handler either writes its
 * remaining work back to the bag and calls Continue, or clears its flag through CompleteMode.
 * Terminate deletes the agent once no flag is left.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Globalization;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Configuration;
using Nordenex.Main;
using Nordenex.Modules;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Services;

namespace Nordenex.Services.Rating
{
	#region BXRatingSynchronizer

	public class BXRatingSynchronizer : IBXAgentExecutor
	{
		#region Properties.Instance

		/// <summary>
		/// Serializes Start calls within the process, so two callers cannot both find no agent
		/// under one name and each create one.
		/// </summary>
		private static readonly object startLock = new object();

		private BXSchedulerAgent agent = null;

		private BXParamsBag<object> paramBag = null;

		/// <summary>
		/// Flag set parsed from the bag's Mode entry; BeginMode and CompleteMode change its bits
		/// and write it back.
		/// </summary>
		private BXRatingSynchronizerMode mode = BXRatingSynchronizerMode.None;

		/// <summary>
		/// Filled from the bag by the matching handler, then replaced with only the types still
		/// left to process.
		/// </summary>
		private string[] disengagedTypes = null;

		private string[] engagedTypes = null;

		private string[] calculatedTypes = null;

		#endregion

		#region Methods.Public.Static

		public static void StartMode(BXRatingSynchronizerMode mode)
		{
			Start(new BXRatingSynchronizerSettings(mode));
		}

		public static void Start(BXRatingSynchronizerSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException("settings");
			// An empty Name falls back to GetDefaultName, so repeated Starts with the same mode
			// and rating id reuse one agent. The name is cut to 72 characters, and Stop must be
			// given that cut name to find the agent.
			string name = (!String.IsNullOrEmpty(settings.Name) ? settings.Name : settings.GetDefaultName());
			if (72 < name.Length)
				name = name.Substring(0, 72);
			lock (startLock)
			{
				// An existing agent with this name is updated in place rather than duplicated; a
				// new one starts active and non-periodic.
				BXSchedulerAgent agent = BXSchedulerAgent.GetByName(name);
				if (agent == null)
				{
					agent = new BXSchedulerAgent(name);
					agent.Active = true;
					agent.Periodic = false;
				}
				agent.SetClassNameAndAssembly(typeof(BXRatingSynchronizer));
				// Stored as a string that Execute turns back into flags with Enum.Parse.
				agent.Parameters.Add("Mode", settings.Mode.ToString("G"));
				if (0 < settings.RatingId)
					agent.Parameters.Add("RatingId", settings.RatingId);
				// Lists are added only when non-empty. A handler that finds its list missing
				// treats it as empty and completes its mode on the first run.
				if (0 < settings.DisengagedTypes.Count)
					agent.Parameters.Add("DisengagedTypes", settings.DisengagedTypesToArray());
				if (0 < settings.EngagedTypes.Count)
					agent.Parameters.Add("EngagedTypes", settings.EngagedTypesToArray());
				if (0 < settings.CalculatedTypes.Count)
					agent.Parameters.Add("CalculatedTypes", settings.CalculatedTypesToArray());
				if (0 < settings.CustomActions.Count)
					agent.Parameters.Add("CustomActionsXml", BXRatingComponentAction.ToXml(settings.CustomActions));
				// Interval is kept both as the first period and as a parameter, because Continue
				// resets Period from that parameter on every run. Without it, 5 seconds applies,
				// the same default Continue uses.
				if (0 < settings.Interval)
				{
					agent.Parameters.Add("Interval", settings.Interval);
					agent.Period = TimeSpan.FromSeconds(settings.Interval);
				}
				else
				{
					agent.Period = TimeSpan.FromSeconds(5);
				}
				// Restart is true by default. Restart or a new agent sets the first run StartDelay
				// seconds from now, or 10 seconds when StartDelay is 0 or less; for example,
				// StartDelay 30 runs it about 30 seconds after Save. Otherwise an existing agent
				// keeps its start time.
				if (settings.Restart || agent.IsNew)
				{
					agent.StartTime = DateTime.Now.AddSeconds(0 < settings.StartDelay ? settings.StartDelay : 10);
				}
				agent.Save();
			}
		}

		/// <summary>
		/// Deletes the agent with exactly this name; does nothing for an empty name or when no such
		/// agent exists.
		/// </summary>
		public static void Stop(string name)
		{
			if (String.IsNullOrEmpty(name))
				return;
			BXSchedulerAgent agent = BXSchedulerAgent.GetByName(name);
			if (agent != null)
				agent.Delete();
		}

		#endregion

		#region Methods.Private

		private string GetMessageSourceText()
		{
			return "RatingSync";
		}

		private string GetMessage(string key)
		{
			return BXMain.GetModuleMessage(key, false);
		}

		/// <summary>
		/// Ends the job: deletes the agent, drops the per-run references and logs the termination,
		/// returning false instead of the true that Continue returns.
		/// </summary>
		private bool Terminate()
		{
			this.agent.Delete();
			this.agent = null;
			this.paramBag = null;
			this.LogInfo(this.GetMessage("RatingSync.Termination.Title"), this.GetMessage("RatingSync.Termination.Message"));
			return false;
		}

		/// <summary>
		/// Reschedules with the Interval parameter when it is positive, else 5 seconds; every
		/// handler with work left ends here.
		/// </summary>
		private bool Continue()
		{
			int i;
			if (this.paramBag.TryGetValue<int>("Interval", out i) && 0 < i)
				return this.Continue(i); //Agent will be continued with new interval
			return this.Continue(5); //Default interval - 5 seconds
		}

		/// <summary>
		/// Sets the period for the next run, then clears the agent and bag references that Execute
		/// sets at the start of each run.
		/// </summary>
		private bool Continue(int interval)
		{
			this.agent.Period = TimeSpan.FromSeconds(interval);
			this.agent = null;
			this.paramBag = null;
			return true; //Let agent to continue his mission
		}

		/// <summary>
		/// Adds a mode bit and saves the new set. For example, CalculateAllRatings becomes
		/// CalculateRating plus CalculateAllRatings, and Execute's priority order then runs
		/// CalculateRating first on the following runs.
		/// </summary>
		private bool BeginMode(BXRatingSynchronizerMode mode)
		{
			this.paramBag["Mode"] = ((this.mode |= mode).ToString("F"));
			return this.Continue();
		}

		/// <summary>
		/// Clears one mode bit after logging any non-empty message. When no bit remains the agent
		/// is deleted; otherwise the next run picks the next mode.
		/// </summary>
		private bool CompleteMode(BXRatingSynchronizerMode mode, string message)
		{
			if (!String.IsNullOrEmpty(message))
				this.LogInfo(this.GetMessage("Sync.ModeCompletion"), message);
			this.paramBag["Mode"] = ((this.mode &= (~mode)).ToString("F"));
			return (BXRatingSynchronizerMode.None == this.mode) ? this.Terminate() : this.Continue();
		}

		/// <summary>
		/// Disengage, Engage and Calculate for component types share one pattern. Each run calls
		/// the component synchronizer for every listed type and keeps, for the next run, only types
		/// whose call returned false. An empty list completes the mode. A type with no
		/// synchronizer, or whose call throws, is dropped after logging and not retried.
		/// </summary>
		private bool DisengageComponents()
		{
			// A missing key leaves the field null, so it is replaced with an empty array before
			// the length check.
			this.paramBag.TryGetValue<string[]>("DisengagedTypes", out this.disengagedTypes);
			if (this.disengagedTypes == null)
				this.disengagedTypes = new string[0];
			if (0 >= this.disengagedTypes.Length)
				return this.CompleteMode(BXRatingSynchronizerMode.DisengageComponents, this.GetMessage("RatingSync.ModeCompletion.DisengeComponent"));
			List<string> remainingDisengagingTypes = new List<string>();
			foreach (string type in this.disengagedTypes)
			{
				if (String.IsNullOrEmpty(type))
					continue;
				// The ThreadAbortException handler keeps an abort out of the general handler, so
				// it is not logged as this type's error; the runtime raises it again after that
				// block.
				try
				{
					BXRatingComponentSynchronizer s = BXRatingManager.CreateRatingComponentSynchronizer(type);
					if (s != null && (!s.Disengage(this.paramBag)))
						remainingDisengagingTypes.Add(type);
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception ex)
				{
					this.LogError(BXRatingSynchronizerError.ModeExecError, String.Format(this.GetMessage("RatingSync.DisengageComponentsError"), type), ex);
				}
			}
			// Writes back the unfinished types; a list emptied here completes the mode on the next
			// run, not this one.
			this.paramBag["DisengagedTypes"] = (this.disengagedTypes = remainingDisengagingTypes.ToArray());
			return this.Continue();
		}

		private bool EngageComponents()
		{
			this.paramBag.TryGetValue<string[]>("EngagedTypes", out this.engagedTypes);
			if (this.engagedTypes == null)
				this.engagedTypes = new string[0];
			if (0 >= this.engagedTypes.Length)
				return this.CompleteMode(BXRatingSynchronizerMode.EngageComponets, this.GetMessage("RatingSync.ModeCompletion.EngageComponents"));
			List<string> remainingEngagingTypes = new List<string>();
			foreach (string type in this.engagedTypes)
			{
				if (String.IsNullOrEmpty(type))
					continue;
				try
				{
					BXRatingComponentSynchronizer s = BXRatingManager.CreateRatingComponentSynchronizer(type);
					if (s != null && (!s.Engage(this.paramBag)))
						remainingEngagingTypes.Add(type);
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception ex)
				{
					this.LogError(BXRatingSynchronizerError.ModeExecError, String.Format(this.GetMessage("RatingSync.EngageComponentsError"), type), ex);
				}
			}
			this.paramBag["EngagedTypes"] = (this.engagedTypes = remainingEngagingTypes.ToArray());
			return this.Continue();
		}

		private bool CalculateComponents()
		{
			this.paramBag.TryGetValue<string[]>("CalculatedTypes", out this.calculatedTypes);
			if (this.calculatedTypes == null)
				this.calculatedTypes = new string[0];
			if (0 >= this.calculatedTypes.Length)
				return this.CompleteMode(BXRatingSynchronizerMode.CalculateComponents, this.GetMessage("RatingSync.ModeCompletion.CalculateComponents"));
			List<string> remainngCalculatedTypes = new List<string>();
			foreach (string type in this.calculatedTypes)
			{
				if (String.IsNullOrEmpty(type))
					continue;
				try
				{
					BXRatingComponentSynchronizer s = BXRatingManager.CreateRatingComponentSynchronizer(type);
					if (s != null && (!s.Calculate(this.paramBag)))
						remainngCalculatedTypes.Add(type);
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception ex)
				{
					this.LogError(BXRatingSynchronizerError.ModeExecError, String.Format(this.GetMessage("RatingSync.CalculateComponentsError"), type), ex);
				}
			}
			this.paramBag["CalculatedTypes"] = (this.calculatedTypes = remainngCalculatedTypes.ToArray());
			return this.Continue();
		}

		/// <summary>
		/// Processes one batch of counters for the rating in RatingId per run, holding a
		/// calculation lock on the rating under this agent's id. A run that finds no counters left
		/// releases the lock, clears the per-rating keys, counts the rating in RatingsProcessed,
		/// sends OnRatingCalculated and completes the mode.
		/// </summary>
		private bool CalculateRating()
		{
			int ratingId = 0;
			// A stored RatingId of 0 or less ends the mode at once and removes the per-rating
			// keys.
			if (this.paramBag.TryGetValue<int>("RatingId", out ratingId) && (0 >= ratingId))
			{
				this.paramBag.Remove("RatingId");
				this.paramBag.Remove("RatingCalculationStarted");
				this.paramBag.Remove("CountersProcessed");
				return this.CompleteMode(
					BXRatingSynchronizerMode.CalculateRating,
					this.GetMessage("RatingSync.ModeCompletion.CalculateRating.CouldNotFindRating")
				);
			}

			try
			{
				DateTime started;
				// The lock is taken only when this agent does not already hold it, which normally
				// means the first run for a rating. If taking it fails, the mode completes without
				// calculating.
				if (!BXRating.CheckUnderSpecificCalculation(ratingId, this.agent.Id))
				{
					// The start time is stored with invariant culture. Its presence later tells
					// the fatal-error path that this agent took the lock.
					if (BXRating.PutUnderCalculation(ratingId, this.agent.Id, out started))
						this.paramBag["RatingCalculationStarted"] = started.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
					else
					{
						this.paramBag.Remove("RatingId");
						this.paramBag.Remove("RatingCalculationStarted");
						this.paramBag.Remove("CountersProcessed");
						return this.CompleteMode(
							BXRatingSynchronizerMode.CalculateRating,
							String.Format(this.GetMessage("RatingSync.ModeCompletion.CalculateRating.LockedByAnotherAgent"), ratingId.ToString())
						);
					}
				}
				// Both counts accumulate in the bag across runs until the rating finishes. For
				// example, 40 counters calculated and 2 locked out give a completion message
				// reporting 42 in total and 2 errors.
				int countersProcessed = this.paramBag.GetInt("CountersProcessed", 0);
				int errorsOccurred = this.paramBag.GetInt("ErrorsOccurred", 0);
				// Loads only the counter ids returned here, passing 30 and a cutoff of now minus
				// the lockout interval.
				int[] requiredCounters = BXRatingCounter.GetRequiredForCalculation(ratingId, 30, DateTime.Now.AddHours(-1 * this.LockOutIntervalInHours));
				BXRatingCounterCollection counters = (0 < requiredCounters.Length) ?
					BXRatingCounter.GetList(new BXFilter(new BXFilterItem(BXRatingCounter.Fields.Id, BXSqlFilterOperators.In, requiredCounters))) :
					null;
				// No counters left means the rating is finished.
				if (counters == null || 0 >= counters.Count)
				{
					BXRating.PutOutOfCalculation(ratingId, this.agent.Id);
					this.paramBag.Remove("RatingId");
					this.paramBag.Remove("RatingCalculationStarted");
					this.paramBag.Remove("CountersProcessed");
					this.paramBag.Remove("ErrorsOccurred");
					this.RatingsProcessed++;
					new BXCommand("Nordenex.Main.OnRatingCalculated")
						{
							Parameters = { 
									{ "RatingId", ratingId }
								}
						}.Send();
					return this.CompleteMode(
						BXRatingSynchronizerMode.CalculateRating,
						String.Format(
							this.GetMessage("RatingSync.ModeCompletion.CalculateRating.Standard"),
							ratingId.ToString(),
							(countersProcessed + errorsOccurred).ToString(),
							errorsOccurred.ToString()
						)
					);
				}

				// Builds and calculates each counter only where needed. A calculation that does
				// not succeed locks the counter out, stamps LockOutStarted and counts an error,
				// and Update saves the result either way. Only counters that are not locked out
				// get their entity properties synchronized and count as processed.
				// OnRatingCounterCalculated is sent for every counter that gets through Update
				// without throwing.
				foreach (BXRatingCounter c in counters)
				{
					try
					{
						if (!c.IsBuilt)
							c.Build();
						if (!c.IsCalculated)
						{
							c.Calculate(false);
							if (c.IsCalculated)
							{
								c.IsLockedOut = false;
							}
							else
							{
								c.IsLockedOut = true;
								c.LockOutStarted = DateTime.Now;
								errorsOccurred++;
							}
						}
						c.Update();
						if (!c.IsLockedOut)
							c.SynchronizeEntityCustomProperies();
						new BXCommand("Nordenex.Main.OnRatingCounterCalculated")
						{
							Parameters = { 
									{ "RatingId", ratingId }, 
									{ "RatedItemTypeName", c.RatedItem.TypeName }, 
									{ "RatedItemIdentity", c.RatedItem.Identity }
								}
						}.Send();
						if (!c.IsLockedOut)
							countersProcessed++;
					}
					catch (ThreadAbortException)
					{
					}
					catch (Exception ex)
					{
						// A counter that throws is locked out, stamped and counted as an error,
						// like a failed calculation, and the loop goes on to the next counter.
						this.LogError(BXRatingSynchronizerError.ModeExecError, String.Format(this.GetMessage("RatingSync.CalculateRatingError"), c.Id.ToString(), ratingId.ToString()), ex);
						c.IsLockedOut = true;
						c.LockOutStarted = DateTime.Now;
						errorsOccurred++;
						c.Update();
					}
				}

				this.paramBag["CountersProcessed"] = countersProcessed;
				if (0 < errorsOccurred)
					this.paramBag["ErrorsOccurred"] = errorsOccurred;

			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				// A failure outside the counter loop abandons this rating. The lock is released
				// only if RatingCalculationStarted shows this agent took it, and the rating still
				// counts toward RatingsProcessed.
				this.LogError(BXRatingSynchronizerError.ModeExecError, String.Format(this.GetMessage("RatingSync.CalculateRatingFatalError"), ratingId.ToString()), ex);

				string str;
				if (this.paramBag.TryGetValue<string>("RatingCalculationStarted", out str))
				{
					BXRating.PutOutOfCalculation(ratingId, this.agent.Id);
					this.paramBag.Remove("RatingCalculationStarted");
				}
				this.paramBag.Remove("RatingId");
				this.paramBag.Remove("CountersProcessed");
				this.RatingsProcessed++;
				return this.CompleteMode(BXRatingSynchronizerMode.CalculateRating, String.Format(this.GetMessage("RatingSync.ModeCompletion.CalculateRating.FatalError"), ratingId.ToString()));
			}

			// Reached after a full batch; the next run queries the remaining counters again.
			return this.Continue();
		}

		/// <summary>
		/// Picks one rating per run, stores its id and adds CalculateRating. Execute runs
		/// CalculateRating ahead of this mode until that rating completes, and then this mode picks
		/// another. When none is left, the total from RatingsProcessed goes into the completion
		/// message.
		/// </summary>
		private bool CalculateAllRatings()
		{
			//Calculate one at a time
			int ratingId = 0;
			try
			{
				// Passes 1 and a cutoff of one lockout interval back, and uses only the first id
				// returned.
				int[] required = BXRating.GetRequiredForCalculation(1, DateTime.Now.AddHours(-1 * this.LockOutIntervalInHours));
				if (0 < required.Length)
					ratingId = required[0];
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				// A failed lookup ends this mode and clears its keys.
				this.LogError(BXRatingSynchronizerError.ModeExecError, this.GetMessage("RatingSync.CalculateAllRatingsError"), ex);
				this.paramBag.Remove("RatingId");
				this.paramBag.Remove("RatingsProcessed");
				return this.CompleteMode(BXRatingSynchronizerMode.CalculateAllRatings, this.GetMessage("RatingSync.ModeCompletion.CalculateAllRatings.Error"));
			}
			if (0 >= ratingId)
			{
				int ratingsProcessed = this.RatingsProcessed;
				this.paramBag.Remove("RatingId");
				this.paramBag.Remove("RatingsProcessed");
				return this.CompleteMode(
					BXRatingSynchronizerMode.CalculateAllRatings,
					String.Format(
						this.GetMessage("RatingSync.ModeCompletion.CalculateAllRatings.Standard"),
						ratingsProcessed.ToString()
					)
				);
			}
			else
			{
				this.paramBag["RatingId"] = ratingId;
				return this.BeginMode(BXRatingSynchronizerMode.CalculateRating);
			}
		}

		/// <summary>
		/// With a positive Interval this mode never completes, so all ratings are refreshed every
		/// Interval seconds until the agent is stopped. Without one it refreshes once and
		/// completes. A refresh error is logged and does not stop rescheduling.
		/// </summary>
		private bool RefreshAllRatings()
		{
			try
			{
				BXRating.RefreshAll();
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				this.LogError(BXRatingSynchronizerError.ModeExecError, this.GetMessage("RatingSync.RefreshAllRatingsError"), ex);
			}
			int i;
			if (this.paramBag.TryGetValue<int>("Interval", out i) && 0 < i)
				return this.Continue(i);
			return this.CompleteMode(BXRatingSynchronizerMode.RefreshAllRatings, this.GetMessage("RatingSync.ModeCompletion.RefreshAllRatings"));
		}

		/// <summary>
		/// Runs each stored action through the synchronizer for its component type, keeping for the
		/// next run only actions whose RunCustomAction returned false. Actions with no type name,
		/// no synchronizer or an exception are dropped. An empty remainder serializes to an empty
		/// string, which reads back as no actions and completes the mode.
		/// </summary>
		private bool ComponentCustomAction()
		{
			string xmlActions = String.Empty;
			BXRatingComponentAction[] actions = (this.paramBag.TryGetValue<string>("CustomActionsXml", out xmlActions)) ?
				BXRatingComponentAction.FromXml(xmlActions) : new BXRatingComponentAction[0];
			if (0 >= actions.Length)
				return this.CompleteMode(BXRatingSynchronizerMode.ComponentCustomAction, this.GetMessage("RatingSync.ModeCompletion.ComponentCustomAction"));
			List<BXRatingComponentAction> remainingActions = new List<BXRatingComponentAction>();
			foreach (BXRatingComponentAction a in actions)
			{
				try
				{
					BXRatingComponentSynchronizer s = null;
					if (!String.IsNullOrEmpty(a.ComponentTypeName) &&
						(null != (s = BXRatingManager.CreateRatingComponentSynchronizer(a.ComponentTypeName))) &&
						(!s.RunCustomAction(a))
					)
						remainingActions.Add(a);
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception ex)
				{
					this.LogError(BXRatingSynchronizerError.ModeExecError, String.Format(this.GetMessage("RatingSync.ComponentCustomActionError"), a.ComponentTypeName), ex);
				}
			}
			this.paramBag["CustomActionsXml"] = BXRatingComponentAction.ToXml(remainingActions.ToArray());
			return this.Continue();
		}

		#endregion

		#region Properties.Private

		/// <summary>
		/// Stored in the bag, so the count survives across the runs of CalculateRating and
		/// CalculateAllRatings; both accessors need the bag that Execute sets.
		/// </summary>
		public int RatingsProcessed
		{
			get
			{
				int value = 0;
				this.paramBag.TryGetValue<int>("RatingsProcessed", out value);
				return value;
			}
			set { this.paramBag["RatingsProcessed"] = value; }
		}

		private int? lockoutIntervalInHours = null;

		/// <summary>
		/// Read once per instance from the main module option, defaulting to 3 hours, then cached.
		/// </summary>
		private int LockOutIntervalInHours
		{
			get
			{
				return ((this.lockoutIntervalInHours != null) ? this.lockoutIntervalInHours : (this.lockoutIntervalInHours = BXOptionManager.GetOptionInt("main", "ratingSynchronizer:lockoutIntervalInHours", 3))).Value;
			}
		}

		#endregion

		#region Properties.Public

		private int? ratingId = null;

		/// <summary>
		/// Parses the RatingId entry once and caches it. A missing bag, a missing entry or
		/// non-numeric text gives 0, and that 0 is cached too.
		/// </summary>
		public int RatingId
		{
			get
			{
				if (this.ratingId != null)
					return this.ratingId.Value;
				string ratingIdStr = (this.paramBag != null) ? this.paramBag.GetString("RatingId", String.Empty) : String.Empty;
				int id;
				this.ratingId = (!String.IsNullOrEmpty(ratingIdStr) && Int32.TryParse(ratingIdStr, out id)) ? id : 0;
				return this.ratingId.Value;
			}
		}

		private BXRating rating = null;
		private bool isRatingLoaded = false;

		/// <summary>
		/// Loads only on first access. Any failure, or a RatingId of 0 or less, leaves null, and
		/// that result is not retried.
		/// </summary>
		public BXRating Rating
		{
			get
			{
				if (this.isRatingLoaded)
					return this.rating;
				try
				{
					if (0 < this.RatingId)
						this.rating = BXRating.GetById(this.RatingId);
				}
				catch { }
				this.isRatingLoaded = true;
				return this.rating;
			}
		}

		#endregion

		#region IBXAgentExecutor Members

		/// <summary>
		/// Entry point for each run; both arguments are required. An empty or unparseable Mode
		/// deletes the agent. Only one mode is served per run, in fixed priority: disengage,
		/// engage, custom actions, component calculation, single rating, all ratings, refresh. A
		/// set with none of these bits is logged and terminated.
		/// </summary>
		public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
		{
			if ((this.agent = agent) == null)
				throw new ArgumentNullException("agent");
			if ((this.paramBag = parameters) == null)
				throw new ArgumentNullException("parameters");

			string modeStr = this.paramBag.GetString("Mode", String.Empty);
			if (!String.IsNullOrEmpty(modeStr))
			{
				try
				{
					this.mode = (BXRatingSynchronizerMode)Enum.Parse(typeof(BXRatingSynchronizerMode), modeStr, true);
				}
				catch
				{
					return this.Terminate();
				}
			}
			else
			{
				return this.Terminate();
			}
			// Any other exception that escapes a handler is swallowed, and the agent is
			// rescheduled through Continue with the stored mode unchanged.
			try
			{
				if (0 != (this.mode & BXRatingSynchronizerMode.DisengageComponents))
					return this.DisengageComponents();
				if (0 != (this.mode & BXRatingSynchronizerMode.EngageComponets))
					return this.EngageComponents();
				if (0 != (this.mode & BXRatingSynchronizerMode.ComponentCustomAction))
					return this.ComponentCustomAction();
				if (0 != (this.mode & BXRatingSynchronizerMode.CalculateComponents))
					return this.CalculateComponents();
				if (0 != (this.mode & BXRatingSynchronizerMode.CalculateRating))
					return this.CalculateRating();
				if (0 != (this.mode & BXRatingSynchronizerMode.CalculateAllRatings))
					return this.CalculateAllRatings();
				if (0 != (this.mode & BXRatingSynchronizerMode.RefreshAllRatings))
					return this.RefreshAllRatings();
				this.LogError(BXRatingSynchronizerError.UnsupportedModeError, this.GetMessage("RatingSync.Termination.Title"), this.GetMessage("RatingSync.UnsupportedModeError"));
				return this.Terminate();
			}
			catch (ThreadAbortException ex)
			{
				this.LogError(BXRatingSynchronizerError.ThreadAbortError, this.GetMessage("RatingSync.ThreadAbortError"), ex);
			}
			catch { }
			return this.Continue();
		}

		#endregion

		#region Methods.Logger

		/// <summary>
		/// Logs the exception text, or the error code's name when no exception is given.
		/// </summary>
		private void LogError(BXRatingSynchronizerError error, string title, Exception exc)
		{
			this.LogError(error, title, (exc != null) ? BXLogService.ExceptionResponseText(exc) : error.ToString("G"));
		}

		/// <summary>
		/// Both log helpers tag messages with the RatingSync source text; only the error one
		/// carries the numeric error code.
		/// </summary>
		private void LogError(BXRatingSynchronizerError error, string title, string message)
		{
			BXLogService.LogAll(
				new BXLogMessage(
					(int)error,
					title,
					message,
					BXLogMessageType.Error,
					this.GetMessageSourceText()
				)
			);
		}

		private void LogInfo(string title, string message)
		{
			BXLogService.LogAll(
				new BXLogMessage(
					title,
					message,
					BXLogMessageType.Info,
					this.GetMessageSourceText()
				)
			);
		}

		#endregion
	}

	#endregion
}
