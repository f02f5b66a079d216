/*
 * Picks, for a cart, the set of per-item discounts with the largest total plus at most one fixed
 * whole-cart discount. Active discounts are loaded into a shared static list on the first lookup,
 * or after FlushCache clears it. Each stored discount has its condition strings compiled into
 * delegates. FindSuitableDiscounts narrows that list by date, site, role and coupon, then
 * evaluates the compiled conditions against the cart and each product. It expands the remaining
 * per-item discounts into one candidate per unit, searches for the best combination, and groups
 * the result by item Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Nordenex.Catalog;
using Nordenex.DataLayer;
using Nordenex.Currency;

using Nordenex.Sale.SaleCart;

namespace Nordenex.Sale
{
  public static class BXSaleDiscountManager
  { 
    static object lockObj = new object();
    /// <summary>
    /// Shared cache of active discounts. Null means not loaded, and the next FindSuitableDiscounts
    /// call reloads it.
    /// </summary>
    static List<BXSaleDiscountInfo> discounts = null;

    static void RefreshDiscounts()
    {
      lock (lockObj)
      {
        // Filled first and assigned afterwards, so a reader never sees a half-built list.
        List<BXSaleDiscountInfo> refreshed = new List<BXSaleDiscountInfo>();

        // Only discounts flagged active are loaded. An empty Filter or FilterApply string becomes
        // a null delegate, which later checks treat as "always matches".
        var list = BXSaleDiscount.GetList(new BXFilter(new BXFilterItem(BXSaleDiscount.Fields.Active, BXSqlFilterOperators.Equal, true)), null);
        foreach (var i in list)
        {
          refreshed.Add(new BXSaleDiscountInfo()
          {
            Discount = i,
            CheckDiscount = (i.Filter.Length > 0) ? BXDiscountFilterParser.GetDelegateFromString(i.Filter) : null,
            CheckDiscountTarget = (i.FilterApply.Length > 0) ? BXDiscountFilterParser.GetDelegateFromString(i.FilterApply) : null
          });
        }
        discounts = refreshed;
      }
    }

    public static void FlushCache()
    {
      discounts = null;
    }

    /// <summary>
    /// Returns the discount for one unit of the item, in the item's currency. A MaxSum of zero or
    /// less means no cap.
    /// </summary>
    static decimal CalculateDiscountValue(BXSaleDiscount discount, BXDiscountItem item)
    {
      decimal val = 0;
      decimal maxSum = (discount.MaxSum > 0) ? BXCurrency.ConvertMoney(discount.MaxSum, discount.CurrencyId, item.CurrencyId) : 0;

      if (discount.Type == BXSaleDiscountType.PercentFromProductPrice)
      {
        // Values above 100 are clamped on the discount object itself, so the cached discount keeps
        // the clamped value.
        if (discount.Value > 100)
          discount.Value = 100;

        // Example: price 2000 at 15% gives 300; with MaxSum 250 (after conversion), 250 is
        // returned.
        val = (item.Price * discount.Value) / 100;
        if ((val > maxSum) && (maxSum > 0))
          val = maxSum;
      }
      else
      {
        // The fixed amount is capped by the raw MaxSum in the discount's own currency, then
        // converted once to the item currency.
        val = BXCurrency.ConvertMoney((discount.Value > discount.MaxSum && discount.MaxSum > 0) ? discount.MaxSum : discount.Value, discount.CurrencyId, item.CurrencyId);
      }

      return val;
    }


    public static BXSaleDiscountFindResult FindSuitableDiscounts(BXSaleFindDiscountInfo info)
    {
      if (discounts == null)
        RefreshDiscounts();

      BXSaleDiscountFindResult result = new BXSaleDiscountFindResult();
      // Keeps discounts for the requested site whose start has passed and whose end date, pushed
      // forward by one day, is still ahead. A MinValue UTC bound means no limit on that side.
      var resultDiscountFiltered = discounts.FindAll(x => (x.Discount.Active &&
        ((x.Discount.ActiveFromUtc == DateTime.MinValue) || (x.Discount.ActiveFrom < DateTime.Now)) &&
        ((x.Discount.ActiveToUtc == DateTime.MinValue) || ((x.Discount.ActiveTo.AddDays(1) > DateTime.Now)))) &&
          (x.Discount.SiteId == info.SiteId));
      if (resultDiscountFiltered.Count == 0)
        return result;

      // A discount with no roles applies to everyone; otherwise the user needs at least one shared
      // role.
      resultDiscountFiltered = resultDiscountFiltered.FindAll(x => (
        (x.Discount.UserRolesList.Intersect(info.RoleIds).Count() > 0) ||
        (x.Discount.UserRolesList.Count == 0)));
      if (resultDiscountFiltered.Count == 0)
        return result;


      var possibleCouponDiscounts = BXSaleDiscount.GetAvailableDiscountsForCoupons(info.Coupons);
      // Coupon-bound discounts survive only if one of the supplied coupons unlocks them.
      resultDiscountFiltered = resultDiscountFiltered.FindAll(x => 
        !x.Discount.UseCoupons || possibleCouponDiscounts.Exists(y => y.Id == x.Discount.Id));
      if (resultDiscountFiltered.Count == 0)
        return result;
      

      // The cart-level condition is evaluated once, with no sections and a single zero-price
      // product as the current product.
      var fullContext = new BXSaleDiscountContext()
      {
        Products = info.DiscountItems.ToArray(),
        SectionIds = new List<int>(),
        Product = new BXDiscountItem() { Id = 1, Price = 0, Quantity = 1 },
      };
      var discountsFull = resultDiscountFiltered.FindAll(x => ((x.CheckDiscount != null && (x.CheckDiscount(fullContext) == true)) || (x.CheckDiscount == null)));


      decimal val = 0;
      decimal maxval = -1;
      BXSaleDiscount discountWithMaxSum = null;

      // Cart total in national currency. A whole-cart fixed discount is only accepted if it does
      // not exceed this total.
      decimal sum = info.DiscountItems.Sum(x => BXCurrency.ConvertMoney(x.Price, x.CurrencyId, BXCurrency.NationalCurrencyId) * x.Quantity);

      var calcResults = new List<CalcDiscountInfo>();
      foreach (var product in info.DiscountItems)
      {
        BXSaleDiscountContext context = new BXSaleDiscountContext()
        {
          Products = info.DiscountItems.ToArray(),
          SectionIds = product.SectionIds.ToList(),
          Product = product,
        };

        // Per product, the target condition is checked with that product and its sections as
        // context.
        var list = discountsFull.FindAll(x => ((x.CheckDiscountTarget != null && (x.CheckDiscountTarget(context) == true)) || (x.CheckDiscountTarget == null)));
        if (list.Count == 0)
          continue;

        decimal dscVal = 0;
        decimal dscMax = -1;
        // Currency recorded on each candidate; unknown ids fall back to national currency.
        BXCurrency cur = BXCurrency.GetById(info.CurrencyId);
        if (cur == null)
          cur = BXCurrency.NationalCurrency;

        foreach (var disc in list)
        {
          if (disc.Discount.Type == BXSaleDiscountType.FixedSumFromWholeCart)
          {
            // global
            val = BXCurrency.ConvertMoney(disc.Discount.Value, disc.Discount.CurrencyId, BXCurrency.NationalCurrencyId);
            // Keeps the largest whole-cart discount not above the cart total, across all products.
            // For example, with a total of 500 and candidates of 100 and 600, 100 wins.
            if ((val > maxval) && (val <= sum))
            {
              maxval = val;
              discountWithMaxSum = disc.Discount;
            }
          }
          else
          {

            dscVal = CalculateDiscountValue(disc.Discount, product);
            if ((dscMax < dscVal) && (dscVal <= product.Price))
            {
              dscMax = dscVal * product.Quantity;
            }

            // Discounts larger than the unit price are dropped. Every remaining one adds one
            // candidate per unit, so a quantity of 3 with two matching discounts yields 6 entries.
            if (dscVal <= product.Price)
            {
              for (int i = 0; i < product.Quantity; i++)
                calcResults.Add(new CalcDiscountInfo() { Value = dscVal, Discount = disc.Discount, Currency = cur, Item = product, Quantity = product.Quantity });
            }
          }
        }
      }

      // Sorted descending by value, so each greedy pass below takes the largest values first.
      calcResults.Sort(delegate(CalcDiscountInfo x, CalcDiscountInfo y) { return y.Value.CompareTo(x.Value); });

      Dictionary<int, int> currentDiscountCount = new Dictionary<int, int>();
      int count = 0;

      decimal val1 = 0;
      List<CalcDiscountInfo> bestResult = null;

      // Greedy passes start at each index j in turn. An entry is accepted while its discount has
      // not reached MaxElementsCount (0 means unlimited) and its item has fewer than Quantity
      // accepted entries. Example: quantity 2, D1=10 with a limit of 1, D2=5 unlimited; the sorted
      // entries are 10,10,5,5. Pass j=0 takes 10+5=15, and so does j=1; pass j=2 takes 5+5=10.
      for (int j = 0; j < calcResults.Count; j++)
      {
        currentDiscountCount = new Dictionary<int, int>();

        Dictionary<int, int> currentCount = new Dictionary<int, int>();
        List<CalcDiscountInfo> currentVariant = new List<CalcDiscountInfo>();

        for (int i = j; i < calcResults.Count; i++)
        {
          var el = calcResults[i];

          if (!currentDiscountCount.ContainsKey(el.Discount.Id))
            currentDiscountCount.Add(el.Discount.Id, 0);
          if (!currentCount.ContainsKey(el.Item.Id))
            currentCount.Add(el.Item.Id, 0);

          if ((el.Discount.MaxElementsCount > currentDiscountCount[el.Discount.Id]) ||
            (el.Discount.MaxElementsCount == 0))
          {
            if (currentCount[el.Item.Id] < el.Quantity)
            {
              currentDiscountCount[el.Discount.Id]++;
              currentVariant.Add(new CalcDiscountInfo()
              {
                Discount = el.Discount,
                Item = el.Item,
                Value = el.Value
              });

              currentCount[el.Item.Id]++;
              count++;
            }
          }
        }

        var variantSum = currentVariant.Sum(x => x.Value);
        // Strict comparison keeps the earliest pass on ties. If every sum is 0, bestResult stays
        // null, which the val1 check below guards.
        if (variantSum > val1)
        {
          val1 = variantSum;
          bestResult = currentVariant;
        } 
      }

      currentDiscountCount = new Dictionary<int, int>();
      if (val1 > 0)
      {
        // Entries are folded per item Id. The first entry of an item is its largest value, and the
        // discounted display price is computed from that entry alone. Later entries add to Value
        // until the item's quantity count is reached.
        foreach (var el in bestResult)
        {
          if (!result.Discounts.ContainsKey(el.Item.Id))
          {
            var ls = new List<BXSaleDiscount>();
            ls.Add(el.Discount);
            result.Discounts.Add(el.Item.Id, new BXSaleDiscountFindResultInfo()
            {
                ApplyForAllOrder = false,
                ItemId = el.Item.Id,
                Value = el.Value,
                Discounts = ls,
                DiscountedPriceDisplayHtml = (BXCurrency.GetById(el.Item.CurrencyId) ?? BXCurrency.NationalCurrency).MoneyToString(el.Item.Price - el.Value)
            });

            if (currentDiscountCount.ContainsKey(el.Item.Id))
              currentDiscountCount[el.Item.Id]++;
            else
              currentDiscountCount.Add(el.Item.Id, 1);

          }
          else
          {
            if (currentDiscountCount.ContainsKey(el.Item.Id))
            {
              if (currentDiscountCount[el.Item.Id] < el.Item.Quantity)
                currentDiscountCount[el.Item.Id]++;
              else
                continue;
            }
            else
              currentDiscountCount.Add(el.Item.Id, 1);


            result.Discounts[el.Item.Id].Value += el.Value;
            result.Discounts[el.Item.Id].Discounts.Add(el.Discount);
          }
        }
      }

      if (discountWithMaxSum != null)
      {
        // The whole-cart discount is stored under key 0, flagged ApplyForAllOrder, with its value
        // in national currency.
        result.Discounts.Add(0, new BXSaleDiscountFindResultInfo()
          {
            DiscountedPriceDisplayHtml = 
              BXCurrency.NationalCurrency.MoneyToString(maxval),
            Value = maxval,
            ApplyForAllOrder = true,
            ItemId = 0,
            Type = discountWithMaxSum.Type,
            Discounts = new List<BXSaleDiscount>() { discountWithMaxSum }
          });
      }

      return result;

    }
  }

  internal class CalcDiscountInfo
  {
    public BXDiscountItem Item;
    public decimal Value { get; set; }
    public BXSaleDiscount Discount { get; set; }
    public BXCurrency Currency { get; set; }
    public int Quantity { get; set; }
  }

  internal class CalcDiscountInfoList
  {
    public int ActiveNum { get; set; }
    public List<CalcDiscountInfo> Items { get; set; }
    public int ItemId { get; set; }
  }

  public class BXSaleDiscountContext : BXDiscountContext
  {
  }

  public class BXSaleFindDiscountInfo
  {
    private List<BXSaleCartProduct> items;
    private List<BXDiscountItem> dItems;
    private List<int> roleIds;
    private List<string> coupons;

    /// <summary>
    /// roleIds and coupons are enumerated directly, so both must be non-null. Each cart product is
    /// copied into a BXDiscountItem tagged with the request currency, carrying its section ids.
    /// </summary>
    public BXSaleFindDiscountInfo(int userId, IEnumerable<int> roleIds, List<BXSaleCartProduct> items, string siteId, int currencyId, IEnumerable<string> coupons)
    {
      UserId = userId;
      this.roleIds = new List<int>();
      foreach (var roleId in roleIds)
        this.roleIds.Add(roleId);
      this.coupons = new List<string>();
      foreach (var coupon in coupons)
        this.coupons.Add(coupon);
      SiteId = siteId;
      CurrencyId = currencyId;
      if (items != null)
      {
        DiscountItems.AddRange(items.ConvertAll(input =>
        {
          var item = new BXDiscountItem()
          {
            Quantity = input.QuantityInCart,
            Price = input.Price,
            Id = input.ElementId,
            CurrencyId = currencyId,
            CatalogId = input.CatalogId
          };
          foreach (var sectionId in input.SectionIds)
            item.SectionIds.Add(sectionId);
          return item;
        }));
      }
    }

    public IList<BXSaleCartProduct> Items
    {
      // Lazily created; the constructor does not fill this list.
      get { return items ?? (items = new List<BXSaleCartProduct>()); }
    }

    public List<BXDiscountItem> DiscountItems
    {
      get { return dItems ?? (dItems = new List<BXDiscountItem>()); }
    }

    public int UserId { get; set; }

    public IEnumerable<int> RoleIds
    {
      get { return roleIds ?? (roleIds = new List<int>()); }
    }

    public IList<string> Coupons
    {
      get { return coupons ?? (coupons = new List<string>()); }
    }

    public BXDiscountItem Item { get; set; }
    public int PriceTypeId { get; set; }
    public decimal Price { get; set; }
    public int Quantity { get; set; }
    public int CurrencyId { get; set; }
    public string SiteId { get; set; }
  }

  internal class BXSaleDiscountInfo
  {
    public BXSaleDiscount Discount { get; set; }
    public CheckDiscountDelegate CheckDiscount { get; set; }
    public CheckDiscountDelegate CheckDiscountTarget { get; set; }
  }

  internal class DiscountApplyInfo
  {
    public int ItemId { get; set; }
    public int DiscountId { get; set; }
    public decimal Value { get; set; }
  }

  public class BXSaleDiscountFindResultInfo
  {
    public List<BXSaleDiscount> Discounts { get; set; }
    public string DiscountedPriceDisplayHtml { get; set; }
    public decimal Value { get; set; }

    public string DiscountDisplayHtml
    {
      get
      {
        // Value is a money amount, so every type is shown as money.
        return BXCurrency.NationalCurrency.MoneyToString(Value);
      }
    }

    public BXSaleDiscountType Type { get; set; }
    public bool ApplyForAllOrder { get; set; }
    public int ItemId { get; set; }
  }

  public class BXSaleDiscountFindResult
  {
    /// <summary>
    /// Keyed by item Id, with key 0 reserved for the whole-order discount.
    /// </summary>
    private Dictionary<int, BXSaleDiscountFindResultInfo> discounts;

    public Dictionary<int, BXSaleDiscountFindResultInfo> Discounts
    {
      get { return discounts ?? (discounts = new Dictionary<int, BXSaleDiscountFindResultInfo>()); }
    }
  }
}
