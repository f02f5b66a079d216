/*
 * Runs promotion-rule work as a scheduler agent that is invoked again and again until its work is
 * done. Start finds or creates an agent by name, writes the settings into its parameter bag and
 * schedules it. Each Execute call reads the "Mode" flags from that bag, runs one handler and
 * writes updated progress back into the bag. ApplyAllRules chains into ApplyRule by storing a rule
 * id and adding the ApplyRule flag; ApplyRule then works through that rule's vettings in batches
 * of 15 across invocations. The agent, bag and mode fields live only for one invocation, while
 * everything that must persist lives in the bag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Globalization;

using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Modules;
using Nordenex.DataLayer;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Предоставляет функционал для создания и работы агентов синхронизации бонусной системы
	/// </summary>
	public class BXPromoSynchronizer : IBXAgentExecutor
	{
		/// <summary>
		/// Static, so within this process it serializes the find-or-create-and-save sequence in
		/// Start; without it, two callers using the same name could both miss GetByName and each
		/// create an agent.
		/// </summary>
		private static readonly object startLock = new Object();

		/// <summary>
		/// Flags parsed from the bag at the start of each invocation; BeginMode and CompleteMode
		/// change this field and the bag's "Mode" string together, so the next invocation sees the
		/// same set.
		/// </summary>
		private BXPromoSynchronizerMode mode;
		private BXSchedulerAgent agent;
		private BXParamsBag<object> paramBag;
		/// <summary>
		/// Format for the lock timestamp kept in the bag as text; ApplyRule writes it with ToString
		/// and reads it with ParseExact, both using the invariant culture and this same pattern, so
		/// fractional seconds up to seven digits survive the round trip.
		/// </summary>
		private static readonly String timeFormat = "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ";

		/// <summary>
		/// Запускает агент обработки правил.
		/// </summary>
		/// <param name="mode">Режим обработки.</param>
		public static void StartMode(BXPromoSynchronizerMode mode)
		{
			Start(new BXPromoSynchronizerSettings(mode));
		}

		// Метод, запускающий синхронизатор в таком режиме.
		public static void Start(BXPromoSynchronizerSettings settings)
		{
			if (settings == null)
			{
				throw new ArgumentNullException("settings");
			}

			String name = !String.IsNullOrEmpty(settings.Name) ? settings.Name : settings.GetDefaultName();
			// Agent names are cut to 72 characters, so a 100-character name is stored as its first
			// 72, and two settings that differ only after that point resolve to the same agent.
			if (name.Length > 72)
			{
				name = name.Substring(0, 72);
			}

			BXSchedulerAgent agent;
			lock (startLock)
			{
				// An existing agent with this name is reconfigured and saved again, not
				// duplicated, so a repeated Start reactivates it and rewrites its parameters from
				// the settings.
				agent = BXSchedulerAgent.GetByName(name);
				if (agent == null)
				{
					agent = new BXSchedulerAgent(name);
				}
				agent.Active = true;
				agent.Periodic = false;
				agent.SetClassNameAndAssembly(typeof(BXPromoSynchronizer));

				settings.ToParamsBag(agent.Parameters);

				// A zero or negative Interval falls back to 5 seconds, the same fallback Continue
				// uses for later runs.
				agent.Period = TimeSpan.FromSeconds(settings.Interval > 0 ? settings.Interval : 5.0);
				agent.StartTime = DateTime.Now.AddSeconds(1.0);
				agent.Save();
			}
		}

		/// <summary>
		/// Выполняет оброаботку активных правил.
		/// Для каждого правила:
		///  1. Данные генерятся для пользователя;
		///  2. Пользователя проверяют на соответствие условиям;
		///  3. Вознаграждают пользователя, если он подошел.
		/// </summary>
		/// <param name="agent">Агент в рамках которого исполнятся обработчик.</param>
		/// <param name="parameters">Параметры для исполнения.</param>
		/// <returns>Результат работы обработчика (использовано время, интервал и тп).</returns>
		public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
		{
			try
			{
				// A missing or unparsable Mode deletes the agent through Terminate, because no
				// later run could do anything else.
				if (!BeginInvocation(agent, parameters))
				{
					return Terminate();
				}

				// Flags are tested in a fixed order and only one handler runs per invocation. With
				// ApplyRule and ApplyAllRules both set, ApplyRule runs on every invocation until
				// it clears its own flag; only then is ApplyAllRules reached again to pick the
				// next rule.
				if ((Mode & BXPromoSynchronizerMode.DeleteVettings) != 0)
					return DeleteVettings();
				if ((Mode & BXPromoSynchronizerMode.CreateVettings) != 0)
					return CreateVettings();
				if ((Mode & BXPromoSynchronizerMode.InvalidateVettings) != 0)
					return InvalidateVettings();
				if ((Mode & BXPromoSynchronizerMode.ApplyRule) != 0)
					return ApplyRule();
				if ((Mode & BXPromoSynchronizerMode.ApplyAllRules) != 0)
					return ApplyAllRules();

				// Reached when no known flag is set, for example when the stored string parses to
				// a zero value; the agent is logged and deleted.
				LogError(BXPromoSynchronizerError.UnsupportedMode,
						 GetMessage("Agent.Termination.Title"),
						 GetMessage("Agent.Termination.UnsupportedModeError"));
				return Terminate();
			}
			catch (ThreadAbortException exc)
			{
				// A thread abort is logged and the agent is rescheduled, so the next run resumes
				// from the progress already written to the bag.
				LogError(BXPromoSynchronizerError.ThreadAbort,
						 GetMessage("Agent.Termination.ThreadAbortError"),
						 exc);
				return Continue();
			}
			catch (Exception exc)
			{
				// Any other failure is logged and the agent is rescheduled; bag keys written
				// before the exception stay in place, so the next run retries the same step.
				LogError(BXPromoSynchronizerError.General,
						 GetMessage("Agent.Termination.GeneralError"),
						 exc);
				// Продолжаем агента при попытке еще что-либо сделать.
				return Continue();
			}
		}

		/// <summary>
		/// Stores the agent and bag in fields before the null checks, then parses Mode ignoring
		/// case. Enum.Parse accepts the comma-separated flag names that BeginMode and CompleteMode
		/// write with ToString("F"). A thread abort is rethrown to Execute; any other parse failure
		/// is reported as an unsupported mode and returns false.
		/// </summary>
		private Boolean BeginInvocation(BXSchedulerAgent agent, BXParamsBag<object> paramBag)
		{
			if ((this.agent = agent) == null)
				throw new ArgumentNullException("agent");
			if ((this.paramBag = paramBag) == null)
				throw new ArgumentNullException("paramBag");
			String modeString = this.paramBag.GetString("Mode", null);
			if (String.IsNullOrEmpty(modeString))
			{
				LogError(BXPromoSynchronizerError.ModeNotFound,
						 GetMessage("Agent.Termination.Title"),
						 GetMessage("Agent.Termination.ModeNotFoundError"));
				return false;
			}

			try
			{
				mode = (BXPromoSynchronizerMode)Enum.Parse(typeof(BXPromoSynchronizerMode), modeString, true);
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch
			{
				LogError(BXPromoSynchronizerError.UnsupportedMode,
						 GetMessage("Agent.Termination.Title"),
						 GetMessage("Agent.Termination.UnsupportedModeError"));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Clears the per-invocation fields so that nothing carries over between runs on this
		/// instance, and passes the result through unchanged.
		/// </summary>
		private Boolean CompleteInvocation(Boolean result)
		{
			this.mode = 0;
			this.agent = null;
			this.paramBag = null;
			return result;
		}

		/// <summary>
		/// ORs the flag into the current mode and stores the combined set in the bag as
		/// comma-separated flag names, then keeps the agent scheduled.
		/// </summary>
		private Boolean BeginMode(BXPromoSynchronizerMode mode)
		{
			paramBag["Mode"] = (this.mode = (BXPromoSynchronizerMode)((Int32)this.mode | (Int32)mode)).ToString("F");
			return Continue();
		}

		/// <summary>
		/// Logs the completion message when one is given, then removes the flag from both the bag
		/// and the field. If other flags remain, the agent continues; otherwise it is deleted. A
		/// rule finished under ApplyAllRules therefore leaves ApplyAllRules set and the agent keeps
		/// running, while a standalone ApplyRule ends with the agent deleted.
		/// </summary>
		private Boolean CompleteMode(BXPromoSynchronizerMode mode, String message)
		{
			if (!String.IsNullOrEmpty(message))
			{
				LogInfo(GetMessage("Sync.ModeCompletion"), message);
			}

			paramBag["Mode"] = ((BXPromoSynchronizerMode)((Int32)this.mode & ~(Int32)mode)).ToString("F");
			return ((Int32)(this.mode = (BXPromoSynchronizerMode)((Int32)this.mode & ~(Int32)mode)) != 0) ? Continue() : Terminate();
		}

		/// <summary>
		/// Режим работы с акциями и правилами бонусной системы.
		/// </summary>
		public BXPromoSynchronizerMode Mode
		{
			get { return mode; }
		}

		/// <summary>
		/// Агент.
		/// </summary>
		public BXSchedulerAgent Agent
		{
			get { return agent; }
		}

		/// <summary>
		/// Параметры синхронизатора.
		/// </summary>
		public BXParamsBag<object> ParamBag
		{
			get { return paramBag; }
		}

		/// <summary>
		/// Количество правил, которые были обработаны.
		/// </summary>
		public Int32 RulesProcessed
		{
			// The count lives in the bag so it accumulates across invocations; ApplyRule
			// increments it when a rule completes or fails fatally, and ApplyAllRules reports and
			// removes it at the end.
			get
			{
				Int32 result = 0;
				paramBag.TryGetValue<Int32>("RulesProcessed", out result);
				return result;
			}
			set { paramBag["RulesProcessed"] = value; }
		}

		/// <summary>
		/// Removes the agent from the scheduler and reports false to the caller.
		/// </summary>
		private Boolean Terminate()
		{
			agent.Delete();
			return CompleteInvocation(false);
		}

		private Boolean Continue()
		{
			Int32 interval;
			// A positive integer "Interval" in the bag sets the next period; a missing or
			// non-positive value gives 5 seconds, so an Interval of 0 yields a 5-second period.
			return Continue(paramBag.TryGetValue<Int32>("Interval", out interval) && interval > 0 ? interval : 5);
		}

		private Boolean Continue(Int32 interval)
		{
			agent.Period = TimeSpan.FromSeconds(interval);
			return CompleteInvocation(true);
		}

		/// <summary>
		/// Asks for at most one rule that still needs applying; ruleId stays 0 when none is
		/// returned.
		/// </summary>
		private Boolean ApplyAllRules()
		{
			Int32 ruleId = 0;
			// Пытаемся получить любое правило, которое мы еще не обработали.
			try
			{
				Int32[] ids = BXPromoRule.GetRequiredToApply(1);
				if (ids.Length > 0)
				{
					ruleId = ids[0];
				}
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception exc)
			{
				// If the lookup fails, the mode ends and the rule id and counter are cleared, so a
				// later run of this mode starts its tally from zero.
				LogError(BXPromoSynchronizerError.ModeExec,
						 GetMessage("PromoSync.ApplyAllRulesError"),
						 exc);
				paramBag.Remove("RuleId");
				paramBag.Remove("RulesProcessed");
				return CompleteMode(BXPromoSynchronizerMode.ApplyAllRules,
									GetMessage("PromoSync.ModeCompletion.ApplyAllRules.Error"));
			}
			// When no pending rule is left, the mode ends and the accumulated RulesProcessed count
			// goes into the completion message before the key is removed.
			if (ruleId <= 0) // Ничего необработанного не было найдено
			{
				Int32 rulesProcessed = RulesProcessed;
				paramBag.Remove("RuleId");
				paramBag.Remove("RulesProcessed");
				return CompleteMode(BXPromoSynchronizerMode.ApplyAllRules,
									String.Format(GetMessage("PromoSync.ModeCompletion.ApplyAllRules.Standard"),
												  rulesProcessed.ToString()));
			}
			// Если нашли - обрабатываем
			paramBag["RuleId"] = ruleId;
			// The stored RuleId and the added ApplyRule flag make the next invocations run
			// ApplyRule for this rule, because Execute tests ApplyRule first.
			return BeginMode(BXPromoSynchronizerMode.ApplyRule);
		}

		/// <summary>
		/// Производит обработку одного правила.
		/// </summary>
		/// <returns></returns>
		private Boolean ApplyRule()
		{
			Int32 ruleId = 0;
			if (paramBag.TryGetValue<int>("RuleId", out ruleId) &&
				ruleId <= 0)
			{
				// RuleId, RuleLockoutUtcTime, VettingsProcessed and SkipVettings together hold the
				// progress on one rule; every exit that abandons or finishes the rule removes all
				// four, so the next rule starts with no lock, count or skip list.
				paramBag.Remove("RuleId");
				paramBag.Remove("RuleLockoutUtcTime");
				paramBag.Remove("VettingsProcessed");
				paramBag.Remove("SkipVettings");
				return CompleteMode(BXPromoSynchronizerMode.ApplyRule,
									GetMessage("PromoSync.ModeCompletion.ApplyRule.CouldNotFindRuleId"));
			}

			try
			{
				// 0. Ищем текущее правило. Если его нет - выходим из обработчика с ошибкой.
				BXPromoRule rule = BXPromoRule.GetById(ruleId);
				if (rule == null)
				{
					paramBag.Remove("RuleId");
					paramBag.Remove("RuleLockoutUtcTime");
					paramBag.Remove("VettingsProcessed");
					paramBag.Remove("SkipVettings");
					LogError(BXPromoSynchronizerError.ModeExec,
							 String.Format(GetMessage("PromoSync.ApplyRuleErrorShortTitle"), ruleId.ToString()),
							 GetMessage("PromoSync.ApplyRuleError.RuleNotFound"));
					return CompleteMode(BXPromoSynchronizerMode.ApplyRule,
										String.Format(GetMessage("PromoSync.ModeCompletion.ApplyRule.CouldNotFindRule"),
													  ruleId.ToString()));
				}

				// 1. Залочить правило для обработки
				String ruleLockoutString;
				DateTime lockoutDate;
				// On the first invocation for this rule the lock is taken and its timestamp is
				// saved; later invocations find the saved string and verify it instead.
				if (!paramBag.TryGetValue<String>("RuleLockoutUtcTime", out ruleLockoutString))
				{
					if (BXPromoRule.TryGetLock(ruleId, out lockoutDate))
					{
						paramBag["RuleLockoutUtcTime"] = lockoutDate.ToString(timeFormat, CultureInfo.InvariantCulture);
					}
					else
					{
						// The lock was not obtained; the agent is rescheduled with the rule id
						// kept, so the next run tries to take the lock again.
						return Continue();
					}
				}
				else
				{
					// В следующих запусках проверяем залочено ли нами правило
					lockoutDate = DateTime.ParseExact(ruleLockoutString, timeFormat, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
					// If the lock no longer matches the saved timestamp, the rule is dropped
					// without unlocking it.
					if (!BXPromoRule.CheckLock(ruleId, lockoutDate))
					{
						paramBag.Remove("RuleId");
						paramBag.Remove("RuleLockoutUtcTime");
						paramBag.Remove("VettingsProcessed");
						paramBag.Remove("SkipVettings");
						return CompleteMode(BXPromoSynchronizerMode.ApplyRule,
											String.Format(GetMessage("PromoSync.ModeCompletion.ApplyRule.LockedByAnotherAgent"),
														  ruleId.ToString()));
					}
					// На случай если новый Vetting был создан в процессе обработки, хотя прошло менее секунды с вызова TryGetLock.
					if (lockoutDate < rule.LastModifiedUtc)
					{
						// The rule changed after the lock was taken (lockoutDate earlier than
						// LastModifiedUtc), so the lock is released and this pass over the rule is
						// abandoned.
						BXPromoRule.TryUnlock(ruleId, lockoutDate);
						paramBag.Remove("RuleId");
						paramBag.Remove("RuleLockoutUtcTime");
						paramBag.Remove("VettingsProcessed");
						paramBag.Remove("SkipVettings");
						return CompleteMode(BXPromoSynchronizerMode.ApplyRule,
											String.Format(GetMessage("PromoSync.ModeCompletion.ApplyRule.RuleWasChanged"),
														  ruleId.ToString()));
					}
				}

				// 2. Получить Vetting'и для текущего правила. При этом пропускаем обработанные Vetting'и.
				Int32 processed = 0;
				// Running count of vettings handled for this rule, carried across invocations
				// through the bag.
				paramBag.TryGetValue<Int32>("VettingsProcessed", out processed);

				// Selects vettings of this rule that are either not up to date or have no action
				// taken. The page below always starts at offset 0, so progress depends on handled
				// vettings leaving this set and on failed ones being excluded through
				// SkipVettings.
				BXFilter filter = new BXFilter(new BXFilterItem(BXPromoVetting.Fields.RuleId,
																BXSqlFilterOperators.Equal,
																ruleId),
											   new BXFilterOr(new BXFilterItem(BXPromoVetting.Fields.IsUpToDate,
																			   BXSqlFilterOperators.Equal,
																			   0),
															  new BXFilterItem(BXPromoVetting.Fields.IsActionTaken,
																			   BXSqlFilterOperators.Equal,
																			   0)));

				// При получении списка Vetting'ов для текущего правила.
				List<Int32> skipVettings = null;
				String skipVettingsString;
				if (paramBag.TryGetValue<String>("SkipVettings", out skipVettingsString))
				{
					skipVettings = new List<Int32>();
					// Failed ids are kept as comma-separated text; empty entries are dropped and
					// unparsable ones become 0, so "12,,x,40" gives 12, 0 and 40.
					String[] split = skipVettingsString.Split(new Char[] { ',' },
											   StringSplitOptions.RemoveEmptyEntries);
					skipVettings.AddRange(Array.ConvertAll(split, delegate(String input)
																  {
																	Int32 value;
																	return Int32.TryParse(input, out value) ? value : 0;
																  }));
					
				}
				if (skipVettings != null && skipVettings.Count > 0)
				{
					filter.Add(new BXFilterNot(new BXFilterItem(BXPromoVetting.Fields.Id,
																BXSqlFilterOperators.In,
																skipVettings.ToArray())));
				}

				// Получаем список Vetting'ов.
				BXPromoVettingCollection vettings = BXPromoVetting.GetList(
					filter,
					null,
					null,
					new BXQueryParams(new BXPagingOptions(0, 15) // Выбираем по 15 штук
						));

				// Берем по 15 штук
				Int32 count = vettings.Count;
				// An empty batch means the rule is done. The reported total adds the skip-list
				// size to processed, so 30 processed and 2 skipped reports 32.
				if (count == 0)
				{
					// Обработка правила завершена.
					Int32 skips = skipVettings != null ? skipVettings.Count : 0;
					Int32 totalProcessed = processed + skips;
					BXPromoRule.TryUnlock(ruleId, lockoutDate);
					paramBag.Remove("RuleId");
					paramBag.Remove("RuleLockoutUtcTime");
					paramBag.Remove("VettingsProcessed");
					paramBag.Remove("SkipVettings");
					RulesProcessed++;

					// Broadcasts that the rule has been applied, with its id, after the lock is
					// released and the counter is raised.
					BXCommand rle = new BXCommand("Nordenex.Main.OnPromoRuleApplied");
					rle.Parameters.Add("RuleId", ruleId);
					rle.Send();

					return CompleteMode(BXPromoSynchronizerMode.ApplyRule,
										String.Format(GetMessage("PromoSync.ModeCompletion.ApplyRule.Standard"),
													  ruleId.ToString(),
													  totalProcessed.ToString(),
													  skips.ToString()));
				}

				// Stays true unless a vetting turns out to be newer than the lock or
				// MarkAsProcessed fails; false abandons the rule after the batch.
				Boolean continueAfterError = true;

				// 3. Обработка Vetting'ов
				using (BXSqlConnection connection = new BXSqlConnection())
				{
					Int32 errors = 0;
					// One connection is opened for the whole batch and handed to every
					// MarkAsProcessed call.
					connection.Open();
					for (Int32 i = 0; i < vettings.Count; i++)
					{
						BXPromoVetting vetting = vettings[i];
						DateTime vettingLastModified = vetting.LastModifiedUtc;

						// 3. Если Vetting был изменен, то прерываем обработку
						if (!(continueAfterError = vettingLastModified <= lockoutDate))
						{
							LogError(BXPromoSynchronizerError.ModeExec,
										String.Format(GetMessage("PromoSync.ApplyRuleErrorShortTitle"),
													  ruleId.ToString()),
										String.Format(GetMessage("PromoSync.ApplyRuleError.VettingWasModified"),
													  vetting.Id.ToString()));
							break;
						}

						// A failure in Process does not stop the batch: it is counted, logged and
						// its id added to the skip list, while the finally block counts the
						// vetting as processed either way.
						try
						{
							// 2.2. Генерим данные пользователю.
							vetting.Process(rule);
						}
                        catch (ThreadAbortException)
						{
							throw;
						}						
						catch (Exception ex)
						{
							errors++;							
							LogError(BXPromoSynchronizerError.ModeExec,
										String.Format(GetMessage("PromoSync.ApplyRuleErrorWideTitle"),
													  vetting.Id.ToString(),
													  ruleId.ToString()),
										ex);
							// Добавили в pass-лист для пропуска на следующих запусках.
							if (skipVettings == null)
							{
								skipVettings = new List<Int32>();
							}
							skipVettings.Add(vetting.Id);
						}
						finally
						{
							processed++;
						}
						// 2.2.1. Помечаем его как обработанный (дата последней обработки проставляется)

						if (!(continueAfterError = vetting.MarkAsProcessed(connection, null, vettingLastModified)))
						{
							LogError(BXPromoSynchronizerError.ModeExec,
										String.Format(GetMessage("PromoSync.ApplyRuleErrorShortTitle"),
													  ruleId.ToString()),
										String.Format(GetMessage("PromoSync.ApplyRuleError.VettingWasModified"),
													  vetting.Id.ToString()));
							break;
						}

						// True only when every vetting fetched so far has failed, which in
						// practice means the last item of the batch was reached with no success,
						// for example 15 fetched and 15 failed; the rule is then unlocked and
						// dropped.
						if (errors == count)
						{
							BXPromoRule.TryUnlock(ruleId, lockoutDate);
							paramBag.Remove("RuleId");
							paramBag.Remove("RuleLockoutUtcTime");
							paramBag.Remove("VettingsProcessed");
							paramBag.Remove("SkipVettings");
							return CompleteMode(BXPromoSynchronizerMode.ApplyRule,
												String.Format(GetMessage("PromoSync.ModeCompletion.ApplyRule.ToManyErrors"),
															  ruleId.ToString()));
						}
					}
				}
				// The grown skip list and counter are saved so the next batch leaves out the
				// failed vettings and continues the count.
				if (skipVettings != null && skipVettings.Count > 0)
				{
					paramBag["SkipVettings"] = String.Join(",", Array.ConvertAll(skipVettings.ToArray(), delegate(Int32 input)
																								   {
																								       return input.ToString();
																								   }));
				}
				paramBag["VettingsProcessed"] = processed;
				if (!continueAfterError)
				{
					BXPromoRule.TryUnlock(ruleId, lockoutDate);
					paramBag.Remove("RuleId");
					paramBag.Remove("RuleLockoutUtcTime");
					paramBag.Remove("VettingsProcessed");
					paramBag.Remove("SkipVettings");
					return CompleteMode(BXPromoSynchronizerMode.ApplyRule,
										String.Format(GetMessage("PromoSync.ModeCompletion.ApplyRule.VettingWasModified"),
													  ruleId.ToString()));
				}
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception exc)
			{
				// An unexpected error releases the lock if a timestamp was saved, clears the rule
				// state and still counts the rule, so the ApplyAllRules tally includes failed
				// rules.
				LogError(BXPromoSynchronizerError.ModeExec,
						 String.Format(GetMessage("PromoSync.ApplyRuleFatalError"), ruleId.ToString()),
						 exc);
				// Unlock
				String ruleLockoutString;
				if (paramBag.TryGetValue<String>("RuleLockoutUtcTime", out ruleLockoutString))
				{
					BXPromoRule.TryUnlock(ruleId, DateTime.ParseExact(ruleLockoutString, timeFormat, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
					paramBag.Remove("RuleLockoutUtcTime");
				}
				paramBag.Remove("RuleId");
				paramBag.Remove("VettingsProcessed");
				paramBag.Remove("SkipVettings");
				RulesProcessed++;
				return CompleteMode(BXPromoSynchronizerMode.ApplyRule,
									String.Format(GetMessage("PromoSync.ModeCompletion.ApplyRule.FatalError"),
												  ruleId.ToString()));
			}
			// The batch finished but more vettings may remain; the lock and counters stay in the
			// bag for the next invocation.
			return Continue();
		}

		/// <summary>
		/// Создает все Vetting'и.
		/// </summary>
		private Boolean CreateVettings()
		{
			Int32 ruleId = 0;
			if (!paramBag.TryGetValue<Int32>("RuleId", out ruleId) ||
				ruleId <= 0)
			{
				return CompleteMode(BXPromoSynchronizerMode.CreateVettings, GetMessage("PromoSync.ModeCompletion.CreateVettings.CouldNotFindRuleId"));
			}
			String creatorName;
			if (!paramBag.TryGetValue<String>("CreateVettings$BoundEntityTypeId", out creatorName) ||
				String.IsNullOrEmpty(creatorName))
			{
				return CompleteMode(BXPromoSynchronizerMode.CreateVettings, GetMessage("PromoSync.ModeCompletion.CreateVettings.CouldNotFindBoundEntityTypeId"));
			}

			try
			{
				// 0. Создаем класс для работы с синхронизатором
				BXPromoVettingSynchronizer synchronizer = BXPromoManager.CreateVettingSynchronizer(creatorName);
				if (synchronizer == null)
				{
					return CompleteMode(BXPromoSynchronizerMode.CreateVettings, String.Format(GetMessage("PromoSync.ModeCompletion.CreateVettings.CouldNotCreateVettingSynchronizer"), creatorName));
				}
				// 1. Создаем Vetting'и
				BXParamsBag<Object> bag = new BXParamsBag<object>();
				bag.Add("PromoRuleId", ruleId);
				if (synchronizer.Create(bag))
				{
					return CompleteMode(BXPromoSynchronizerMode.CreateVettings, String.Format(GetMessage("PromoSync.ModeCompletion.CreateVettings.Standard"), ruleId.ToString()));
				}
			}
			catch (ThreadAbortException)
			{
				// Игнорируем исключение
				return true;
			}	
			catch (Exception exc)
			{
				LogError(BXPromoSynchronizerError.ModeExec,
						 String.Format(GetMessage("PromoSync.CreateVettingsFatalError"), ruleId.ToString()),
						 exc);
				return CompleteMode(BXPromoSynchronizerMode.CreateVettings, String.Format(GetMessage("PromoSync.ModeCompletion.CreateVettings.FatalError"), ruleId.ToString()));
			}
			// Продолжаем работать
			return Continue();
		}

		/// <summary>
		/// Same pattern as CreateVettings, but reads "DeleteVettings$BoundEntityTypeId" and calls
		/// Delete; the mode ends once Delete returns true.
		/// </summary>
		private Boolean DeleteVettings()
		{
			Int32 ruleId = 0;
			if (!paramBag.TryGetValue<Int32>("RuleId", out ruleId) ||
				ruleId <= 0)
			{
				return CompleteMode(BXPromoSynchronizerMode.DeleteVettings, GetMessage("PromoSync.ModeCompletion.DeleteVettings.CouldNotFindRuleId"));
			}
			String creatorName;
			if (!paramBag.TryGetValue<String>("DeleteVettings$BoundEntityTypeId", out creatorName) ||
				String.IsNullOrEmpty(creatorName))
			{
				return CompleteMode(BXPromoSynchronizerMode.DeleteVettings, GetMessage("PromoSync.ModeCompletion.DeleteVettings.CouldNotFindBoundEntityTypeId"));
			}

			try
			{
				// 0. Создаем класс для работы с синхронизатором
				BXPromoVettingSynchronizer synchronizer = BXPromoManager.CreateVettingSynchronizer(creatorName);
				if (synchronizer == null)
				{
					return CompleteMode(BXPromoSynchronizerMode.DeleteVettings, String.Format(GetMessage("PromoSync.ModeCompletion.DeleteVettings.CouldNotCreateVettingSynchronizer"), creatorName));
				}
				// 1. Удаляем Vetting'и
				BXParamsBag<Object> bag = new BXParamsBag<object>();
				bag.Add("PromoRuleId", ruleId);
				if (synchronizer.Delete(bag))
				{
					return CompleteMode(BXPromoSynchronizerMode.DeleteVettings, String.Format(GetMessage("PromoSync.ModeCompletion.DeleteVettings.Standard"), ruleId.ToString()));
				}
			}
			catch (ThreadAbortException)
			{
				// Игнорируем исключение
				return true;
			}
			catch (Exception exc)
			{
				LogError(BXPromoSynchronizerError.ModeExec,
						 String.Format(GetMessage("PromoSync.DeleteVettingsFatalError"), ruleId.ToString()),
						 exc);
				return CompleteMode(BXPromoSynchronizerMode.DeleteVettings, String.Format(GetMessage("PromoSync.ModeCompletion.DeleteVettings.FatalError"), ruleId.ToString()));
			}
			// Продолжаем работать
			return Continue();
		}

		/// <summary>
		/// Делает финальный набор действий перед удалением Vetting'а
		/// </summary>
		private Boolean InvalidateVettings()
		{
			Int32 ruleId = 0;
			if (!paramBag.TryGetValue<Int32>("RuleId", out ruleId) ||
				ruleId <= 0)
			{
				return CompleteMode(BXPromoSynchronizerMode.InvalidateVettings, GetMessage("PromoSync.ModeCompletion.InvalidateVettings.CouldNotFindRuleId"));
			}
			String creatorName;
			if (!paramBag.TryGetValue<String>("InvalidateVettings$BoundEntityTypeId", out creatorName) ||
				String.IsNullOrEmpty(creatorName))
			{
				return CompleteMode(BXPromoSynchronizerMode.InvalidateVettings, GetMessage("PromoSync.ModeCompletion.InvalidateVettings.CouldNotFindBoundEntityTypeId"));
			}

			try
			{
				// 0. Создаем класс для работы с синхронизатором
				BXPromoVettingSynchronizer synchronizer = BXPromoManager.CreateVettingSynchronizer(creatorName);
				if (synchronizer == null)
				{
					return CompleteMode(BXPromoSynchronizerMode.InvalidateVettings, String.Format(GetMessage("PromoSync.ModeCompletion.InvalidateVettings.CouldNotCreateVettingSynchronizer"), creatorName));
				}
				// 1. Инвалидируем Vetting'и
				BXParamsBag<Object> bag = new BXParamsBag<object>();
				bag.Add("PromoRuleId", ruleId);
				if (synchronizer.Invalidate(bag))
				{
					return CompleteMode(BXPromoSynchronizerMode.InvalidateVettings, String.Format(GetMessage("PromoSync.ModeCompletion.InvalidateVettings.Standard"), ruleId.ToString()));
				}
			}
			catch (ThreadAbortException)
			{
				// Игнорируем исключение
				return true;
			}
			catch (Exception exc)
			{
				LogError(BXPromoSynchronizerError.ModeExec,
						 String.Format(GetMessage("PromoSync.InvalidateVettings"), ruleId.ToString()),
						 exc);
				return CompleteMode(BXPromoSynchronizerMode.InvalidateVettings, String.Format(GetMessage("PromoSync.ModeCompletion.InvalidateVettings.FatalError"), ruleId.ToString()));
			}
			// Продолжаем работать
			return Continue();
		}

		private String GetMessageSourceText()
		{
			// Source name attached to every log entry this class writes.
			return "PromoSync";
		}

		private String GetMessage(String key)
		{
			return Nordenex.Main.BXMain.GetModuleMessage(key, false);
		}

		private void LogInfo(String title, String message)
		{
			BXLogService.LogAll(new BXLogMessage(title, message, BXLogMessageType.Info, this.GetMessageSourceText()));
		}

		private void LogError(BXPromoSynchronizerError error, String title, Exception exc)
		{
			// Logs the exception's response text, or the error code's name when no exception is
			// given.
			this.LogError(error, title, exc != null ? BXLogService.ExceptionResponseText(exc) : error.ToString("G"));
		}

		private void LogError(BXPromoSynchronizerError error, String title, String message)
		{
			// The numeric error code is passed into the log message along with its title.
			BXLogService.LogAll(new BXLogMessage((Int32)error, title, message, BXLogMessageType.Error, this.GetMessageSourceText()));
		}
	}
}
