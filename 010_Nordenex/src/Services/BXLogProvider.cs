using System;
using System.Collections.Specialized;
using System.Configuration.Provider;

namespace Nordenex.Services
{
	/// <summary>
	/// Base class of the log providers listed in the logService configuration section.
	/// </summary>
	public abstract class BXLogProvider : ProviderBase
	{
		private bool _IsBuffered;
		private int _MessagesToFlush;

		/// <summary>
		/// When set, messages are queued and written on Flush.
		/// </summary>
		public bool IsBuffered
		{
			get { return _IsBuffered; }
		}

		/// <summary>
		/// Number of queued messages that makes a buffered provider flush; zero or less means only
		/// an explicit Flush writes them.
		/// </summary>
		public int MessagesToFlush
		{
			get { return _MessagesToFlush; }
		}

		/// <summary>
		/// Reads the attributes common to all log providers and removes them from config, so the
		/// derived provider sees only its own attributes.
		/// </summary>
		public override void Initialize(string name, NameValueCollection config)
		{
			if (config == null)
				throw new ArgumentNullException("config");

			base.Initialize(name, config);

			bool isBuffered;
			if (!string.IsNullOrEmpty(config["isBuffered"]) && bool.TryParse(config["isBuffered"], out isBuffered))
				_IsBuffered = isBuffered;
			config.Remove("isBuffered");

			int messagesToFlush;
			if (!string.IsNullOrEmpty(config["messagesToFlush"]) && int.TryParse(config["messagesToFlush"], out messagesToFlush))
				_MessagesToFlush = messagesToFlush;
			config.Remove("messagesToFlush");
		}

		/// <summary>
		/// Writes (or queues) one message.
		/// </summary>
		public abstract void LogMessage(BXLogMessage message);

		/// <summary>
		/// Writes the queued messages.
		/// </summary>
		public abstract void Flush();
	}
}
