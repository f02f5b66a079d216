using System;
using System.Collections.Generic;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Modules
{
	/// <summary>
	/// Возвращаемый результат команды
	/// </summary>
	public class BXCommandResult
	{
		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="pCommandResult">Результат выполнения команды</param>
		public BXCommandResult(BXCommandResultType pCommandResult)
		{
			_commandResult = pCommandResult;
		}

		/// <summary>
		/// Конструктор с объектом результата
		/// </summary>
		/// <param name="pCommandResult">Результат выполнения команды</param>
		/// <param name="pResult">Объект результата выполнения команды</param>
		public BXCommandResult(BXCommandResultType pCommandResult, object pResult)
		{
			_commandResult = pCommandResult;
			_result = pResult;
		}

		/// <summary>
		/// Конструктор, с ошибочным результатом
		/// </summary>
		/// <param name="pCommandResult">Результат выполнения команды</param>
		/// <param name="pExceptionCode">Код ошибки</param>
		/// <param name="pExceptionMessage">Сообщение</param>
		/// <param name="pException">Исключение</param>
		public BXCommandResult(BXCommandResultType pCommandResult, string pExceptionCode, string pExceptionMessage, Exception pException)
		{
			_commandResult = pCommandResult;
			_exceptionCode = pExceptionCode;
			_exceptionMessage = pExceptionMessage;
			_exception = pException;
		}

		/// <summary>
		/// Результат выполнения команды
		/// </summary>
		public BXCommandResultType CommandResult
		{
			get { return _commandResult; }
			set { _commandResult = value; }
		}

		/// <summary>
		/// Код исключения
		/// </summary>
		public string ExceptionCode
		{
			get { return _exceptionCode; }
			set { _exceptionCode = value; }
		}

		/// <summary>
		/// Сообщение об ошибке
		/// </summary>
		public string ExceptionMessage
		{
			get { return _exceptionMessage; }
			set { _exceptionMessage = value; }
		}

		/// <summary>
		/// Исключение
		/// </summary>
		public Exception Exception
		{
			get { return _exception; }
			set { _exception = value; }
		}

		/// <summary>
		/// Объект результата
		/// </summary>
		public object Result
		{
			get { return _result; }
			set { _result = value; }
		}

		#region Приватные члены класса
		private BXCommandResultType _commandResult;
		private string _exceptionCode;
		private string _exceptionMessage;
		private Exception _exception;
		private object _result;
		#endregion
	}

	/// <summary>
	/// Класс команды посылаемой посреднику сообщений
	/// </summary>
	public class BXCommand
	{
		private string _action;
		private string _namespace;

		/// <summary>
		/// Свойство, возвращает действие запроса с уточнением пространства имен вызывающего класса, если таковые были указанны при вызове метода Send.
		/// </summary>
		public string ActionNamespace
		{
			get
			{
				if (String.IsNullOrEmpty(_namespace))
					return String.Empty;
				else
					return _namespace;
			}
			set { _namespace = value; }
		}

		private object _source;
		private string[] _filter;

		/// <summary>
		/// Делегат обратного вызова сообщения
		/// </summary>
		/// <param name="parameters">Параметры передаваемые в объект-обработчик, кототый является обратным вызовом сообщения</param>
		/// <returns>Объект, результат обработки сообщения</returns>
		public delegate object CommandCallback(params object[] parameters);
		private CommandCallback callback;

		private BXParamsBag<object> _parameters;
		private string _exceptionCode;
		private string _exceptionMessage;
		private Exception _exception;
		private Dictionary<string, BXCommandResult> _commandResultDict;

		/// <summary>
		/// Конструктор по умолчанию
		/// </summary>
		public BXCommand()
		{
			_parameters = new BXParamsBag<object>();
			_commandResultDict = new Dictionary<string, BXCommandResult>();
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="action">Действие, которое описывает команду</param>
		public BXCommand(string action)
			: this()
		{
			if (String.IsNullOrEmpty(action))
				throw new ArgumentNullException("action");
			Action = action;
		}

		/// <summary>
		/// Конструктор с указанием команды
		/// </summary>
		/// <param name="action">Действие, которое описывает команду</param>
		/// <param name="filterNS">Список слушателей, которым следует отослать команду</param>
		public BXCommand(string action, string[] filterNS)
			: this(action)
		{
			if (filterNS == null || filterNS.Length <= 0)
				throw new ArgumentNullException("filterNS");
			FilterListeners = filterNS;
		}

		/// <summary>
		/// Действие, которое описывает команду
		/// </summary>
		public string Action
		{
			get
			{
				// With a namespace the action reads as "<namespace>.<action>", for example
				// "Shop.Orders.Save"; without one it is the bare action.
				string action = String.Empty;
				if (!String.IsNullOrEmpty(ActionNamespace))
					action = ActionNamespace + ".";
				return action + _action;
			}
			set { _action = value; }
		}

		/// <summary>
		/// Список слушателей, которым следует отослать команду
		/// </summary>
		public string[] FilterListeners
		{
			get { return _filter; }
			set { _filter = value; }
		}

		/// <summary>
		/// Словарь с именнованными параметрами команды
		/// </summary>
		public BXParamsBag<object> Parameters
		{
			get { return _parameters; }
		}

		/// <summary>
		/// Возвращает или устанавливает идентификатор сайта в котором обработка команды.
		/// </summary>
		public string SiteId { get; set; }

		#region Результат обработки команды
		/// <summary>
		/// Возвращается результат обработки
		/// </summary>
		public BXCommandResultType CommandResult
		{
			get
			{
				BXCommandResultType commandResult = BXCommandResultType.Undefined;
				// With no results the command is Undefined; otherwise the value from the last
				// entry enumerated in the dictionary is returned.
				if (CommandResultDictionary.Count <= 0)
					return commandResult;

				foreach (var item in CommandResultDictionary.Values)
				{
					commandResult = item.CommandResult;
				}
				return commandResult;
			}
		}

		/// <summary>
		/// В случае исключения возвращает сообщение об ошибке
		/// </summary>
		public string ExceptionMessage
		{
			get { return _exceptionMessage; }
		}

		/// <summary>
		/// Код исключения
		/// </summary>
		public string ExceptionCode
		{
			get { return _exceptionCode; }
		}

		/// <summary>
		/// В случае исключения, тут будет объект исключения
		/// </summary>
		public Exception Exception
		{
			get { return _exception; }
		}

		/// <summary>
		/// Словарь с результатами обработки
		/// </summary>
		public Dictionary<string, BXCommandResult> CommandResultDictionary
		{
			get { return _commandResultDict; }
		}
		#endregion

		/// <summary>
		/// Отправитель команды, т.е. экземпляр класса, который послал команду
		/// </summary>
		public object Source
		{
			get { return _source; }
			set { _source = value; }
		}

		/// <summary>
		/// Обратный вызов
		/// </summary>
		public CommandCallback CallbackFunction
		{
			get { return callback; }
			set { callback = value; }
		}

		/// <summary>
		/// Заносит в словарь результат обработки
		/// </summary>
		/// <param name="code">Код результата</param>
		/// <param name="commandResult">Результат выполнения</param>
		public void AddCommandResult(string code, BXCommandResult commandResult)
		{
			// A result for an existing code is not replaced, yet the command's exception fields
			// still take the values of the latest call.
			if (!CommandResultDictionary.ContainsKey(code))
				CommandResultDictionary.Add(code, commandResult);

			_exceptionCode = commandResult.ExceptionCode;
			_exceptionMessage = commandResult.ExceptionMessage;
			_exception = commandResult.Exception;
		}

		/// <summary>
		/// Заносит в словарь результат обработки
		/// </summary>
		/// <param name="code">Код результата</param>
		/// <param name="commandResultType">Результат выполнения</param>
		public void AddCommandResult(string code, BXCommandResultType commandResultType)
		{
			if (!CommandResultDictionary.ContainsKey(code))
				CommandResultDictionary.Add(code, new BXCommandResult(commandResultType));
			// A plain result clears any error recorded by an earlier result.
			_exceptionCode = null;
			_exceptionMessage = null;
			_exception = null;
		}

		/// <summary>
		/// Заносит в словарь результат выполнения с ошибкой
		/// </summary>
		/// <param name="code">Код результата</param>
		/// <param name="commandResultType">Результат выполнения команды</param>
		/// <param name="exceptionCode">Код исключения</param>
		/// <param name="exceptionMessage">Сообщения исключения</param>
		/// <param name="exception">Объект исключения</param>
		public void AddCommandResult(string code, BXCommandResultType commandResultType, string exceptionCode, string exceptionMessage, Exception exception)
		{
			if (!CommandResultDictionary.ContainsKey(code))
				CommandResultDictionary.Add(code, new BXCommandResult(commandResultType, exceptionCode, exceptionMessage, exception));

			_exceptionCode = exceptionCode;
			_exceptionMessage = exceptionMessage;
			_exception = exception;
		}

		/// <summary>
		/// Добавляет пару ключ-значение
		/// </summary>
		/// <param name="key">Ключ для добавления</param>
		/// <param name="value">Значение</param>
		/// <returns>Возвращает указатель на себя</returns>
		public virtual BXCommand AddP(string key, Object value)
		{
			Parameters.Add(key, value);
			return this;
		}

		/// <summary>
		/// Удаляет пару ключ-значение с указанным ключом из контейнера параметров
		/// </summary>
		/// <param name="key">Ключ для удаления</param>
		/// <returns>Возвращает указатель на себя</returns>
		public virtual BXCommand RemoveP(string key)
		{
			if (Parameters.ContainsKey(key))
				Parameters.Remove(key);
			return this;
		}

		/// <summary>
		/// Очищает контейнер параметров
		/// </summary>
		/// <returns>Возвращает указатель на себя</returns>
		public virtual BXCommand ClearP()
		{
			Parameters.Clear();
			return this;
		}

		/// <summary>
		/// Отсылает команду через посредника
		/// </summary>
		/// <returns>Возвращает указатель на себя</returns>
		public virtual BXCommand Send()
		{
			// Clears any namespace left from an earlier send so the action is sent bare.
			ActionNamespace = string.Empty;
			Send((Type)null);
			return this;
		}

		/// <summary>
		/// Отсылает команду через посредника
		/// </summary>
		/// <param name="caller">Отправитель команды; если указан, к действию будет добавлено полное имя его типа</param>
		/// <returns>Возвращает указатель на себя</returns>
		public virtual BXCommand Send(object caller)
		{
			Send(caller, true);
			return this;
		}

		/// <summary>
		/// Отсылает команду через посредника
		/// </summary>
		/// <param name="caller">Тип отправителя команды</param>
		/// <returns>Возвращает указатель на себя</returns>
		public virtual BXCommand Send(System.Type caller)
		{
			try
			{
				// Sending by type never sets a source object, so Source from an earlier send is
				// cleared.
				Source = null;
				if (caller != null)
					ActionNamespace = caller.FullName;
			}
			catch
			{
			}
			BXMediator.SendMessage(this);
			return this;
		}

		/// <summary>
		/// Отсылает команду через посредника
		/// </summary>
		/// <param name="caller">Отправитель команды, если не null, то будет выполнятся обратный вызов</param>
		/// <param name="nsPrefix">Добавлять ли к действию полное имя типа отправителя</param>
		/// <returns>Возвращает указатель на себя</returns>
		public virtual BXCommand Send(object caller, bool nsPrefix)
		{
			Source = caller;

			// Without a prefix the namespace is cleared so an earlier prefix does not carry over
			// into this send.
			if (!nsPrefix)
				ActionNamespace = string.Empty;

			if (nsPrefix && (caller != null))
			{
				try
				{
					Type callerType = caller.GetType();
					ActionNamespace = callerType.FullName;
				}
				catch
				{
				}
			}
			BXMediator.SendMessage(this);
			return this;
		}

		/// <summary>
		/// Метод обратного вызова для выполнения действия над результатом обработки сообщения
		/// </summary>
		/// <param name="parameters">Объекты, которые передаются в метод обратного вызова</param>
		/// <returns>Возвращает объект, который возвращает метод обратного вызова</returns>
		public object Callback(params object[] parameters)
		{
			if (callback != null)
				return callback(parameters);
			return null;
		}
	}
}
