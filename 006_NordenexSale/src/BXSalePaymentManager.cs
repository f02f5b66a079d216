/*
 * Coordinates payment handling for sale orders. It looks up the payment system config for an
 * order, keeps a lazily built list of payment controller infos, lists the payment variants offered
 * to a customer type, and runs payment checks. A check loads the order with the fields it needs
 * and runs a check context over it. On success it stores the paid sum converted to the order's
 * currency, marks the order paid once the sum is covered, and saves the order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Web;
using System.Xml.Serialization;
using Nordenex.DataLayer;
using Nordenex.UI;

namespace Nordenex.Sale
{
  #region Static Class: BXSalePaymentManager

  public static class BXSalePaymentManager
  {
    /// <summary>
    /// Returns the single config whose payment system and customer type both match the order, or
    /// null when none does; the paging options fetch at most one row.
    /// </summary>
    public static BXSalePaymentSystemConfig GetPaymentSystemConfig(BXSaleOrder order)
    {
      if (order == null)
      {
        throw new ArgumentNullException("order");
      }

      BXSalePaymentSystemConfigCollection configs =
        BXSalePaymentSystemConfig.GetList(
          new BXFilter(
            new BXFilterItem(
              BXSalePaymentSystemConfig.Fields.PaymentSystemId,
              BXSqlFilterOperators.Equal,
              order.PaymentSystemId),
            new BXFilterItem(
              BXSalePaymentSystemConfig.Fields.CustomerTypeId,
              BXSqlFilterOperators.Equal,
              order.CustomerTypeId)),
          null,
          null,
          new BXQueryParams(new BXPagingOptions(0, 1)));

      return configs.Count > 0 ? configs[0] : null;
    }
    
    #region ControllerInfo

    /// <summary>
    /// Built once under the lock and then read without locking; volatile keeps the unlocked first
    /// check in ControllerInfos seeing a fully published list.
    /// </summary>
    private static volatile List<BXSalePaymentControllerInfo> controllerInfos = null;
    private static object controllerInfoSync = new object();

    private static List<BXSalePaymentControllerInfo> ControllerInfos
    {
      get
      {
        if (controllerInfos != null)
        {
          return controllerInfos;
        }

        lock (controllerInfoSync)
        {
          // A second check is needed because another thread may have built the list while this one
          // waited for the lock.
          if (controllerInfos != null)
          {
            return controllerInfos;
          }

          List<BXSalePaymentControllerInfo> infos = new List<BXSalePaymentControllerInfo>();
          infos.Add(new BXSberbankPaymentControllerInfo());
          infos.Add(new BXBillPaymentControllerInfo());
          infos.Add(new BXAssistPaymentControllerInfo());
          infos.Add(new BXCashPaymentControllerInfo());

          // Поиск расширений в сапмых модулях
          Nordenex.Modules.BXCommand commands = new Nordenex.Modules.BXCommand("Nordenex.Sale.OnBuildPaymentControllerInfos").Send();
          // Modules answering this command can add controller infos; results that are not Success
          // or whose Result is not a controller info are skipped. Built-in infos come first, so on
          // a duplicate type id GetControllerInfo returns the built-in one.
          foreach (Nordenex.Modules.BXCommandResult commResult in commands.CommandResultDictionary.Values)
          {
            if (commResult.CommandResult != Modules.BXCommandResultType.Success)
            {
              continue;
            }

            BXSalePaymentControllerInfo controllerInfo = commResult.Result as BXSalePaymentControllerInfo;
            if (controllerInfo == null)
            {
              continue;
            }

            infos.Add(controllerInfo);
          }

          // The list is stored in the field only after it is filled, so a reader on another
          // thread passing the unlocked check sees it complete.
          controllerInfos = infos;
          return controllerInfos;
        }
      }
    }

    /// <summary>
    /// Exact, case-sensitive match on ControllerTypeId; a null or empty id returns null without
    /// building the list.
    /// </summary>
    public static BXSalePaymentControllerInfo GetControllerInfo(string typeId)
    {
      if (string.IsNullOrEmpty(typeId))
      {
        return null;
      }

      foreach (BXSalePaymentControllerInfo controllerInfo in ControllerInfos)
      {
        if (string.Equals(controllerInfo.ControllerTypeId, typeId, StringComparison.Ordinal))
        {
          return controllerInfo;
        }
      }

      return null;
    }

    private static ReadOnlyCollection<BXSalePaymentControllerInfo> controllerInfosRO = null;

    public static IList<BXSalePaymentControllerInfo> GetControllerInfos()
    {
      // The wrapper is created without a lock, so two threads may each build one, but both wrap
      // the same list.
      return controllerInfosRO ?? (controllerInfosRO = new ReadOnlyCollection<BXSalePaymentControllerInfo>(ControllerInfos));
    }

    #endregion

    /// <summary>
    /// Adds one variant per config for the request's customer type, in ascending config Id order.
    /// The name falls back from the config name to the payment system name to the id as text; for
    /// example, a config with an empty name and no loaded payment system and PaymentSystemId 5 is
    /// offered as "5". The description is empty when the payment system is missing.
    /// </summary>
    public static void PreparePaymentVariants(BXSalePaymentContext context)
    {
      if (context == null)
      {
        throw new ArgumentNullException("context");
      }

      BXFilter filter = new BXFilter(
        new BXFilterItem(
          BXSalePaymentSystemConfig.Fields.CustomerTypeId,
          BXSqlFilterOperators.Equal,
          context.Request.CustomerTypeId));

      BXOrderBy orderBy = new BXOrderBy(new BXOrderByPair(BXSalePaymentSystemConfig.Fields.Id, BXOrderByDirection.Asc));

      BXSalePaymentSystemConfigCollection paymentConfigs = BXSalePaymentSystemConfig.GetList(filter, orderBy, new BXSelectAdd(BXSalePaymentSystemConfig.Fields.PaymentSystem), null);
      foreach (BXSalePaymentSystemConfig config in paymentConfigs)
      {
        string name = !String.IsNullOrEmpty(config.Name) ?
          config.Name :
          (config.PaymentSystem != null && !String.IsNullOrEmpty(config.PaymentSystem.Name)) ?
          config.PaymentSystem.Name :
          config.PaymentSystemId.ToString();

        string description = config.PaymentSystem != null ? config.PaymentSystem.Description : String.Empty;

        context.Response.AddVariant(new BXSalePaymentVariant(config.PaymentSystemId, name, description));
      }
    }
    #region Обработка проведенния платежа

    /// <summary>
    /// Создает экземпляр обработчика запроса проверки. Возвращает пустую ссылку, если не удалось найти обработчик.
    /// </summary>
    public static BXSalePaymentCheckResponse CreatePaymentCheckResponseByTagName(string xmlTagName)
    {
      if (String.IsNullOrEmpty(xmlTagName))
      {
        return null;
      }

      BXSalePaymentCheckResponse response = null;
      // Each controller info is asked in list order, and the first non-null response wins; null is
      // returned when none recognises the tag.
      foreach (BXSalePaymentControllerInfo info in ControllerInfos)
      {
        response = info.CreatePaymentCheckResponse(xmlTagName);
        if (response != null)
        {
          break;
        }
      }

      return response;
    }

    #region Check process

    public static bool IsPaymentCheckSupported(int orderId)
    {
      // Non-positive ids answer false without a query; only Id and PaymentSystemId are loaded,
      // which is all the order overload reads.
      if (orderId <= 0)
      {
        return false;
      }

      BXFilter orderFilter = new BXFilter(new BXFilterItem(BXSaleOrder.Fields.Id, BXSqlFilterOperators.Equal, orderId));
      BXSaleOrderCollection orders = BXSaleOrder.GetList(orderFilter, null, new BXSelect(BXSaleOrder.Fields.Id, BXSaleOrder.Fields.PaymentSystemId), new BXQueryParams(new BXPagingOptions(0, 1)));
      if (orders.Count <= 0)
      {
        return false;
      }

      return IsPaymentCheckSupported(orders[0]);
    }

    /// <summary>
    /// Поддерживается ли проведение платежа для заказа.
    /// </summary>
    /// <param name="order">Заказ должен быть инициализирован полями в соотвествии с полем Sale.Order.Fields.PaymentSystemId.</param>
    public static bool IsPaymentCheckSupported(BXSaleOrder order)
    {
      if (order == null)
      {
        return false;
      }

      // Unlike GetPaymentSystemConfig, this filters by payment system only, so the first matching
      // config of any customer type decides the answer.
      BXSalePaymentSystemConfigCollection configs = BXSalePaymentSystemConfig.GetList(
        new BXFilter(new BXFilterItem(BXSalePaymentSystemConfig.Fields.PaymentSystemId, BXSqlFilterOperators.Equal, order.PaymentSystemId)),
        null,
        null,
        new BXQueryParams(new BXPagingOptions(0, 1)));

      // No config, or a config without a controller info, means checking is not supported.
      if (configs.Count <= 0 || configs[0].ControllerInfo == null)
      {
        return false;
      }

      return configs[0].ControllerInfo.IsPaymentCheckSupported;
    }

    /// <summary>
    /// Обрабатывает запрос проведения платежа. Если orderId &lt;= 0, выбрасывает ArgumentException; если запись не найдена, возвращает BXSalePaymentCheckError.OrderNotFound.
    /// </summary>
    public static BXSalePaymentCheckError ProcessPaymentCheck(int orderId)
    {
      // An invalid id throws, whereas a valid id with no order returns OrderNotFound.
      if (orderId <= 0)
      {
        throw new ArgumentException("Is not defined", "orderId");
      }

      BXFilter orderFilter = new BXFilter(new BXFilterItem(BXSaleOrder.Fields.Id, BXSqlFilterOperators.Equal, orderId));
      // These selected fields are exactly the ones the order overload and the check context are
      // expected to use.
      BXSaleOrderCollection orders = BXSaleOrder.GetList(orderFilter,
        null,
        new BXSelect(
          BXSaleOrder.Fields.Id,
          BXSaleOrder.Fields.Sum,
          BXSaleOrder.Fields.SumPaid,
          BXSaleOrder.Fields.CurrencyId,
          BXSaleOrder.Fields.Paid,
          BXSaleOrder.Fields.PaymentSystemId,
          BXSaleOrder.Fields.PaymentSystemResponseXml
        ),
        new BXQueryParams(new BXPagingOptions(0, 1)));

      if (orders.Count <= 0)
      {
        return BXSalePaymentCheckError.OrderNotFound;
      }

      return ProcessPaymentCheck(orders[0]);
    }

    /// <summary>
    /// Обарбатывает платеж и вносит необходиме изменения в заказ.
    /// </summary>
    /// <param name="order">Заказ должен быть ицинициализирован всеми полями, указанными в запросе Order.Fields.Id, Sum, SumPaid, CurrencyId, Paid, PaymentSystemId, PaymentSystemResponseXml).</param>
    public static BXSalePaymentCheckError ProcessPaymentCheck(BXSaleOrder order)
    {
      // A null order is reported as OrderNotFound rather than throwing.
      if (order == null)
      {
        return BXSalePaymentCheckError.OrderNotFound;
      }

      BXSalePaymentCheckContext context = new BXSalePaymentCheckContext(order);
      context.ProcessRequest();

      if (context.Error == BXSalePaymentCheckError.None)
      {
        // SumPaid is replaced by the converted response sum, not added to. For example, with Sum
        // 100, a converted 100 sets Paid and clears PaidEmployeeId. A converted 60 only records
        // SumPaid 60 and leaves Paid unchanged.
        decimal sum = context.Response.Currency.ConvertMoney(context.Response.Sum, order.Currency.Id);
        order.SumPaid = sum;
        if (order.SumPaid >= order.Sum)
        {
          order.Paid = true;
          order.PaidEmployeeId = 0;
        }
        order.PaymentSystemResponse = context.Response;
        // Only a successful check saves the order; on any error the order is left unsaved and the
        // error is returned.
        order.Save();
      }

      return context.Error;
    }

    #endregion

    #endregion
  }

  #endregion
}
