/*
 * Installs and removes the currency module's database parts and default data. Database install
 * registers each currency operation as a role operation under the module id, reusing any that
 * already exist, and then grants them all to the Admin role. Uninstall deletes role operations
 * selected by this module's id before calling the base uninstall. Data install creates one
 * national default currency with messages for each locale. Errors in the role grant and in the
 * default currency step are logged, not rethrown.
 */
using Nordenex.Security;
using Nordenex.Modules;
using Nordenex.DataLayer;
using System;
using System.Collections.Generic;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Currency
{
    internal class BXCurrencyModuleInstaller : BXModuleInstaller
    {
        public BXCurrencyModuleInstaller(BXModule module) : base(module) { }

        //Схема БД
        public override void InstallDB()
        {
            //Установка таблиц
            base.InstallDB();

            //добавление операций
            foreach (string operationName in BXCurrency.Operations.GetNames())
            {
                BXRoleOperation roleOperation = BXRoleOperationManager.GetByName(operationName);

                // Only missing operations are created, so running the install again adds no
                // duplicates.
                if (roleOperation == null)
                    BXRoleOperationManager.Create(operationName, BXCurrencyModuleConfiguration.Id);
            }

            // Only the grant is guarded here; a failure while creating operations above still
            // propagates out of InstallDB.
            try
            {
                //Установка прав по умолчанию
                BXRoleManager.AddRolesToOperations(new string[] { "Admin" }, BXCurrency.Operations.GetNames());
            }
            catch (Exception exc)
            {
                BXLogService.LogAll("Currency module installation error", exc.Message, BXLogMessageType.Error, "BXCurrencyModuleInstaller");
            }
        }

        public override void UninstallDB()
        {
            //удаление операций
            BXFormFilter filter = new BXFormFilter(
                new BXFormFilterItem("ModuleId", BXCurrencyModuleConfiguration.Id, BXSqlFilterOperators.Equal)
                );

            // The ModuleId filter limits deletion to operations that were created with this
            // module's id.
            BXRoleOperationCollection roleOperations = BXRoleOperationManager.GetList(filter, new BXOrderBy_old("OperationName", "Asc"));
            foreach (BXRoleOperation item in roleOperations)
                BXRoleOperationManager.Delete(item.OperationId);

            //Удаление таблиц
            base.UninstallDB();
        }

        public override void InstallData()
        {
            try
            {
                //добавление валюты по умолчанию
                String iso2LetterCode;
                String messagePrefix;

                // Only the exact locale "ru" picks the ruble; any other locale gets USD. For "ru",
                // the title key becomes "Currency.Rub.Title".
                if (BXLoc.CurrentLocale == "ru")
                {
                    iso2LetterCode = "RUB";
                    messagePrefix = "Currency.Rub.";
                }
                else
                {
                    iso2LetterCode = "USD";
                    messagePrefix = "Currency.Usd.";
                }

                // An existing currency with the chosen code makes the install skip this step
                // entirely.
                if (BXCurrency.GetByAlphaCode(iso2LetterCode) == null)
                {
                    BXCurrency defaultCurrency = new BXCurrency();
               
                    defaultCurrency.Iso4217AlphaCode = iso2LetterCode;
                    defaultCurrency.IsNational = true;

                    List<BXCurrencyLocalizationInfo> localizationInfos = new List<BXCurrencyLocalizationInfo>();
                    String cumulativeInfo;

                    // Each site locale gets one entry built from the same message keys, read in
                    // that locale, and a locale is skipped when the title message is empty.
                    foreach (String locale in BXLoc.Locales)
                    {
                        cumulativeInfo = BXLoc.GetMessage(locale, BXCurrencyModuleConfiguration.Path + "Currencies", messagePrefix + "Title");
                        if (!String.IsNullOrEmpty(cumulativeInfo))
                            localizationInfos.Add(new BXCurrencyLocalizationInfo(locale, cumulativeInfo, BXLoc.GetMessage(locale, BXCurrencyModuleConfiguration.Path + "Currencies", messagePrefix + "Format"), BXLoc.GetMessage(locale, BXCurrencyModuleConfiguration.Path + "Currencies", messagePrefix + "Symbol")));
                    }

                    // The array is empty if no locale has a title message.
                    defaultCurrency.LocalizationInfos = localizationInfos.ToArray();

                    ((BXEntity)defaultCurrency).Save();
                }


            }
            catch (Exception exc)
            {
                // Only the exception message is logged, and base.InstallData below still runs
                // after a failure.
                BXLogService.LogAll("Currency module installation error", exc.Message, BXLogMessageType.Error, "BXCurrencyModuleInstaller");
            }

            base.InstallData();
        }

        public override void UninstallData()
        {
            base.UninstallData();
        }
    }
}
