/*
 * Installs and removes the catalog module's database pieces. InstallDB first runs the base
 * install, then registers each catalog role operation that is missing and grants all of them to
 * Admin. UninstallDB deletes the module's operations before the base uninstall. InstallData
 * creates a base price type and a zero VAT rate when they are absent, logging any failure, and the
 * base step still runs afterwards.
 */
using System;
using System.Collections.Generic;
using Nordenex.Currency;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Catalog
{
    internal class BXCatalogModuleInstaller : BXModuleInstaller
    {
        public BXCatalogModuleInstaller(BXModule module) : base(module)
        {
        }

        public override void InstallDB()
        {
            base.InstallDB();

            #region Install role operations

            foreach (string operationName in BXCatalog.Operations.GetNames())
            {
                // The lookup by name keeps a rerun of the install from creating duplicate
                // operations.
                if (BXRoleOperationManager.GetByName(operationName) == null)
                    BXRoleOperationManager.Create(operationName, BXCatalogModuleConfiguration.Id);
            }

            try
            {
                // Any exception from granting is logged by message only and swallowed, so the
                // install goes on.
                BXRoleManager.AddRolesToOperations(new string[] { "Admin" }, BXCatalog.Operations.GetNames());
            }
            catch (Exception ex)
            {
                BXLogService.LogAll("Catalog module installation error", ex.Message, BXLogMessageType.Error, "BXCatalogModuleInstaller");
            }
            #endregion
        }

        public override void UninstallDB()
        {
            var filter = new BXFormFilter(new BXFormFilterItem("ModuleId", BXCatalogModuleConfiguration.Id, BXSqlFilterOperators.Equal));

            // Operations are matched by this module's id; the ordering only fixes the listing
            // order, and each one is deleted by OperationId.
            BXRoleOperationCollection operations = BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new[] { "OperationName", "Asc" }));
            foreach (BXRoleOperation operation in operations)
            {
                BXRoleOperationManager.Delete(operation.OperationId);
            }

            base.UninstallDB();
        }


        public override void InstallData()
        {
            try
            {
                #region Base price type creation

                // Runs only when no base price type exists, so a repeated install does not create
                // a second one.
                if (BXCatalogPriceType.BasePriceType == null)
                {
                    var priceType = new BXCatalogPriceType();
                    priceType.IsBase = true;
                    priceType.Code = "BASE";
                    priceType.CurrencyId = BXCurrency.NationalCurrencyId;

                    var messages = new List<BXCatalogPriceTypeLocalizationInfo>();
                    // A locale whose message comes back null or empty gets no localization entry.
                    foreach (string locale in BXLoc.Locales)
                    {
                        // The message is fetched in each locale, so every locale gets its own
                        // name; empty names are skipped.
                        string priceTypeName = BXLoc.GetModuleMessage(locale, BXCatalogModuleConfiguration.Id, "BasePriceTypeName", true);
                        if (!string.IsNullOrEmpty(priceTypeName))
                        {
                            messages.Add(new BXCatalogPriceTypeLocalizationInfo(locale, priceTypeName));
                        }
                    }
                    priceType.LocalizationInfos = messages.ToArray();

                    // The ?? chain picks the first of Guest, User or Admin that exists, so the
                    // array holds exactly one entry, and that role both views the type and is
                    // assigned to it.
                    var roles = new[] { BXRoleManager.GetByName("Guest")
                        ?? BXRoleManager.GetByName("User")
                        ?? BXRoleManager.GetByName("Admin") };

                    priceType.SetAllowedToViewRoles(roles);
                    priceType.SetAssignedToRoles(roles);

                    priceType.Create();
                }
                #endregion

                #region Create NoVAT rate if not exist
                // An existence check: it filters on Value equal to zero, selects only Id and pages
                // to at most one row.
                var vatRateFilter = new BXFilter();
                vatRateFilter.Add(new BXFilterItem(BXCatalogVATRate.Fields.Value, BXSqlFilterOperators.Equal, decimal.Zero));

                BXCatalogVATRateCollection vatRates = BXCatalogVATRate.GetList(vatRateFilter, null,
                	new BXSelect(BXSelectFieldPreparationMode.Normal, BXCatalogVATRate.Fields.Id), new BXQueryParams(new BXPagingOptions(0, 1)));
                if (vatRates.Count == 0)
                {
					var vatRate = new BXCatalogVATRate
					{
						Active = true,
						Name = BXCatalogModule.GetMessage("VatRateName.NoVat", false),
						Value = decimal.Zero
					};
                    vatRate.Create();
                }
                #endregion
            }
            catch (Exception ex)
            {
                // One try covers both regions, so a failure while creating the price type also
                // skips the VAT rate. The error is logged, and base.InstallData still runs.
                BXLogService.LogAll("Catalog module installation error", ex.Message, BXLogMessageType.Error, "BXCatalogModuleInstaller");
            }
            base.InstallData();
        }

        public override void UninstallData()
        {
            base.UninstallData();
        }
    }
}
