using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Permissions;

namespace SiteUpdater
{
	/// <summary>
	/// Класс доступа к логу обновлений.
	/// </summary>
	public class BXUpdaterLog
	{
		const long maxLogSize = 500000;			// максимальный размер файла лога

		/// <summary>
		/// Имя файла лога обновлений.
		/// </summary>
		string logFileName = "_updater_log.config";
		
		/// <summary>
		/// Полный путь к файлу лога.
		/// </summary>
		string logFilePath;

		/// <summary>
		/// Ссылка на обновлятор сайта.
		/// </summary>
		readonly BXSiteUpdater updater;

		/// <summary>Создание объекта.</summary>
		/// <param name="updater">Ссылка на обновлятор сайта.</param>
		public BXUpdaterLog(BXSiteUpdater updater)
		{
			this.updater = updater;
			// The log file is always placed directly inside the updater's update directory.
			logFilePath = Path.Combine(this.updater.UpdateDirectory, logFileName);
		}

		/// <summary>Добавление сообщения об успешном выполнении этапа обновления в лог-файл.</summary>
		/// <param name="phaseType">Тип обрабатываемого файла (tar, zip или sql).</param>
		/// <param name="phase">Текущая фаза обновления.</param>
		/// <param name="modules">Список обновленных модулей.</param>
		/// <param name="languages">Список обновленных языковых файлов.</param>
		public void AddSuccess(BXUpdaterPhasesType phaseType, BXUpdaterPhases phase, Dictionary<string, BXUpdaterVersion> modules, Dictionary<string, BXUpdaterVersion> languages)
		{
			StringBuilder message = new StringBuilder();
			message.AppendFormat("Successful complete phase {0} of type {1}", phase.ToString(), phaseType.ToString());
			// Empty or null collections add no section, so the message stays just the phase line.
			if (modules != null && modules.Count > 0)
			{
				message.Append(". Modules:");
				bool b = true;
				foreach (KeyValuePair<string, BXUpdaterVersion> bxModuleVersion in modules)
				{
					// The first entry follows a space and later ones a comma, e.g. "Modules: main
					// (1.0), forum (2.1)".
					message.AppendFormat("{0}{1} ({2})", b ? " " : ", ", bxModuleVersion.Key, bxModuleVersion.Value);
					b = false;
				}
			}
			if (languages != null && languages.Count > 0)
			{
				message.Append(". Languages:");
				bool b = true;
				foreach (KeyValuePair<string, BXUpdaterVersion> bxLanguageVersion in languages)
				{
					message.AppendFormat("{0}{1} ({2})", b ? " " : ", ", bxLanguageVersion.Key, bxLanguageVersion.Value);
					b = false;
				}
			}
			AddMessage("SUCCESS", message.ToString());
		}

		/// <summary>Добавление сообщения об ошибочном завершении этапа обновления в лог-файл.</summary>
		/// <param name="phaseType">Тип обрабатываемого файла (tar, zip или sql).</param>
		/// <param name="phase">Текущая фаза обновления.</param>
		/// <param name="errorMessage">Сообщение об ошибке.</param>
		public void AddError(BXUpdaterPhasesType phaseType, BXUpdaterPhases phase, string errorMessage)
		{
			AddMessage("ERROR", String.Format("UPDATE FAILED on phase {0} of type {1} with the following error message:\r\n{2}", phase, phaseType, errorMessage));
		}

		/// <summary>Добавление сообщения об ошибочном завершении обновления в лог-файл.</summary>
		/// <param name="errorMessage">текс сообщения об ошибке.</param>
		public void AddError(string errorMessage)
		{
			AddMessage("ERROR", String.Format("UPDATE FAILED with the following error message:\r\n{0}", errorMessage));
		}

		/// <summary>Добавление информационного сообщения в лог-файл.</summary>
		/// <param name="message">Текст сообщения.</param>
		public void AddMessage(string message)
		{
			AddMessage("INFO", message);
		}

		private static object syncLock = new object();
		
		/// <summary>Добавление информационного сообщения в лог-файл.</summary>
		/// <param name="type">Тип сообщения.</param>
		/// <param name="message">Текст сообщения.</param>
		public void AddMessage(string type, string message)
		{
		    // The lock is static, so all log instances in the process take turns, even those
		    // pointing at different update directories.
		    lock(syncLock)
  	    {
                    // открываем файл лога на дозапись
                    try
                    {
                        FileStream logFileStream = null;
                        FileInfo logInfo = new FileInfo(logFilePath);
                        if (!logInfo.Exists)
                            logFileStream = File.Open(logFilePath, FileMode.CreateNew, FileAccess.Write);
                        else
                        {
                                // Once the file passes the size cap, only the second half is kept:
                                // a 600000-byte log is cut to its last 300000 bytes before the new
                                // line is added.
                                if (logInfo.Length > maxLogSize)
                                {
                                        // If trimming fails, the error is swallowed and the entry
                                        // is still appended to the untrimmed file.
                                        try
                                        {
                                                // leave last half of Log File
                                                string tmpFilename = Path.Combine(Path.GetDirectoryName(logFilePath), "tmp" + Path.GetFileName(logFilePath));
                                                using (FileStream logReadStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read))
                                                {
                                                        using (FileStream logWriteStream = new FileStream(tmpFilename, FileMode.Create, FileAccess.Write))
                                                        {
                                                                // The seek goes by bytes, so the cut can fall in the
                                                                // middle of a line or a multibyte character.
                                                                logReadStream.Seek(logInfo.Length / 2, SeekOrigin.Begin);
                                                                StreamReader sr = new StreamReader(logReadStream);
                                                                StreamWriter sw = new StreamWriter(logWriteStream);
                                                                sw.Write(sr.ReadToEnd());
                                                                sw.Flush();
                                                        }
                                                }
                                                // The shortened copy is built in a temporary file
                                                // beside the log and then copied over the log, so
                                                // the log is only replaced once the copy is
                                                // complete.
                                                File.Copy(tmpFilename, logFilePath, true);
                                                File.Delete(tmpFilename);
                                        }
                                        catch { }
                                }
                                // The append happens after trimming so the new entry always lands
                                // at the end of the shortened file.
                                logFileStream = File.Open(logFilePath, FileMode.Append, FileAccess.Write);
                        }
                        // пишем сообщение в лог
                        StreamWriter logFileWriter = new StreamWriter(logFileStream);
                        // Each line holds the current time, the message type, the updater's start
                        // time and the text, so entries from one update run can be grouped by
                        // their shared start time.
                        logFileWriter.WriteLine(String.Format("{0}:{1}:{2}: {3}", DateTime.Now, type, BXSiteUpdater.startDateTime, message));
                        logFileWriter.Close();
                        logFileStream.Close();
                    }
                    catch { }
                }
		}
	}
}
