using Nordenex.Configuration;
using System;

namespace Nordenex.Currency
{
    /// <summary>
    /// Вспомогательный класс, содержит константы и основные настройки модуля
    /// </summary>
    public static class BXCurrencyModuleConfiguration
    {
        #region Constants
        /// <summary>
        /// Идентификатор модуля.
        /// </summary>
        public static readonly String Id = BXCurrencyModuleConfiguration.ConstantId;
        /// <summary>
        /// The module identifier; Id and Path are both derived from this value.
        /// </summary>
        internal const String ConstantId = "currency";
        internal const String BuildAdminMenuEventName = "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu";
        /// <summary>
        /// Entity type names used when sending messages, exposed through CurrencyEntityId and
        /// ExchangeRateEntityId.
        /// </summary>
        internal const String ConstantCurrencyEntityId = "Currency";
        internal const String ConstantExchangeRateEntityId = "ExchangeRate";
        /// <summary>
        /// Путь к модулю.
        /// </summary>
        public readonly static String Path = BXConfigurationUtility.GetModulePath(BXCurrencyModuleConfiguration.Id);
        #endregion

        #region Module settings
        /// <summary>
        /// Наименование модуля
        /// </summary>
        public static String Name
        {
            // Read from the module messages on each access, so the text follows the current
            // locale.
            get { return BXCurrencyModule.GetMessage("Module.Name"); }
        }

        /// <summary>
        /// Описание модуля
        /// </summary>
        public static String Description
        {
            get { return BXCurrencyModule.GetMessage("Module.Description"); }
        }

        /// <summary>
        /// Текстовый идентификатор типа элемента для сущности Валюта(для отправки сообщений)
        /// </summary>
        public static String CurrencyEntityId
        {
            get { return BXCurrencyModuleConfiguration.ConstantCurrencyEntityId; }
        }

        /// <summary>
        /// Текстовый идентификатор типа элемента для сущности Курс валюты(для отправки сообщений)
        /// </summary>
        public static String ExchangeRateEntityId
        {
            get { return BXCurrencyModuleConfiguration.ConstantExchangeRateEntityId; }
        }
        #endregion
    }
}
