/*
 * Gathers delivery services from two sources and answers lookups over them: usable services for an
 * order, a config by service name, a variant description by id, and all configs for the admin
 * side. Non-persistent services are requested anew on every call by sending
 * OnBuildNonPersistentDeliveryServices with the context as a parameter. Persistent services come
 * from OnBuildPersistentDeliveryServices once and then stay cached in a static list. Each lookup
 * scans the non-persistent list before the persistent one, so on a name or variant clash the
 * non-persistent service wins. Stored configs come from BXSaleDeliveryServiceConfigEntity records,
 * and each record is matched to a service by name.
 */
using System;
using System.Collections.Generic;
using System.Web;

using Nordenex.Components;
using Nordenex.Modules;
using Nordenex.Components.Editor;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.IO;

namespace Nordenex.Sale
{
    /// <summary>
    /// Менеджер служб, методы которого опрашивают доставки.
    /// Для конфигурирования той или ной доставки существуют классы EditorClasses.
    /// </summary>
    public static class BXSaleDeliveryManager
    {
        /// <summary>
        /// Makes non-persistent lookups run one at a time; each call still builds and returns its
        /// own list.
        /// </summary>
        private static object nonpersServiceLock = new object();

        /// <summary>
        /// Null until InnerPersistentServiceList is first read, then kept for all later calls.
        /// </summary>
        private static List<IBXSaleDeliveryService> persistentServiceLst = null;
        private static object persServiceLock = new object();

        #region DeliveryServices
        /// <summary>
        /// Опрос всех доступных доставок.
        /// </summary>
        public static BXSaleDeliveryServiceInfo[] GetAllDeliveryServiceInfos()
        {
            // Passes an empty context, so IsEnabled and IsAvailable are evaluated with no order
            // data.
            return BXSaleDeliveryManager.GetDeliveryServiceInfos(new BXSaleDeliveryContext());
        }

        /// <summary>
        /// Опрос всех доступных доставок с учетом заказа
        /// </summary>
        public static BXSaleDeliveryServiceInfo[] GetDeliveryServiceInfos(BXSaleDeliveryContext context)
        {
            // Built fresh for this context, so the set of services may depend on the order passed
            // in.
            List<IBXSaleDeliveryService> serviceLst = BXSaleDeliveryManager.GetNonPersistentServiceList(context);

            // Early exit that gives the same empty result the loops would.
            if (serviceLst.Count == 0 && BXSaleDeliveryManager.InnerPersistentServiceList.Count == 0)
                return new BXSaleDeliveryServiceInfo[0];

            List<BXSaleDeliveryServiceInfo> infoLst = new List<BXSaleDeliveryServiceInfo>();
            for (int i = 0; i < serviceLst.Count; ++i)
            {
                IBXSaleDeliveryService service = serviceLst[i];
                // A service is listed only if both checks pass; IsAvailable is not called when
                // IsEnabled returns false.
                if (service.IsEnabled(context) && service.IsAvailable(context))
                    infoLst.Add(service.CreateInfo(context));
            }

            for (int i = 0; i < BXSaleDeliveryManager.InnerPersistentServiceList.Count; ++i)
            {
                IBXSaleDeliveryService service = BXSaleDeliveryManager.InnerPersistentServiceList[i];
                if (service.IsEnabled(context) && service.IsAvailable(context))
                    infoLst.Add(service.CreateInfo(context));
            }
            return infoLst.ToArray();
        }

        /// <summary>
        /// Создает конфиг доставки по имени
        /// </summary>
        public static BXSaleDeliveryServiceConfig CreateServiceConfig(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName))
                return (null);

            // A name lookup has no order, so handlers receive null as CONTEXT.
            List<IBXSaleDeliveryService> serviceLst = BXSaleDeliveryManager.GetNonPersistentServiceList(null);
            if (serviceLst.Count == 0 && BXSaleDeliveryManager.InnerPersistentServiceList.Count == 0)
                return (null);

            for (int i = 0; i < serviceLst.Count; ++i)
            {
                // The comparison is case-sensitive under the invariant culture, and the first
                // match in scan order is used.
                if (string.Equals(serviceLst[i].Name, serviceName, StringComparison.InvariantCulture))
                    return (serviceLst[i].CreateConfig());
            }

            for (int i = 0; i < BXSaleDeliveryManager.InnerPersistentServiceList.Count; ++i)
            {
                if (string.Equals(BXSaleDeliveryManager.InnerPersistentServiceList[i].Name, serviceName, StringComparison.InvariantCulture))
                    return (BXSaleDeliveryManager.InnerPersistentServiceList[i].CreateConfig());
            }
            return (null);
        }

        /// <summary>
        /// Поиск описания доставки по id. ПВЗ по id получается из entity.
        /// </summary>
        public static bool TryGetVariantDescription(string variantId, out string descr)
        {
            // descr is empty on the early returns. After the loops it holds whatever the last
            // queried service wrote, even when the result is false.
            descr = string.Empty;
            if (string.IsNullOrEmpty(variantId))
                return (false);

            List<IBXSaleDeliveryService> serviceLst = BXSaleDeliveryManager.GetNonPersistentServiceList(null);
            if (serviceLst.Count == 0 && BXSaleDeliveryManager.InnerPersistentServiceList.Count == 0)
                return (false);

            for (int i = 0; i < serviceLst.Count; ++i)
            {
                // Each service is asked in turn, and the first one that accepts the id ends the
                // search.
                if (serviceLst[i].TryGetVariantDescription(variantId, out descr))
                    return (true);
            }

            for (int i = 0; i < BXSaleDeliveryManager.InnerPersistentServiceList.Count; ++i)
            {
                if (BXSaleDeliveryManager.InnerPersistentServiceList[i].TryGetVariantDescription(variantId, out descr))
                    return (true);
            }

            return (false);
        }
        #endregion

        #region Configs

        /// <summary>
        /// Получение конфига из DataLayer'a
        /// </summary>
        public static BXSaleDeliveryServiceConfig GetServiceConfig(string serviceName, string siteId)
        {
            if (string.IsNullOrEmpty(serviceName))
                return (null);

            // The service is found by name; the config it returns is not yet bound to any stored
            // record.
            BXSaleDeliveryServiceConfig tmpConfig = BXSaleDeliveryManager.CreateServiceConfig(serviceName);
            if (tmpConfig != null)
            {
                // SiteId must be set before Read, because changing it drops any held entity and
                // Read then looks up the record for that site. A null or empty siteId keeps the
                // new config's empty site.
                if (!string.IsNullOrEmpty(siteId))
                    tmpConfig.SiteId = siteId;

                // Loads the record for this service and site; if none exists, EnsureEntity copies
                // the site-less record or creates a new one.
                tmpConfig.Read();
            }
            return tmpConfig;
        }

        /// <summary>
        /// Возвращает созданные в панеле администратора доставки разных типов
        /// </summary>
        public static BXSaleDeliveryServiceConfig[] GetAllServiceConfigs()
        {
            // получение сущностей DataLayer.
            BXSaleDeliveryServiceConfigEntityCollection entities = BXSaleDeliveryServiceConfigEntity.GetList(null,
                new BXOrderBy(
                    new BXOrderByPair(
                        BXSaleDeliveryServiceConfigEntity.Fields.Sort,
                        BXOrderByDirection.Asc)
                )
            );

            // Records come back ordered by Sort, but the list is sorted again below because the
            // persistent configs are appended after them.
            List<BXSaleDeliveryServiceConfig> configs = new List<BXSaleDeliveryServiceConfig>();

            //Создание конфигов и  записей.
            for (int i = 0; i < entities.Count; i++)
            {
                // A record whose service name matches no current service yields null and is
                // skipped.
                BXSaleDeliveryServiceConfig config = CreateServiceConfig(entities[i].ServiceName);
                if (config != null)
                {
                    // SetEntity checks that the service names match, then reads the record's
                    // fields into the config.
                    config.SetEntity(entities[i]);
                    configs.Add(config);
                }
            }

            // конфиги всех встроенных сервисов.
            for (int i = 0; i < BXSaleDeliveryManager.InnerPersistentServiceList.Count; ++i)
            {
                // Built-in configs get no record here. They are flagged IsDefault and keep their
                // constructor values, such as Sort 100 and a Name equal to the display name.
                BXSaleDeliveryServiceConfig config = InnerPersistentServiceList[i].CreateConfig();
                if (config != null)
                {
                    config.IsDefault = true;
                    configs.Add(config);
                }
            }

            // Sorts by Sort ascending, then by Name under the invariant culture. Example: Sort 50
            // comes first, and two configs with Sort 100 named "B" and "A" follow as "A", "B".
            configs.Sort(delegate(BXSaleDeliveryServiceConfig x, BXSaleDeliveryServiceConfig y)
            {
                if (x.Sort != y.Sort)
                    return x.Sort - y.Sort;

                return string.Compare(x.Name, y.Name, StringComparison.InvariantCulture);
            });

            return (configs.ToArray());
        }
        #endregion

        #region Delivery Lists
        /// <summary>
        /// Получает список не встроенных доставок которые зарегистрированы в модуле.
        /// По сути просто вызывает обработчик OnBuildNonPersistentDeliveryServices
        /// </summary>
        private static List<IBXSaleDeliveryService> GetNonPersistentServiceList(BXSaleDeliveryContext context)
        {
            // The whole build, including the handlers the command invokes, runs inside the lock.
            lock (BXSaleDeliveryManager.nonpersServiceLock)
            {

                List<IBXSaleDeliveryService> serviceLst = new List<IBXSaleDeliveryService>();

                BXCommand commandInfo = new BXCommand("Nordenex.Sale.OnBuildNonPersistentDeliveryServices");
                // Handlers read the context from the CONTEXT parameter, which may be null.
                commandInfo.Parameters["CONTEXT"] = context;
                commandInfo.Send();

                // сканирование результирующего списка и добавление служб в списоу.
                foreach (BXCommandResult commandResultInfo in commandInfo.CommandResultDictionary.Values)
                {
                    // Only Response results whose Result implements IBXSaleDeliveryService are
                    // added; every other result is ignored.
                    if (commandResultInfo.CommandResult == BXCommandResultType.Response)
                    {
                        IBXSaleDeliveryService service = commandResultInfo.Result as IBXSaleDeliveryService;
                        if (service != null)
                            serviceLst.Add(service);
                    }
                }
                return (serviceLst);
            }
        }

        /// <summary>
        /// Регистрация встроенных доставок.
        /// </summary>
        private static List<IBXSaleDeliveryService> InnerPersistentServiceList
        {
            get
            {
                // Fast path without locking once the list exists.
                if (persistentServiceLst != null)
                    return (persistentServiceLst);

                lock (BXSaleDeliveryManager.persServiceLock)
                {
                    // Checked again inside the lock, so a thread that waited does not send the
                    // command a second time.
                    if (persistentServiceLst != null)
                        return (persistentServiceLst);

                    // The list is filled first and assigned only afterwards.
                    List<IBXSaleDeliveryService> lst = new List<IBXSaleDeliveryService>();

                    BXCommand commandInfo = new BXCommand("Nordenex.Sale.OnBuildPersistentDeliveryServices").Send();

                    // сканирование результирующего списка и добавление служб в списоу.
                    foreach (BXCommandResult commandResultInfo in commandInfo.CommandResultDictionary.Values)
                    {
                        if (commandResultInfo.CommandResult == BXCommandResultType.Response)
                        {
                            IBXSaleDeliveryService service = commandResultInfo.Result as IBXSaleDeliveryService;
                            if (service != null)
                                lst.Add(service);
                        }
                    }

                    // An empty result is cached too, so the command is never sent again in this
                    // process.
                    persistentServiceLst = lst;
                    return (persistentServiceLst);
                }
            }
        }

        #endregion
    }
}
