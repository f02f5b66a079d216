/*
 * Ties the store module into the core: it gets its id, name and description from
 * BXSaleModuleConfiguration, looks up localized messages, creates its installer and answers the
 * five core events named in the BXModuleAsEventListener attributes. ReceiveMessage sends each
 * event to one branch by its action name. Each branch adds one result under this type's full name:
 * a cart item resolver, admin menu items, the module name, the options control path, or an empty
 * result once mail event types are registered. The permission ids in Operations decide which admin
 * menu items the current principal sees.
 */
using System;
using System.IO;
using System.Web;
using Nordenex.Modules;
using Nordenex.Security;

namespace Nordenex.Sale
{
  /// <summary>
  /// Описывает модуль Интернет-магазин.
  /// </summary> 
  [BXModuleAsEventListener("Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", BXSaleModuleConfiguration.ConstantId)]
  [BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsSubscribe", BXSaleModuleConfiguration.ConstantId)]
  [BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", BXSaleModuleConfiguration.ConstantId)]
  [BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", BXSaleModuleConfiguration.ConstantId)]
  [BXModuleAsEventListener("Nordenex.Modules.Sale.SaleCart.ProvideResolvers", BXSaleModuleConfiguration.ConstantId)]
  public class BXSaleModule : BXModule
  {
    /// <summary>
    /// Идентификаторы разрешений модуля «Интернет-магазин».
    /// </summary>
    public static class Operations
    {
      /// <summary>Управление интернет-магазином.</summary>
      public static readonly string AdminManagement = "SaleAdminManagement";
      /// <summary>Просмотр заказа.</summary>
      public static readonly string OrderView = "SaleOrderView";
      /// <summary>Редактирование заказа.</summary>
      public static readonly string OrderManage = "SaleOrderManage";
      /// <summary>Отмена заказа.</summary>
      public static readonly string OrderCancel = "SaleOrderCancel";
      /// <summary>Подтверждение сборки заказа.</summary>
      public static readonly string OrderAllowShipping = "SaleOrderAllowShipping";
      /// <summary>Отметка оплаты.</summary>
      public static readonly string OrderPay = "SaleOrderPay";
      /// <summary>Перевод из этого статуса.</summary>
      public static readonly string OrderExitStatus = "SaleOrderExitStatus";
      /// <summary>Перевод в этот статус.</summary>
      public static readonly string OrderEnterStatus = "SaleOrderEnterStatus";
      /// <summary>Обмен (импорт-экспорт).</summary>
      public static readonly string OrderExchange = "SaleOrderExchange";


      /// <summary>
      /// Возвращает идентификаторы разрешений модуля.
      /// </summary>
      /// <returns>Массив строк.</returns>
      public static string[] GetNames()
      {
        // Lists all nine permission ids declared above, in declaration order; a new id must be
        // added here by hand or it is left out of this list.
        return new string[] { AdminManagement, OrderView, OrderManage, OrderCancel, OrderAllowShipping, OrderPay, OrderExitStatus, OrderEnterStatus, OrderExchange };
      }

      /// <summary>
      /// Возвращает разрешения применимые к статусам.
      /// </summary>
      /// <returns>Массив строк.</returns>
      public static string[] GetStatusOperationNames()
      {
        // Seven of the nine ids; AdminManagement and OrderExchange are left out because they are
        // module-wide rather than tied to an order status.
        return new string[] {OrderView, OrderManage, OrderCancel, OrderAllowShipping, OrderPay, OrderExitStatus, OrderEnterStatus };
      }
    }


    /// <summary>
    /// Возвращает идентификатор модуля.
    /// </summary>  
    public override string ModuleId
    {
      // All three identity properties read BXSaleModuleConfiguration, so this class keeps no state
      // of its own.
      get { return BXSaleModuleConfiguration.Id; }
    }

    /// <summary>
    /// Локализованное имя модуля.
    /// </summary>
    public override string Name
    {
      get { return BXSaleModuleConfiguration.Name; }
    }

    /// <summary>
    /// Локализованное описание модуля.
    /// </summary>
    public override string Description
    {
      get { return BXSaleModuleConfiguration.Description; }
    }

    /// <summary>
    /// Локализованный текст сообщения по его идентификатору.
    /// </summary>
    /// <param name="key">Идентификатор сообщения.</param>
    public static string GetMessage(string key)
    {
      // All GetMessage overloads end up in the three-argument version; a null file means the
      // module-level message set is used.
      return GetMessage(null, key, false);
    }

    /// <summary>
    /// Локализованный текст сообщения по его идентификатору.
    /// </summary>
    /// <param name="key">Идентификатор сообщения.</param>
    /// <param name="encode">Признак кодирования HTML-спецсимволов в сообщении.</param>
    public static string GetMessage(string key, bool encode)
    {
      return GetMessage(null, key, encode);
    }

    /// <summary>
    /// Локализованный текст сообщения из файла по его идентификатору.
    /// </summary>
    /// <param name="file">Имя файла с сообщениями относительно пути модуля.</param>
    /// <param name="key">Идентификатор сообщения.</param>
    public static string GetMessage(string file, string key)
    {
      return GetMessage(file, key, false);
    }

    /// <summary>
    /// Локализованный текст сообщения из файла по его идентификатору.
    /// </summary>
    /// <param name="file">Имя файла с сообщениями относительно пути модуля.</param>
    /// <param name="key">Идентификатор сообщения.</param>
    /// <param name="encode">Признак кодирования HTML-спецсимволов в сообщении.</param>
    public static string GetMessage(string file, string key, bool encode)
    {
      // An empty key is rejected the same way as a null key, and the exception is
      // ArgumentNullException in both cases.
      if (String.IsNullOrEmpty(key))
      {
        throw new ArgumentNullException("key");
      }

      // A null or empty file reads module messages by module id; otherwise the file is joined to
      // BXSaleModuleConfiguration.Path as it stands, with no separator added, so the caller must
      // pass the right relative form.
      string message = String.IsNullOrEmpty(file)
        ? Services.BXLoc.GetModuleMessage(BXSaleModuleConfiguration.Id, key)
        : Services.BXLoc.GetMessage(BXSaleModuleConfiguration.Path + file, key);

      // Encoding is applied after lookup, so a message with "<b>" comes back as "&lt;b&gt;" when
      // encode is true and unchanged when it is false.
      if (encode)
      {
        message = HttpUtility.HtmlEncode(message);
      }

      return message;
    }

    /// <summary>
    /// The installer receives this module instance.
    /// </summary>
    public override BXModuleInstaller GetInstaller()
    {
      return new BXSaleModuleInstaller(this);
    }

    /// <summary>
    /// Обработка событий получаемых от ядра системы.
    /// </summary>
    /// <param name="command">Инкапсуляция параметров обрабатываемого события.</param>
    public override void ReceiveMessage(BXCommand command)
    {
      // Action names are matched ignoring case; an action that none of the branches matches is
      // ignored and adds no result to the command.
      if (String.Equals(command.Action, "Nordenex.Modules.Sale.SaleCart.ProvideResolvers", StringComparison.OrdinalIgnoreCase))
      {
        // A new resolver instance is created for every ProvideResolvers event and returned as the
        // command result.
        command.AddCommandResult(GetType().FullName,
          new BXCommandResult(
            BXCommandResultType.Return,
            new SaleCart.BXCatalogSaleCartItemResolver()
          )
        );
      }
      else if (String.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", StringComparison.OrdinalIgnoreCase))
      {
        // The menu is built fresh for each event, so it reflects the principal current at that
        // moment.
        command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Return, GetAdminMenu()));
      }
      else if (String.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsSubscribe", StringComparison.OrdinalIgnoreCase))
      {
        // Subscribing to global options answers with the localized module name.
        command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Return, Name));
      }
      else if (String.Equals(command.Action, "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", StringComparison.OrdinalIgnoreCase))
      {
        // Registration and its result both happen inside CreateEventTypes, so this branch adds
        // nothing itself.
        CreateEventTypes(command);
      }
      else if (String.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsEdit", StringComparison.OrdinalIgnoreCase))
      {
        // The options editor is returned as a virtual path to a user control.
        command.AddCommandResult(
          GetType().FullName, 
          new BXCommandResult(BXCommandResultType.Return, "~\\nordenex\\modules\\sale\\Options.ascx")
        );
      }
    }

    /// <summary>
    /// Создание почтовых событий.
    /// </summary>
    /// <param name="command"></param>
    private void CreateEventTypes(BXCommand command)
    {
      // For each id a type is registered with localization keys "EventType.{id}.Name" and
      // ".Description" and one event named "Nordenex.Sale.{id}"; for id X the event is
      // "Nordenex.Sale.X", so message files and event raisers must use those exact forms.
      string[] eventTypeIds = BXSaleModuleConfiguration.GetEventTypes();

      // Each id from configuration is registered once per event; an empty array registers nothing,
      // but the result below is still added.
      foreach (string eventTypeId in eventTypeIds)
      {
        BXMailEventTypeManager.Register(new BXMailEventType(eventTypeId)
        {
          ModuleId = BXSaleModuleConfiguration.Id,
          NameLid = "EventType." + eventTypeId + ".Name",
          DescriptionLid = "EventType." + eventTypeId + ".Description",
          Events = 
            { 
              "Nordenex.Sale." + eventTypeId 
            }
        });
      }

      // The result carries no value and only marks that the module handled the event.
      command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Return));
    }

    /// <summary>
    /// Добавление элементов в административное меню.
    /// </summary>
    /// <returns>Элементы меню.</returns>
    private BXAdminMenuItemCollection GetAdminMenu()
    {
      // The collection starts empty, so a principal with neither permission gets an empty menu
      // rather than null.
      BXAdminMenuItemCollection items = new BXAdminMenuItemCollection();

      // Orders show if the principal has OrderView outright, or has it for at least one external
      // id, so a user limited to some ids still reaches the order list.
      if (BXPrincipal.Current.IsCanOperate(Operations.OrderView) || (BXPrincipal.Current.GetOperatableExternalIds(new [] { Operations.OrderView }).Length > 0))
      {
        items.Add(new BXAdminMenuItem(
          "menu_sale_orders",
          GetMessage("AdminMenuItem.Orders", false),
          "/nordenex/admin/SaleOrderList.aspx",
          "global_menu_store",
          new [] { "/nordenex/admin/SaleOrderView.aspx", "/nordenex/admin/SaleOrderEdit.aspx" }, 
          10
        )
        {
          Icon = "sale_orders_menu_icon",
          PageIcon = "sale_orders_page_icon"
        });
      }

      // Every settings item below depends only on AdminManagement; OrderView alone does not show
      // any of them.
      if (BXPrincipal.Current.IsCanOperate(Operations.AdminManagement))
      {
        // This item's id, "menu_sale_settings", is the parent id used by the settings items below
        // it, so renaming it would leave those items without their parent.
        items.Add(new BXAdminMenuItem(
          "menu_sale_settings",
          GetMessage("AdminMenuItem.Settings", false),
          "/nordenex/admin/SaleSettingsIndex.aspx",
          "global_menu_store",
          null,
          200)
        {
          Icon = "sale_settings_menu_icon",
          PageIcon = "sale_settings_page_icon"
        });
        // The string arrays passed to these items list each one's related edit pages.
        items.Add(new BXAdminMenuItem(
          "menu_sale_settings_order_fields",
          GetMessage("AdminMenuItem.OrderProperties", false),
          "/nordenex/admin/SaleOrderFieldList.aspx",
          "menu_sale_settings",
          new [] { "/nordenex/admin/SaleOrderFieldEdit.aspx" },
          100
        ));
        // Kept in a variable, but it is still added to the collection like the other items; its id
        // "menu_sale_delivery" is the parent of the two delivery items that follow.
        var deliveriesMenuItem = new BXAdminMenuItem(
          "menu_sale_delivery",
          GetMessage("AdminMenuItem.DeliveryServices", false),
          "/nordenex/admin/SaleDeliveryIndex.aspx",
          "menu_sale_settings",
          null,
          100
        );
        items.Add(deliveriesMenuItem);
        // Parented to "menu_sale_delivery", so it sits one level below the delivery item and two
        // below settings.
        items.Add(new BXAdminMenuItem(
          "menu_sale_custom_delivery",
          GetMessage("AdminMenuItem.CustomizableDeliveryServices", false),
          "/nordenex/admin/SaleCustomDeliveryList.aspx",
          "menu_sale_delivery",
          new [] { "/nordenex/admin/SaleCustomDeliveryEdit.aspx" },
          90
        ));
        items.Add(new BXAdminMenuItem(
          "menu_sale_delivery_handlers",
          GetMessage("AdminMenuItem.AutomaticDeliveryServices", false),
          "/nordenex/admin/SaleDeliveryHandlerList.aspx",
          "menu_sale_delivery",
          new [] { "/nordenex/admin/SaleDeliveryHandlerEdit.aspx" },
          100
        ));
        // Back on the settings parent; the payment, customer type, status, discount and coupon
        // items below all hang directly from "menu_sale_settings".
        items.Add(new BXAdminMenuItem(
          "menu_sale_payment_systems",
          GetMessage("AdminMenuItem.PaymentSystems", false),
          "/nordenex/admin/SalePaymentSystemList.aspx",
          "menu_sale_settings",
          new [] { "/nordenex/admin/SalePaymentSystemEdit.aspx" },
          110
        ));
        items.Add(new BXAdminMenuItem(
          "menu_sale_settings_customer_types",
          GetMessage("AdminMenuItem.CustomerTypes", false),
          "/nordenex/admin/SaleCustomerTypeList.aspx",
          "menu_sale_settings",
          new [] { "/nordenex/admin/SaleCustomerTypeEdit.aspx" },
          120
        ));
        items.Add(new BXAdminMenuItem(
          "menu_sale_settings_order_statuses",
          GetMessage("AdminMenuItem.OrderStatusList", false),
          "/nordenex/admin/SaleOrderStatusList.aspx",
          "menu_sale_settings",
          new [] { "/nordenex/admin/SaleOrderStatusEdit.aspx" },
          130
        ));
        items.Add(new BXAdminMenuItem(
          "menu_sale_discount_list",
          GetMessage("AdminMenuItem.SaleDiscountListTitle", false),
          "/nordenex/admin/SaleDiscountList.aspx",
          "menu_sale_settings",
          new [] { "/nordenex/admin/SaleDiscountEdit.aspx" },
          140
        ));
        items.Add(new BXAdminMenuItem(
          "menu_sale_coupon_list",
          GetMessage("AdminMenuItem.SaleDiscountCouponListTitle", false),
          "/nordenex/admin/SaleDiscountCouponList.aspx",
          "menu_sale_settings",
          new [] { "/nordenex/admin/SaleDiscountCouponEdit.aspx" },
          150
        ));
      }
      // Items are returned flat; the hierarchy lives only in the parent id strings passed to each
      // constructor.
      return items;
    }
  }
}
