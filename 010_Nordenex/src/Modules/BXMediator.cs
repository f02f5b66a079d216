/*
 * Delivers a command to every kind of listener. SendMessage runs, in order: the event handlers
 * found for the action (narrowed by FilterListeners when given), mail event type processing,
 * component event processing, and hit-event receivers. It then passes the command and the found
 * handlers to BXCommandTracer, which writes a debug log entry only when enabled. HasListeners
 * checks the same four sources and stops at the first that has any.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Nordenex.Services;

namespace Nordenex.Modules
{
	/// <summary>
	/// Медиатор, оповещающий подписчиков о командах.
	/// </summary>
	public static class BXMediator
	{
		/// <summary>
		/// Returns false for a null command. Otherwise it returns true whenever the handler lookup
		/// gave a collection, even an empty one; mail, component and hit-event listeners do not
		/// affect the result.
		/// </summary>
		internal static bool SendMessage(BXCommand command)
		{
			if (command == null)
				return false;

			BXEventCollection registeredHandlers;
			if (command.FilterListeners != null)
				registeredHandlers = BXEventManager.FindEventHandlers(command.Action, command.FilterListeners);
			else
				registeredHandlers = BXEventManager.FindEventHandlers(command.Action);
			if (registeredHandlers != null)
			{
				foreach (BXEvent handlerRow in registeredHandlers)
				{
					handlerRow.Handler.ReceiveMessage(command);
				}
			}
			BXMailEventTypeManager.ProcessCommand(command);
			BXComponentEventManager.ProcessCommand(command);

			List<IBXMessageReceiver> receivers = new List<IBXMessageReceiver>();
			receivers.AddRange(BXHitEvent.ProvideReceivers(command.Action));
			foreach (IBXMessageReceiver receiver in receivers)
			{
				receiver.ReceiveMessage(command);
			}

			BXCommandTracer.Trace(command, registeredHandlers);

			return registeredHandlers != null;
		}

		public static bool HasListeners(string message)
		{
			if (BXEventManager.FindEventHandlers(message).Count > 0)
				return true;
			if (BXMailEventTypeManager.FindEventTypesByCommand(message).Count > 0)
				return true;
			if (BXComponentEventManager.GetByMessage(message).Listeners.Count > 0)
				return true;
			// Returns on the first receiver, so this loop only tests whether the sequence is
			// non-empty.
			foreach (IBXMessageReceiver receiver in BXHitEvent.ProvideReceivers(message))
				return true;

			return false;
		}
	}

	/// <summary>
	/// Класс для отладки API-команд. Позволяет узнать обработчики команд, почтовые события и прочие параметры, 
	/// вызванные передачей команды. Вывод результатов производится через стандартный {@link Nordenex.Services.BXLogService логгер}.
	/// </summary>
	internal static class BXCommandTracer
	{
		/// <summary>
		/// Shared static state: tracing stays off until Enabled is set, and an empty provider name
		/// means logging to every provider.
		/// </summary>
		private static bool _Enabled = false;
		private static string _LogProvider = "";

		/// <summary>
		/// Writes the action, namespace and source, then each parameter as a tab-indented 'key =
		/// value' line, then any filter listeners. Every line ends in CRLF.
		/// </summary>
		private static string CommandDescription(BXCommand command)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0}:\r\n", command.Action);
			sb.AppendFormat("Action Namespace - {0}\r\n", command.ActionNamespace);
			if (command.Source == null)
				sb.Append("No Source\r\n");
			else
				sb.AppendFormat("Source - {0}\r\n", command.Source);

			if (command.Parameters.Count > 0)
			{
				sb.Append("Parameters\r\n");
				foreach (String key in command.Parameters.Keys)
				{
					sb.AppendFormat("\t{0} = {1}\r\n", key, command.Parameters[key]);
				}
			}

			if (command.FilterListeners != null && command.FilterListeners.Length > 0)
			{
				sb.Append("Filter Listeners\r\n");

				foreach (String str in command.FilterListeners)
				{
					sb.AppendFormat("\t{0}\r\n", str);
				}
			}
			return sb.ToString();
		}

		private static string HandlerDescription(BXEvent handler)
		{
			return "\t" + handler.Handler.GetType().FullName;
		}

		private static string MailEventTypeDescription(BXMailEventType eventType)
		{
			return "\t" + eventType.NameLid;
		}

		/// <summary>
		/// Свойство, устанавливающее подробность диагностики. Диагностика выключена по умолчанию.
		/// {@value false} - диагностика выключена, иначе - включена.
		/// </summary>
		public static bool Enabled
		{
			get
			{
				return _Enabled;
			}
			set
			{
				_Enabled = value;
			}
		}

		/// <summary>
		/// Свойство, устанавливающее логгер, в который будут выводится сообщения трассировки.
		/// По умолчанию используется логгер, установленный в {@link Nordenex.Services.BXLogService сервисе логгера}. 
		/// </summary>
		public static string LogProvider
		{
			get
			{
				return _LogProvider;
			}
			set
			{
				// Null is stored as empty, which Trace treats as logging to all providers.
				if (value == null)
				{
					value = String.Empty;
				}
				_LogProvider = value;
			}
		}

		/// <summary>
		/// Метод, собирающий параметры и структуру вызовов команды и записывающий эту структуру в лог.
		/// </summary>
		/// <param name="command">API-команда. {@link Nordenex.Modules.BXCommand}</param>
		/// <param name="handlers">Список обработчиков события. {@link Nordenex.Modules.BXEventCollection}</param>
		public static void Trace(BXCommand command, BXEventCollection handlers)
		{
			// Nothing is logged when tracing is off, the command is null, or handlers is null. A
			// command whose handler lookup returned null is therefore never traced, even when mail
			// events exist for it.
			if (!Enabled)
			{
				return;
			}
			if (command == null)
			{
				return;
			}
			if (handlers == null)
			{
				return;
			}

			BXLogMessage loggerMessage = new BXLogMessage();

			loggerMessage.Code = 0;
			loggerMessage.MessageType = BXLogMessageType.Debug;
			loggerMessage.Source = "Nordenex.Modules.BXCommandTracer";
			loggerMessage.Title = BXLoc.GetModuleMessage("main", "CommandTracer.LogMessageTitle");
			StringBuilder messageBuilder = new StringBuilder();
			messageBuilder.Append(CommandDescription(command));

			if (handlers.Count > 0)
			{
				messageBuilder.AppendLine(BXLoc.GetModuleMessage("main", "CommandTracer.Subscribers"));
				foreach (BXEvent handler in handlers)
				{
					messageBuilder.AppendFormat("{0}\r\n", HandlerDescription(handler));
				}
			}

			// Mail event types are looked up again by action here instead of being passed in from
			// SendMessage.
			ReadOnlyCollection<BXMailEventType> mailCollection = BXMailEventTypeManager.FindEventTypesByCommand(command.Action);
			if (mailCollection.Count > 0)
			{
				messageBuilder.AppendLine(BXLoc.GetModuleMessage("main", "CommandTracer.MailEvents"));
				foreach (BXMailEventType eventType in mailCollection)
				{
					messageBuilder.AppendFormat("{0}\r\n", MailEventTypeDescription(eventType));
				}
			}

			loggerMessage.Message = messageBuilder.ToString();
			if (String.IsNullOrEmpty(LogProvider))
			{
				BXLogService.LogAll(loggerMessage);
			}
			else
			{
				// Only the provider with this name receives the message; the other providers do
				// not.
				BXLogService.Providers[LogProvider].LogMessage(loggerMessage);
			}
		}
	}
}
