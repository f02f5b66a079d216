using System;
using System.Web;
using Nordenex;
using Nordenex.Security;
using Nordenex.Modules;
using Nordenex.Services;

namespace Nordenex.Currency
{
	/// <summary>
	/// <para>Объект представляет модуль валют.</para>
	/// </summary>
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "currency")]
	public class BXCurrencyModule : BXModule
	{

		#region Свойства модуля

		/// <summary>Возвращает идентификатор модуля валют.</summary>
		public override string ModuleId
		{
			// Module id and path both come from the configuration, and GetMessage uses the same id
			// to find the module's message file.
			get { return BXCurrencyModuleConfiguration.Id; }
		}

		/// <summary>Возвращает локализованное имя модуля валют.</summary>
		public override string Name
		{
			get { return BXCurrencyModuleConfiguration.Name; }
		}

		/// <summary>Возвращает локализованное описание модуля валют.</summary>
		public override string Description
		{
			get { return BXCurrencyModuleConfiguration.Description; }
		}

		#endregion

		#region Реализация внутренних методов

		/// <summary>Возвращает инсталлятор модуля валют.</summary>
		/// <returns>Указатель на объект, реализующий установку модуля валют.</returns>
		public override BXModuleInstaller GetInstaller()
		{
			// Each call creates a new installer bound to this module instance.
			return new BXCurrencyModuleInstaller(this);
		}

		#endregion

		#region Методы получения локализованных сообщений

		/// <summary>
		/// <para>Метод возвращает строку с локализованным сообщением для модуля валют.</para>
		/// <para>Сообщение берётся из файла сообщений модуля.</para>
		/// </summary>
		/// <param name="key">Ключ локализованного сообщения.</param>
		/// <returns>Возвращает локализованное сообщение, переданное в параметре key.</returns>
		/// <exception cref="System.ArgumentNullException">Контекстная ошибка указывает, что параметр key равен <c>null</c> или пуст.</exception>
		public static string GetMessage(string key)
		{
			// All overloads funnel into the three-argument form, so key validation and encoding
			// rules live in one place.
			return GetMessage(null, key, false);
		}

		/// <summary>
		/// <para>Метод возвращает строку с локализованным сообщением для модуля валют.</para>
		/// <para>Сообщение берётся из файла сообщений модуля.</para>
		/// </summary>
		/// <param name="key">Ключ локализованного сообщения.</param>
		/// <param name="encode">Если значение true, то сообщение кодируется методом HttpUtility.HtmlEncode</param>
		/// <returns>Возвращает локализованное сообщение, переданное в параметре key.</returns>
		/// <exception cref="System.ArgumentNullException">Контекстная ошибка указывает, что параметр key равен <c>null</c> или пуст.</exception>
		public static string GetMessage(string key, bool encode)
		{
			return GetMessage(null, key, encode);
		}

		/// <summary>
		/// <para>Метод возвращает строку с локализованным сообщением для модуля валют.</para>
		/// <para>Сообщение берётся из указанного файла сообщений.</para>
		/// </summary>
		/// <param name="file">Имя файла сообщений. Путь к нему указывается относительно каталога модуля.</param>
		/// <param name="key">Ключ локализованного сообщения.</param>
		/// <returns>Возвращает локализованное сообщение, переданное в параметре key.</returns>
		/// <exception cref="System.ArgumentNullException">Контекстная ошибка указывает, что параметр key равен <c>null</c> или пуст.</exception>
		public static string GetMessage(string file, string key)
		{
			return GetMessage(file, key, false);
		}

		/// <summary>
		/// <para>Метод возвращает строку с локализованным сообщением для модуля валют.</para>
		/// <para>Сообщение берётся из указанного файла сообщений или, если файл не задан, из файла сообщений модуля.</para>
		/// </summary>
		/// <param name="file">Имя файла сообщений. Путь к нему указывается относительно каталога модуля.</param>
		/// <param name="key">Ключ локализованного сообщения.</param>
		/// <param name="encode">Если значение true, то сообщение кодируется методом HttpUtility.HtmlEncode</param>
		/// <returns>Возвращает локализованное сообщение, переданное в параметре key.</returns>
		/// <exception cref="System.ArgumentNullException">Контекстная ошибка указывает, что параметр key равен <c>null</c> или пуст.</exception>
		public static string GetMessage(string file, string key, bool encode)
		{
			// An empty key is rejected the same way as null, with ArgumentNullException, before
			// any lookup is tried.
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");
			// An empty file name selects the module's own message file; otherwise the file path is
			// joined onto the module directory, so the name must be relative to it.
			String sMessage = (String.IsNullOrEmpty(file) ?
				BXLoc.GetModuleMessage(BXCurrencyModuleConfiguration.Id, key)
				: BXLoc.GetMessage(BXCurrencyModuleConfiguration.Path + file, key));
			// Encode only when asked, so callers that put the text into HTML markup can get it
			// escaped while other callers receive the raw message.
			if (encode)
				sMessage = HttpUtility.HtmlEncode(sMessage);
			return sMessage;
		}

		#endregion

		#region Обработчик событий

		/// <summary>Метод вызывается для обработки исходящего сообщения модуля.</summary>
		/// <param name="command">Команда (исходящее сообщение)</param>
		public override void ReceiveMessage(BXCommand command)
		{
			// Only the admin menu build event is answered, matched without regard to case; any
			// other command is ignored and gets no result.
			if (String.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", StringComparison.OrdinalIgnoreCase))
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.PublicObject, GetAdminMenu()));
		}

		#endregion

		#region Реализация внутренних методов

		/// <summary>
		/// Builds the currency section of the admin menu; the collection is always returned, and it
		/// stays empty when the current user may not manage currencies.
		/// </summary>
		private BXAdminMenuItemCollection GetAdminMenu()
		{
			BXAdminMenuItemCollection result = new BXAdminMenuItemCollection();
			// The permission check guards all three items at once, so a user without the right
			// sees neither the section nor its children.
			if (BXPrincipal.Current.IsCanOperate(BXCurrency.Operations.AdminManagement))
			{
				// Валюты
				result.Add(new BXAdminMenuItem("menu_currency", GetMessage("MenuItem.Currencies"), "/nordenex/admin/CurrencyIndex.aspx", "global_menu_settings", null, 80, false, "currency")
				{
					Icon = "currency_settings_menu_icon",
					PageIcon = "currency_settings_page_icon"
				});

				// Валюты -> Список валют
				result.Add(new BXAdminMenuItem("menu_currency_list", GetMessage("MenuItem.CurrencyList"), "/nordenex/admin/CurrencyList.aspx", "menu_currency", new string[] { "/nordenex/admin/CurrencyEdit.aspx" }, 10, false, "currency"));

				// Валюты -> Курсы валют
				result.Add(new BXAdminMenuItem("menu_currency_exch_rate_list", GetMessage("MenuItem.CurrencyExchangeRateList"), "/nordenex/admin/CurrencyExchangeRateList.aspx", "menu_currency", new string[] { "/nordenex/admin/CurrencyExchangeRateEdit.aspx" }, 20, false, "currency"));
			}
			return result;
		}

		#endregion
	}
}
