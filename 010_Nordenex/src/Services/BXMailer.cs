/*
 * Sends templated mail through one background thread shared by the application. The static
 * constructor builds the single instance, which reads SMTP options, configures a shared SmtpClient
 * and starts a lowest-priority thread. That thread reads up to five unprocessed rows of
 * b_MailerEvents per pass, resolves templates for each, sends the generated messages and writes a
 * result status back. SendMessageQueue inserts such a row and calls Check to wake the thread,
 * while SendMessageImmediate sends on the caller's thread. The client is guarded by
 * mailerSettingsLock; the thread field and event-table access by lockObject.
 */
#region Using Derectives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Net.Mail;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.Security;

using Nordenex.Activation;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.Text;

#endregion

namespace Nordenex.Services
{
	[BXMessageReceiver]
	public sealed class BXMailer
	{
		/// <summary>
		/// The public static members work through this single instance.
		/// </summary>
		private static BXMailer instance;
		/// <summary>
		/// Serializes sending and reconfiguration of smtpClient, so no send runs while
		/// ReloadSettings rewrites host, port or credentials.
		/// </summary>
		private static object mailerSettingsLock;
		/// <summary>
		/// Guards the thread field and wraps the event-table reads and status updates made by the
		/// mailer thread.
		/// </summary>
		private static object lockObject;

		/// <summary>
		/// False when CheckAvailability rejects this machine, site, path or application;
		/// StartInternal then never creates a thread.
		/// </summary>
		private bool enabled;
		/// <summary>
		/// Set by Check to end the wait between polls early; being auto-reset, it stays set when
		/// nobody waits, so the next wait returns at once.
		/// </summary>
		private AutoResetEvent wakeUp = new AutoResetEvent(false);
		/// <summary>
		/// Case-insensitive, so ReadSettings can store "SmtpHost" and SetupMailer read it back as
		/// "smtphost".
		/// </summary>
		private NameValueCollection settings = new NameValueCollection(StringComparer.CurrentCultureIgnoreCase);
		private Thread thread;
		private SmtpClient smtpClient = new SmtpClient();
		private bool useSsl;

		/// <summary>
		/// One row of b_MailerEvents as read by GetEvents; templateData is filled only for rows
		/// with an empty template name and template id 0, the form SendMessageQueue writes.
		/// </summary>
		private struct BXMailerEventData
		{
			public int id;
			public string template;
			public string site;
			public NameValueCollection parameters;
			public bool duplicate;
			public BXMailerEventStatus status;
			public int templateId;
			public BXParamsBag<object> templateData;
		}
		///<summary> 	
		///          Time-out in milliseconds to wait for the mailer thread to finish 	
		///</summary> 	
		private const int AbortTimeout = 10000;

		#region Constructors

		/// <summary>
		/// The locks are created before the instance because the instance constructor starts the
		/// thread, and StartInternal takes lockObject.
		/// </summary>
		static BXMailer()
		{
			mailerSettingsLock = new object();
			lockObject = new object();
			instance = new BXMailer();
		}

		/// <summary>
		/// A disabled mailer reads no settings and starts no thread. A failure in SetupMailer does
		/// not stop the thread from starting; the client keeps whatever SetupMailer managed to set.
		/// </summary>
		private BXMailer()
		{
			enabled = CheckAvailability();

			if (!enabled)
				return;

			ReadSettings();

			try
			{
				SetupMailer();
			}
			catch
			{
				// ignore - probably mailer is on another worker process
			}

			StartInternal();
		}

		#endregion

		#region Service Methods

		#region General Methods

		// Проверка, включена ли работа почтового модуля
		private bool CheckAvailability()
		{
			// Each of the four keys is optional: an absent key makes GetValues return null and
			// that check passes, while a present key requires an exact, case-sensitive match with
			// one of its values. For example, MachineName set to WEB1 lets only a machine named
			// WEB1 run the mailer.
			NameValueCollection appSettings = WebConfigurationManager.AppSettings;

			String[] availableMachines = appSettings.GetValues("Nordenex.Mailer.MachineName");
			if (availableMachines != null && Array.IndexOf(availableMachines, Environment.MachineName) < 0)
				return false;

			String[] availableSites = appSettings.GetValues("Nordenex.Mailer.SiteName");
			if (availableSites != null && Array.IndexOf(availableSites, HostingEnvironment.SiteName) < 0)
				return false;

			String[] availablePaths = appSettings.GetValues("Nordenex.Mailer.VirtualPath");
			if (availablePaths != null && Array.IndexOf(availablePaths, HostingEnvironment.ApplicationVirtualPath) < 0)
				return false;

			String[] availableAppIds = appSettings.GetValues("Nordenex.Mailer.ApplicationId");
			if (availableAppIds != null && Array.IndexOf(availableAppIds, HostingEnvironment.ApplicationID) < 0)
				return false;

			return true;
		}

		// Проверка, активна ли в данный момент почтовая рассылка
		public static bool IsActive
		{
			get { return instance.IsActiveInternal; }
		}

		// Запуск потока рассылки почты
		public static void Start()
		{
			instance.StartInternal();
		}

		// Остановка потока рассылки почты
		public static void Stop()
		{
			instance.StopInternal();
		}

		// Перезапуск рассылки в потоке
		public static void Check()
		{
			instance.CheckInternal();
		}

		// Перезагрузить настройки почтового сервера
		public static void ReloadSettings()
		{
			// Both steps run under mailerSettingsLock so a concurrent send waits for the new
			// configuration; unlike the constructor, this lets an exception from SetupMailer reach
			// the caller.
			lock (mailerSettingsLock)
			{
				instance.ReadSettings();
				instance.SetupMailer();
			}
		}

		#endregion

		#region Internal Methods

		private bool IsActiveInternal
		{
			get
			{
				lock (lockObject)
				{
					// Active means a thread exists and is neither unstarted nor stopped, so a
					// waiting or sleeping thread still counts.
					return thread != null && ((thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) == 0);
				}
			}
		}

		private void StartInternal()
		{
			if (!LicenseManager.Check2())
				return;

			// Checked once without the lock to skip locking when a thread already runs, and again
			// inside it so two callers cannot both create a thread.
			if (enabled && !IsActiveInternal)
			{
				lock (lockObject)
				{
					if (!IsActiveInternal)
					{
						thread = null;
						thread = new Thread(ThreadFunc);
						thread.Name = "BXMailer";
						thread.Priority = ThreadPriority.Lowest;
						thread.Start();
					}
				}
			}
		}

		private void StopInternal()
		{
			// The join runs after lockObject is released because the mailer thread takes that lock
			// around its event-table work; holding it here could stall the join until
			// AbortTimeout.
			bool threadAborted;

			lock (lockObject)
			{
				// Only a thread in WaitSleepJoin is aborted, such as one blocked in the wait
				// between polls; a thread busy sending or querying is left running.
				threadAborted = thread != null && (thread.ThreadState & ThreadState.WaitSleepJoin) != 0;
				if (threadAborted)
					thread.Abort();
			}

			// if thread was waiting and has been aborted - wait for it to finish

			if (threadAborted)
				thread.Join(AbortTimeout);
		}

		private void CheckInternal()
		{
			// Setting the event first wakes a waiting thread to poll at once; if no thread is
			// running, StartInternal starts one, which polls straight away anyway.
			wakeUp.Set();
			StartInternal();
		}

		#endregion

		#region Configuration Methods

		// Загрузка настроек из конфига
		private void ReadSettings()
		{
			// Clearing first drops every key not written below, so smtpdomain is empty after this
			// and SetupMailer sets no credential domain.
			settings.Clear();

			settings["SmtpHost"] = BXOptionManager.GetOptionString("main", "MailerSmtpHost", string.Empty);
			// The port is kept as text, defaulting to 25, and parsed back in SetupMailer.
			settings["SmtpPort"] = BXOptionManager.GetOptionInt("main", "MailerSmtpPort", 25).ToString();
			settings["SmtpUsername"] = BXOptionManager.GetOptionString("main", "MailerSmtpUsername", string.Empty);
			settings["SmtpPassword"] = BXOptionManager.GetOptionString("main", "MailerSmtpPassword", string.Empty);
			useSsl = BXOptionManager.GetOption("main", "MailerUseSsl", false);
		}

		// Указывает, какой параметры сервера использовать для отправки сообщений
		private void SetupMailer()
		{
			// Keys are read in lowercase, which works because settings ignores case. An empty host
			// falls back to localhost.
			string smtpHost = settings["smtphost"];
			if (String.IsNullOrEmpty(smtpHost))
				smtpHost = "localhost";
			smtpClient.Host = smtpHost;

			string smtpPortStr = settings["smtpport"];
			// The port is reset to 25 before parsing, so a non-numeric value such as "abc" leaves
			// 25, while "587" gives 587.
			smtpClient.Port = 25;
			int smtpPort;
			if (!String.IsNullOrEmpty(smtpPortStr) && Int32.TryParse(smtpPortStr, out smtpPort))
			{
				try
				{
					smtpClient.Port = smtpPort;
				}
				catch (SmtpException e)
				{
					// The SmtpException is wrapped with a hint and rethrown; the constructor
					// swallows it, while ReloadSettings passes it on.
					throw new Exception("Unable to set SMTP port. Check hosting trust level.", e);
				}
			}

			smtpClient.EnableSsl = useSsl;

			string smtpUsername = settings["smtpusername"];
			// Credentials are set only when a user name is configured; password and domain are
			// added only when non-empty.
			if (!String.IsNullOrEmpty(smtpUsername))
			{
				System.Net.NetworkCredential credential = new System.Net.NetworkCredential();
				credential.UserName = smtpUsername;
				string smtpPassword = settings["smtppassword"];
				if (!string.IsNullOrEmpty(smtpPassword))
					credential.Password = smtpPassword;
				string smtpDomain = settings["smtpdomain"];
				if (!string.IsNullOrEmpty(smtpDomain))
					credential.Domain = smtpDomain;
				smtpClient.Credentials = credential;
			}
		}

		#endregion

		#region Sending Methods

		// Пометить сообщение информационного события как отправленного
		private void MarkEvent(int id, BXMailerEventStatus status)
		{
			// last_updated takes the web server's local time from DateTime.Now.
			using (BXSqlCommand command = new BXSqlCommand("UPDATE b_MailerEvents SET status = @status, last_updated = @last_updated WHERE id = @id"))
			{
				command.PushParam("@id", SqlDbType.Int, id);
				command.PushParam("@status", SqlDbType.Char, BXMailerEvent.StatusToChar(status));
				command.PushParam("@last_updated", SqlDbType.DateTime, DateTime.Now);
				command.ExecuteNonQuery();
			}
		}

		// Отсылает всем шаблонам из коллекции в соответствии с переданными параметрами,
		// в случае удачной отправки хотя бы одного из шаблонов помечает информационное событие как отправленное,
		// если не удалось ни разу отправить - помечает как неудачное (со случаем отсутствия необходимого набора шаблонов можно ознакомиться в методе ThreadFunc)
		// Ожидает что полученные методом неизменяемы для других потоков, не проверяет значений.
		// Монопольно использует экземпляры Smtp-объектов.
		// Возвращает true, если удалось успешно завершить работу,
		// Если во время выполнения произошёл Thread.Abort возвращает false.
		// Метод не выбрасывает исключений.
		private bool ThreadSafeSendMail(BXMailerTemplateCollection templates, BXMailerEventData e)
		{
			// Each template passes through steps held in status: 0 advances the enumerator, 1
			// checks that it is active and lists the event's site, 2 generates the message, 3
			// sends it. A failed or skipped step leaves status short of the next one, and status
			// returns to 0 for the next template until the enumerator is exhausted.
			IEnumerator<BXMailerTemplate> templateEnumerator = templates.GetEnumerator();
			int failCount = 0;
			int successCount = 0;
			bool abort = false;
			bool hasNext = true;
			MailMessage message = null;
			List<Exception> exceptions = null;
			NameValueCollection defaultParameters = CreateDefaultParameters(e.site);
			int status = 0;
			while (true)
			{
				try
				{
					if (status == 0)
					{
						hasNext = templateEnumerator.MoveNext();
						status++;
					}
					// A template that is inactive or lacks the site is skipped and counts as
					// neither a failure nor a success.
					if (status == 1 && hasNext && templateEnumerator.Current.Active && templateEnumerator.Current.Sites.Contains(e.site))
						status++;
					if (status == 2)
					{
						// Generation errors are collected and counted as failures rather than
						// ending the loop, so the remaining templates are still tried.
						try
						{
							message = templateEnumerator.Current.GenerateMessage(defaultParameters, e.parameters);
							status++;
						}
						catch (ThreadAbortException)
						{
							throw;
						}
						catch (Exception ex)
						{
							(exceptions ?? (exceptions = new List<Exception>())).Add(ex);
							failCount++;
						}
					}
					if (status == 3)
					{
						try
						{
							// The shared client is used under mailerSettingsLock so ReloadSettings
							// cannot reconfigure it during a send.
							lock (mailerSettingsLock)
								smtpClient.Send(message);

							successCount++;
							status++;
						}
						catch (ThreadAbortException)
						{
							throw;
						}
						catch (Exception ex)
						{
							(exceptions ?? (exceptions = new List<Exception>())).Add(ex);
							failCount++;
						}
					}
					// Once MoveNext returns false, steps 1 to 3 are skipped, so the loop ends
					// without reading Current.
					if (!hasNext)
						break;
					status = 0;
				}
				catch (ThreadAbortException)
				{
					abort = true;
				}
			}
			try
			{
				// The status comes from the counters: no successes gives NoneSent, successes
				// without failures give AllSent, and anything else gives SomeSent. For example,
				// three matching templates where one fails to generate and two send give SomeSent;
				// if every template was skipped, successCount is 0 and the result is NoneSent.
				lock (lockObject)
					MarkEvent(e.id, successCount == 0 ? BXMailerEventStatus.NoneSent : failCount == 0 ? BXMailerEventStatus.AllSent : BXMailerEventStatus.SomeSent);
			}
			catch (ThreadAbortException)
			{
				// If the abort arrives during marking, the same status is written again inside the
				// handler.
				lock (lockObject)
					MarkEvent(e.id, successCount == 0 ? BXMailerEventStatus.NoneSent : failCount == 0 ? BXMailerEventStatus.AllSent : BXMailerEventStatus.SomeSent);
			}
			try
			{
				// All errors for the event go into one numbered log entry; a logging failure is
				// swallowed so the method still returns.
				if (exceptions != null)
				{
					StringBuilder logEntry = new StringBuilder();
					logEntry.Append("Template: ");
					logEntry.AppendLine(e.template);
					logEntry.Append("Site: ");
					logEntry.AppendLine(e.site);
					logEntry.AppendLine("Errors:");
					int i = 1;
					foreach (Exception exception in exceptions)
					{
						logEntry.AppendLine("-- " + i.ToString() + " --");
						logEntry.AppendLine(exception.ToString());
						i++;
					}
					BXLogService.LogAll("Mail Sending Error", logEntry.ToString(), BXLogMessageType.Error, "BXMailer.ThreadSafeSendMail");
				}
			}
			catch { }
			// False signals that an abort was caught during sending, and ThreadFunc then stops
			// processing.
			return !abort;
		}

		// ПОТОК СОБСТВЕННО РАССЫЛКИ ПОЧТЫ.
		// Каждые две минуты проверяет, нет ли в базе готовых для отправки информационных событий,
		// если есть - рассылает их с помощью BXMailer.ThreadSafeSendMail,
		// Прекращает работу при обнаружении Thread.Abort()
		// В большинстве случаев метод не выбрасывает исключений
		private void ThreadFunc()
		{
			try
			{
				while (true)
				{
					List<BXMailerEventData> events;

					// The read runs under lockObject, the same lock that wraps status updates.
					lock (lockObject)
						events = GetEvents(5, BXMailerEventStatus.NotProcessed);

					foreach (BXMailerEventData e in events)
					{
						BXMailerTemplateCollection templates = null;

						// The template source is chosen in this order: template fields carried in
						// the row, then the template id when the name is empty, then every
						// template listed for the name and site.
						if (e.templateData != null)
						{
							templates = new BXMailerTemplateCollection();
							BXMailerTemplate template = new BXMailerTemplate();
							template.Bcc = e.templateData.GetString("Bcc");
							template.EmailTo = e.templateData.GetString("EmailTo");
							template.EmailFrom = e.templateData.GetString("EmailFrom");
							template.BodyType = (BXMailerTemplateBodyType)e.templateData.GetInt("BodyType");
							template.Message = e.templateData.GetString("Message");
							template.Subject = e.templateData.GetString("Subject");
							// Marked active and given the event's site so it passes the active and
							// site check in ThreadSafeSendMail.
							template.Active = true;
							if (!String.IsNullOrEmpty(e.site))
								template.Sites.Add(e.site);
							templates.Add(template);
						}
						else
						if (String.IsNullOrEmpty(e.template))
						{
							BXMailerTemplate template = BXMailerTemplate.GetById(e.templateId);

							if (template != null)
							{
								templates = new BXMailerTemplateCollection();
								templates.Add(template);
							}
						}
						else
						{
							templates = BXMailerTemplate.GetList(e.template, e.site);
						}

						// An event with no template is marked NoTemplate and never reaches
						// ThreadSafeSendMail.
						if (templates == null || templates.Count == 0)
						{
							lock (lockObject)
								MarkEvent(e.id, BXMailerEventStatus.NoTemplate);

							continue;
						}

						// Other exceptions from one event are swallowed so the rest of the batch
						// is still processed.
						try
						{
							if (!ThreadSafeSendMail(templates, e))
							{
								return; // поток был снят процессом. Рассылку надо прекратить, принудительное исключение не нужно.
							}
						}
						catch (ThreadAbortException)
						{
							throw;
						}
						catch
						{
						}
					}

					// если было прочитано меньше, чем допустимо, ждём две минуты или сигнала перед следующей проверкой
					if (events.Count != 5)
						wakeUp.WaitOne(120 * 1000, false);
				}
			}
			catch (ThreadAbortException) // завершение работы
			{
			}
			catch
			{
			}
		}

		#endregion

		// из событий с переданным статусом составляет коллекцию из не более чем count событий,
		// события, которые не удалось прочитать, помечает в базе и записывает в журнал.
		// При ошибках исключений не выбрасывает, а возвращает пустой список! будьте бдительны.
		private List<BXMailerEventData> GetEvents(int count, BXMailerEventStatus status)
		{
			try
			{
				List<BXMailerEventData> list = new List<BXMailerEventData>();
				Dictionary<int, string> exceptionedIds = new Dictionary<int, string>();

				// TOP(@top) caps the batch, and with no ORDER BY the database decides which
				// matching rows come back.
				using (BXSqlCommand command = new BXSqlCommand("SELECT TOP(@top) id, template, site, parameters, duplicate, template_id FROM b_MailerEvents WHERE status = @status"))
				{
					command.PushParam("@top", SqlDbType.Int, count);
					command.PushParam("@status", SqlDbType.Char, BXMailerEvent.StatusToChar(status));

					using (BXSqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							BXMailerEventData e = new BXMailerEventData();
							try
							{
								// Fields are converted inside the try, so a bad row is recorded by
								// id and skipped without losing the other rows.
								e.id = (int)reader["id"];
								e.template = ((string)reader["template"]).Trim().ToLower();
								e.templateId = (int)reader["template_id"];
								e.site = (string)reader["site"];

								IDictionary dict = null;
								// An empty name with template id 0 means the parameters column
								// holds a bag with both the message parameters and the template
								// fields, as SendMessageQueue writes it; otherwise it holds only
								// the parameters dictionary.
								if (String.IsNullOrEmpty(e.template) && e.templateId == 0)
								{
									BXParamsBag<object> parametersAndTemplate = (BXParamsBag<object>)BXSerializer.Deserialize((string)reader["parameters"]);
									dict = parametersAndTemplate.Get<IDictionary>("parameters");
									e.templateData = parametersAndTemplate.Get<BXParamsBag<object>>("template");
								}
								else
								{
									dict = (IDictionary)BXSerializer.Deserialize((string)reader["parameters"]);
								}
								e.parameters = new NameValueCollection();
								// Keys and values are converted to strings; a null value throws
								// here and sends the row to the error path.
								foreach (DictionaryEntry c in dict)
									e.parameters.Add(c.Key.ToString(), c.Value.ToString());
								e.duplicate = BXStringUtility.CharToBool((string)reader["duplicate"]);
								e.status = status;
								list.Add(e);
							}
							catch (Exception er)
							{
								exceptionedIds[e.id] = er.ToString();
							}
						}
					}

					// Each unreadable row gets status F written directly, without StatusToChar,
					// and all of them share one log entry.
					if (exceptionedIds.Count > 0)
					{
						StringBuilder builder = new StringBuilder();
						foreach (int id in exceptionedIds.Keys)
						{
							using (BXSqlCommand c = new BXSqlCommand("UPDATE b_MailerEvents SET Status = @status WHERE id = @id"))
							{
								c.PushParam("@id", SqlDbType.Int, id);
								c.PushParam("@status", SqlDbType.Char, "F");
								c.ExecuteNonQuery();
							}

							builder.AppendLine("Message ID :").AppendLine(id.ToString()).AppendLine("Error: ").AppendLine(exceptionedIds[id]);
						}
						builder.AppendLine();
						BXLogService.LogAll("Mail Retrieving Error", builder.ToString(), BXLogMessageType.Error, "BXMailer.GetEvents");
					}
					return list;
				}
			}
			catch
			{
				return new List<BXMailerEventData>();
			}
		}

		#region Local Methods

		/// <summary>
		/// Метод сразу отправляет переданное сообщение на почту
		/// </summary>
		/// <param name="e">Параметры сообщения для шаблона</param>
		public static bool SendMessageImmediate(BXMailerTemplate template, BXMailerMessageData e)
		{
			NameValueCollection defaultParameters = CreateDefaultParameters(e.Site);

			// Generation and sending failures are logged and returned as false, not thrown.
			// CreateDefaultParameters runs before the try, so its errors still reach the caller.
			try
			{
				MailMessage message = template.GenerateMessage(defaultParameters, e.Parameters);
				// This send bypasses the queue, so it runs on the caller's thread, under
				// mailerSettingsLock.
				lock (mailerSettingsLock)
					instance.smtpClient.Send(message);
			}
			catch (Exception ex)
			{
				StringBuilder logEntry = new StringBuilder();
				logEntry.Append("Site: ");
				logEntry.AppendLine(e.Site);
				logEntry.AppendLine("Error:");
				logEntry.AppendLine(ex.ToString());
				BXLogService.LogAll("Mail Sending Error", logEntry.ToString(), BXLogMessageType.Error, "BXMailer.SendMessageImmediate");
				return false;
			}
			return true;
		}

		private static NameValueCollection CreateDefaultParameters(string siteId)
		{
			NameValueCollection defaultParameters = new NameValueCollection();
			// A null siteId falls back to the current site; any other value is looked up by id.
			BXSite site = siteId != null ? BXSite.GetById(siteId, BXTextEncoder.EmptyTextEncoder) : BXSite.Current;

			defaultParameters.Add("DEFAULT_EMAIL_FROM", BXOptionManager.GetOptionString("main", "MailerDefaultEmailFrom", string.Empty));
			defaultParameters.Add("SITE_NAME", site.SiteName);
			defaultParameters.Add("SERVER_NAME", site.ServerName);
			string appPath = VirtualPathUtility.RemoveTrailingSlash(HostingEnvironment.ApplicationVirtualPath);
			// RemoveTrailingSlash leaves a lone "/" in place, so the root application becomes an
			// empty path: "/shop/" gives "/shop" and "/" gives "".
			if (appPath == "/")
				appPath = "";
			defaultParameters.Add("APPLICATION_PATH", appPath);
			return defaultParameters;
		}

		/// <summary>
		/// Метод «удобного» универсального события отправки почтового сообщения
		/// </summary>
		/// <param name="e">Параметры сообщения для шаблона</param>
		public static bool SendMessageQueue(BXMailerTemplate template, BXMailerMessageData e)
		{
			try
			{
				using (BXSqlCommand createCommand = new BXSqlCommand())
				{
					// The empty template name and zero template id make GetEvents read the
					// parameters column as a combined bag, and the duplicate flag is always Y.
					createCommand.CommandText = "INSERT INTO b_MailerEvents (template, site, parameters, duplicate, template_id) VALUES ('', @site, @parameters, @duplicate,0)";
					createCommand.Parameters.Add("@site", SqlDbType.NVarChar, 128);
					createCommand.Parameters.Add("@parameters", SqlDbType.NVarChar);
					createCommand.Parameters.Add("@duplicate", SqlDbType.Char, 1);
					createCommand.Parameters["@duplicate"].Value = "Y";
					createCommand.Parameters["@site"].Value = e.Site;

					// make parameters bag for storing template
					BXParamsBag<object> templateParameters = new BXParamsBag<object>();
					templateParameters["EmailTo"] = template.EmailTo;
					templateParameters["Message"] = template.Message;
					templateParameters["Subject"] = template.Subject;
					templateParameters["EmailFrom"] = template.EmailFrom;
					templateParameters["BodyType"] = (int)template.BodyType;
					templateParameters["Bcc"] = template.Bcc;

					Dictionary<string, string> transferParameters = new Dictionary<string, string>();
					// NameValueCollection joins several values under one key with commas, so they
					// are stored as a single string.
					foreach (string key in e.Parameters.AllKeys)
						transferParameters.Add(key, e.Parameters[key]);

					BXParamsBag<object> parametersAndTemplate = new BXParamsBag<object>();
					parametersAndTemplate["template"] = templateParameters;
					parametersAndTemplate["parameters"] = transferParameters;
					createCommand.Parameters["@parameters"].Value = BXSerializer.Serialize(parametersAndTemplate);
					createCommand.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				StringBuilder logEntry = new StringBuilder();
				logEntry.Append("Site: ");
				logEntry.AppendLine(e.Site);
				logEntry.AppendLine("Error:");
				logEntry.AppendLine(ex.ToString());
				BXLogService.LogAll("Mail Sending Error", logEntry.ToString(), BXLogMessageType.Error, "BXMailer.SendMessageQueue");
				return false;
			}

			// Check runs only after a successful insert, waking or starting the thread so the new
			// row is sent without waiting out the poll interval.
			Check();

			return true;
		}

		#endregion

		#region Event Listeners

		/// <summary>
		/// Событие старта приложения: стартуем рассылку почты
		/// </summary>
		/// <param name="command">Команда, вызвавшая событие</param>
		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
		public static void ApplicationStart(BXCommand command)
		{
			Start();
			// The agent is created only when none with this name exists, so repeated application
			// starts add no copies; it gets Days set to 14 and a start time of now.
			if (BXSchedulerAgent.GetByName("dispose_mailer_events") == null)
			{
				BXSchedulerAgent agent = new BXSchedulerAgent("dispose_mailer_events");
				agent.Active = true;
				agent.Periodic = false;
				agent.Period = TimeSpan.FromDays(1);
				agent.Parameters["Days"] = 14;
				agent.StartTime = DateTime.Now;
				agent.SetClassNameAndAssembly(typeof(BXDisposeMailerEventsAgent));
				agent.Save();
			}
		}

		/// <summary>
		/// Событие остановки приложения: гасим рассылку почты
		/// </summary>
		/// <param name="command">Команда, вызвавшая событие</param>
		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStop")]
		public static void ApplicationStop(BXCommand command)
		{
			Stop();
		}

		#endregion

		#endregion
	}

	/// <summary>
	/// Carries the site and template parameters for SendMessageImmediate and SendMessageQueue;
	/// Parameters is created on first read, so callers can add to it without a null check.
	/// </summary>
	public class BXMailerMessageData
	{
		private string site;
		private System.Collections.Specialized.NameValueCollection parameters;

		/// <summary>
		/// Параметры шаблона
		/// </summary>
		public System.Collections.Specialized.NameValueCollection Parameters
		{
			get
			{
				if (parameters == null)
					parameters = new System.Collections.Specialized.NameValueCollection();
				return parameters;
			}
		}

		/// <summary>
		/// Идентификатор сайта, в контексте которого должно отправляться письмо
		/// </summary>
		public string Site
		{
			get { return site; }
			set { site = value; }
		}
	}
}
