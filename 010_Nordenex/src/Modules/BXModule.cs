using System;
using Nordenex.Services;

namespace Nordenex.Modules
{
	/// <summary>
	/// <para>Базовый класс модуля системы.</para>
	/// </summary>
	public abstract class BXModule : IBXMessageReceiver
	{
		private bool isInstalled;

		/// <summary>
		/// <para>Идентификатор модуля.</para>
		/// </summary>
		public abstract string ModuleId { get; }

		/// <summary>
		/// <para>Локализованное название модуля.</para>
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// <para>Локализованное описание модуля.</para>
		/// </summary>
		public abstract string Description { get; }

		/// <summary>
		/// <para>Версия модуля; по умолчанию версия его сборки.</para>
		/// </summary>
		public virtual string Version
		{
			get { return GetType().Assembly.GetName().Version.ToString(); }
		}

		/// <summary>
		/// <para>Модуль установлен в системе. Значение выставляет фабрика модулей.</para>
		/// </summary>
		public bool IsInstalled
		{
			get { return isInstalled; }
			internal set { isInstalled = value; }
		}

		/// <summary>
		/// <para>Обрабатывает команду, на которую подписан модуль. По умолчанию ничего не делает.</para>
		/// </summary>
		public virtual void ReceiveMessage(BXCommand command)
		{
		}

		/// <summary>
		/// <para>Возвращает установщик модуля.</para>
		/// </summary>
		public virtual BXModuleInstaller GetInstaller()
		{
			return new BXModuleInstaller(this);
		}

		/// <summary>
		/// <para>Возвращает локализованное сообщение модуля по ключу.</para>
		/// </summary>
		protected string GetMessage(string key)
		{
			return BXLoc.GetModuleMessage(ModuleId, key);
		}
	}
}
