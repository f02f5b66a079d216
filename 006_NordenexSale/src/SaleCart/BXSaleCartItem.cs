using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.Sale.SaleCart
{
  /// <summary>
  /// Содержит описание строки корзины.
  /// </summary>
  public class BXSaleCartItem : BXEntity<BXSaleCartItem, BXSaleCartItemCollection, BXSaleCartItem.Scheme>
  {
    public class Scheme : BXScheme<Scheme>
    {
      static Scheme()
      {
        // Table b_SaleCartItem; the aliases "SC" and "S" below are used for the joins to the cart
        // and site tables.
        SetTable("b_SaleCartItem", "SaleCartItem");

        AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
        AddField("CartId", new BXTableField("CartId", SqlDbType.Int, false));
        // ElementId and ElementCode are both nullable, so a line may identify its item by either
        // one.
        AddField("ElementId", new BXTableField("ElementId", SqlDbType.Int, true, 0));
        AddField("ElementCode", new BXTableField("ElementCode", SqlDbType.NVarChar, 50, true));
        AddField("IsPutAside", new BXTableField("IsPutAside", SqlDbType.Bit, false, 0));
        AddField("NotifyWhenInStock", new BXTableField("NotifyWhenInStock", SqlDbType.Bit, false, 0));
        AddField("Quantity", new BXTableField("Quantity", SqlDbType.Int, false, 0));
        AddField("DetailUrl", new BXTableField("DetailUrl", SqlDbType.NVarChar, false));
        AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
        AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
        AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
        // Navigation fields join on CartId and SiteId; they are populated only when selected and
        // cached in the entity's values.
        AddField("Cart", new BXSchemeField("Cart", typeof(BXSaleCart), new BXSchemeFieldBase.BXAssignField(SelectField("CartId"), "Id", "SC", false)));
        AddField("Site", new BXSchemeField("Site", typeof(BXSite), new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "S", false)));
      }

      #region Одиночные поля

      public BXSchemeFieldBase Id { get { return GetField("Id"); } }

      public BXSchemeFieldBase CartId { get { return GetField("CartId"); } }

      public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }

      public BXSchemeFieldBase ElementId { get { return GetField("ElementId"); } }

      public BXSchemeFieldBase ElementCode { get { return GetField("ElementCode"); } }

      public BXSchemeFieldBase IsPutAside { get { return GetField("IsPutAside"); } }

      public BXSchemeFieldBase NotifyWhenInStock { get { return GetField("NotifyWhenInStock"); } }

      public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }

      public BXSchemeFieldBase LastUpdatedUtc { get { return GetField("LastUpdatedUtc"); } }

      public BXSchemeFieldBase Quantity { get { return GetField("Quantity"); } }

      public BXSchemeFieldBase DetailUrl { get { return GetField("DetailUrl"); } }

      #endregion


      #region Навигационные свойства

      public BXSaleCart.Scheme Cart { get { return (BXSaleCart.Scheme)((BXSchemeField)GetField("Cart")).Scheme; } }

      public BXSite.Scheme Site
      {
        get
        {
          // Site navigation depends on the SiteId field; the check returns null rather than
          // building the joined scheme when that field is absent.
          if (SiteId == null)
          {
            return null;
          }

          return (BXSite.Scheme)((BXSchemeField)GetField("Site")).Scheme;
        }
      }

      #endregion
    }


    #region Геттеры и сеттеры

    /// <summary>
    /// Возвращает или задает значение, указывающее Id строки корзины.
    /// </summary>
    public int Id
    {
      get { return GetValue<int>("Id"); }
      set { SetValue("Id", value); }
    }

    /// <summary>
    /// Возвращает или задает значение, указывающее Id корзины покупателя.
    /// </summary>
    public int CartId
    {
      get { return GetValue<int>("CartId"); }
      set
      {
        SetValue("CartId", value);
        // Dropping the cached joined cart makes the Cart property reload it for the new CartId
        // instead of returning the old cart.
        values.Remove("Cart");
      }
    }

    /// <summary>
    /// Возвращает или задает значение, указывающее идентификатор торгового предложения в корзине сайта.
    /// </summary>
    public int ElementId
    {
      get { return GetValue<int>("ElementId"); }
      set { SetValue("ElementId", value); }
    }

    /// <summary>
    /// Возвращает или задает символьный код торгового предложения в корзине сайта.
    /// </summary>
    public string ElementCode
    {
      get { return GetValue<string>("ElementCode"); }
      set { SetValue("ElementCode", value); }
    }

    /// <summary>
    /// Возвращает или задает значение указывающее, что покупателя нужно уведомить о поступлении товара.
    /// </summary>
    public bool NotifyWhenInStock
    {
      get { return GetValue<bool>("NotifyWhenInStock"); }
      set { SetValue("NotifyWhenInStock", value); }
    }

    /// <summary>
    /// Возвращает или задает значение указывающее, что товар отложен.
    /// </summary>
    public bool IsPutAside
    {
      get { return GetValue<bool>("IsPutAside"); }
      set { SetValue("IsPutAside", value); }
    }

    /// <summary>
    /// Возвращает количество товара в корзине.
    /// </summary>
    public int Quantity
    {
      get { return GetValue<int>("Quantity"); }
      set { SetValue("Quantity", value); }
    }

    /// <summary>
    /// Возвращает или задает ссылку на детальную страницу элемента каталога.
    /// </summary>
    public string DetailUrl
    {
      get { return GetValue<string>("DetailUrl"); }
      set { SetValue("DetailUrl", value); }
    }

    /// <summary>
    /// Время создания позиции корзины в формате UTC.
    /// </summary>
    public DateTime CreatedUtc
    {
      get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
      private set { SetValue("CreatedUtc", value); }
    }

    /// <summary>
    /// Возвращает или задает время создания позиции корзины.
    /// </summary>
    public DateTime Created
    {
      get
      {
        // Stored in UTC; the local-time view converts on every read, and the setter converts back,
        // so an Unspecified kind is treated as local.
        return GetDateTime("CreatedUtc", DateTimeKind.Utc).ToLocalTime();
      }

      set
      {
        SetValue("CreatedUtc", value.ToUniversalTime());
      }
    }

    /// <summary>
    /// Время последнего обновления позиции корзины в формате UTC.
    /// </summary>
    public DateTime LastUpdatedUtc
    {
      get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
      private set { SetValue("LastUpdatedUtc", value); }
    }

    /// <summary>
    /// Возвращает или задает время последнего обновления позиции корзины.
    /// </summary>
    public DateTime LastUpdated
    {
      get
      {
        return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc).ToLocalTime();
      }

      set
      {
        SetValue("LastUpdatedUtc", value.ToUniversalTime());
      }
    }

    /// <summary>
    /// Возвращает или задает идентификатор сайта, к которому привязана строка корзины.
    /// </summary>
    public string SiteId
    {
      get { return GetValue<string>("SiteId"); }
      set
      {
        // The cached site is dropped before the new id is set so Site does not return the previous
        // site.
        Values.Remove("Site");
        SetValue("SiteId", value);
      }
    }

    #endregion


    #region Навигационные геттеры

    /// <summary>
    /// Возвращает ссылку на сайт, к которой привязана корзина.
    /// </summary>
    public BXSite Site
    {
      get { return GetJoinedEntity<BXSite, BXSiteCollection, BXSite.Scheme>("Site", "Site", "SiteId"); }
    }

    /// <summary>
    /// Возвращает ссылку на корзину в которой хранится позиция.
    /// </summary>
    public BXSaleCart Cart
    {
      get { return GetJoinedEntity<BXSaleCart, BXSaleCartCollection, BXSaleCart.Scheme>("Cart", "Cart", "CartId"); }
    }

    #endregion


    /// <summary>
    /// Возвращает идентификатор модуля владеющего кэшируемым элементом.
    /// </summary>
    public override string ModuleId
    {
      get { return BXSaleModuleConfiguration.Id; }
    }

    /// <summary>
    /// Возвращает тип сущности, к которой принадлежит пользовательское поле.
    /// </summary>
    public override string EntityId
    {
      get { return BXSaleModuleConfiguration.SaleCartItemId; }
    }

    /// <summary>
    /// Возвращает ключ по которому записываются значения пользовательских полей данной сущности.
    /// </summary>
    protected override string CustomFieldsKey
    {
      get { return BXSaleModuleConfiguration.SaleCartItemId; }
    }

    /// <summary>
    /// Возвращает ключ по которому записываются значения пользовательских полей данной сущности с указанными параметрами.
    /// </summary>
    /// <param name="id">Идентификатор цели связи пользовательских полей с сущностью.</param>
    /// <returns>Ключ.</returns>
    protected override string GetCustomFieldsKeyInternal(string id)
    {
      // The id is ignored; all cart lines share one custom-field key.
      return BXSaleModuleConfiguration.SaleCartItemId;
    }


    protected override BXModifyStatus VerifyEntry()
    {
      // Timestamps are set on every save: LastUpdatedUtc always, and CreatedUtc only for a new
      // row, reusing the same value so both are equal on insert. Any values assigned before saving
      // are overwritten.
      LastUpdatedUtc = DateTime.UtcNow;

      if (this.IsNew)
      {
        CreatedUtc = this.LastUpdatedUtc;
      }

      return base.VerifyEntry();
    }
  }
}
