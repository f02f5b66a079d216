/*
 * Appends log messages to a text file whose path comes from the fileName setting, formatted with a
 * configurable composite format string. In unbuffered mode, each LogMessage opens the file, writes
 * one entry and closes it. In buffered mode, entries queue up until MessagesToFlush is reached or
 * the finalizer runs, and Flush then writes the whole queue through one writer. Both paths write
 * the header line only when the file did not exist before opening, and both run under _Lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.IO;

namespace Nordenex.Services
{
    public class BXTextFileLogProvider : BXLogProvider
    {
        private struct BXTextFileLogMessageData
        {
            public BXLogMessage message;
            public DateTime occured;
        }

        private object _Lock = new object();
        private Queue<BXTextFileLogMessageData> _Messages;
        private string _FileName;
        private string _MessageFormat;
        private string _Header;

        /// <summary>
        /// When writer is null, this method owns the file: it opens it for appending, writes the
        /// entry and disposes it. When Flush passes its own writer in, only the entry is written,
        /// and the caller flushes and disposes.
        /// </summary>
        private void WriteMessage(BXLogMessage message, DateTime occured, StreamWriter writer)
        {
            bool openedInThisMethod = false;

            if (writer == null)
            {
                bool fileExists = File.Exists(_FileName);

                try
                {
                    writer = new StreamWriter(_FileName, true, Configuration.BXConfigurationUtility.DefaultEncoding);
                    writer.AutoFlush = false;

                    if (!fileExists)
                    {
                        writer.WriteLine(_Header);
                    }

                    openedInThisMethod = true;
                }
                catch // не открылся
                {
                    // If the file cannot be opened, the message is dropped without an error.
                    return;
                }
            }

            // Format placeholders map as {0} time, {1} message type, {2} source, {3} code, {4}
            // title and {5} text, so a custom messageFormat must use these indices.
            writer.WriteLine(
                _MessageFormat,
                occured,
                message.MessageType,
                message.Source,
                message.Code,
                message.Title,
                message.Message
                );

            if (openedInThisMethod)
            {
                writer.Flush();
                writer.Dispose();
            }
        }

        ~BXTextFileLogProvider()
        {
            Flush();
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            if (string.IsNullOrEmpty(name))
                name = "BXTextFileLogProvider";

            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "BX.NET Text File Log Provider");
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);

            // Initialize file name
            if (string.IsNullOrEmpty(config["fileName"]))
                throw new ProviderException("Empty or missing 'fileName'");

            // Each recognized key is removed after it is read, so only unknown keys remain for the
            // check below.
            _FileName = Nordenex.IO.BXPath.MapPath(config["fileName"]);
            config.Remove("fileName");

            // Initialize format
            if (string.IsNullOrEmpty(config["messageFormat"]))
            {
                // Used when messageFormat is missing or empty; by index, it prints Source before
                // Message Type.
                _MessageFormat = "Occured: {0}\nSource: {2}\nMessage Type: {1}\nCode: {3}\nTitle: {4}\nMessage: {5}\n";
            }
            else
            {
                _MessageFormat = config["messageFormat"];
            }
            config.Remove("messageFormat");

            // Initialize header
            if (string.IsNullOrEmpty(config["header"]))
            {
                _Header = "";
            }
            else
            {
                _Header = config["header"];
            }
            config.Remove("header");


            // Check for unrecognized attributes.
            if (config.Count > 0)
            {
                throw new ProviderException(string.Format("Unrecognized attribute '{0}' for BXTextFileLogProvider", config.GetKey(0)));
            }

            if (this.IsBuffered)
            {
                _Messages = new Queue<BXTextFileLogMessageData>();
            }
        }

        public override void LogMessage(BXLogMessage message)
        {
            if (this.IsBuffered)
            {
                lock (_Lock)
                {
                    BXTextFileLogMessageData si;
                    si.message = new BXLogMessage(message);
                    si.occured = System.DateTime.Now;

                    _Messages.Enqueue(si);

                    if (this.MessagesToFlush > 0)
                    {
                        if (_Messages.Count >= MessagesToFlush)
                        {
                            // Flush takes _Lock again on this same thread; C# locks are
                            // re-entrant, so this does not block.
                            Flush();
                        }
                    }
                }
            }
            else
            {
                lock (_Lock)
                {
                    this.WriteMessage(message, System.DateTime.Now, null);
                }
            }
        }

        public override void Flush()
        {
            if (this.IsBuffered)
            {
                bool fileExists;

                lock (_Lock)
                {
                    if (_Messages.Count == 0)
                        return;

                    fileExists = File.Exists(_FileName);

                    try
                    {
                        var writer = new StreamWriter(_FileName, true, Configuration.BXConfigurationUtility.DefaultEncoding);
                        writer.AutoFlush = false;

                        if (!fileExists)
                        {
                            writer.WriteLine(_Header);
                        }

                        // The file is opened once for the whole queue. Entries are dequeued one at
                        // a time, so if writing throws, the entries not yet dequeued stay queued
                        // for the next flush.
                        while (_Messages.Count > 0)
                        {
                            BXTextFileLogMessageData data = _Messages.Dequeue();
                            this.WriteMessage(data.message, data.occured, writer);
                        }

                        writer.Flush();
                        writer.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
