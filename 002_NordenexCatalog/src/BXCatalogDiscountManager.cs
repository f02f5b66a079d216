/*
 * Picks the single best catalog discount for an item, a user and a price type. Active discounts
 * are loaded once into a static cache, each paired with a delegate built from its filter string.
 * FlushCache clears the cache, so the next FindSuitableDiscount call reloads it.
 * FindSuitableDiscount narrows the cached list step by step: by date window and site, by user
 * roles, by price type, then by the filter delegate run against a context built from the item. It
 * returns null as soon as a step leaves nothing. Among the discounts that remain, it converts each
 * value into the requested currency and keeps the largest one that does not exceed the price.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Nordenex.Currency;
using Nordenex.DataLayer;
using System.Linq;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Модель скидки, используемая для отбора подходящей скидки.
	/// </summary>
	internal class BXCatalogDiscountInfo
	{
		public BXCatalogDiscountInfo()
		{ }

		/// <summary>
		/// Скидка.
		/// </summary>
		public BXCatalogDiscount Discount { get; set; }

		/// <summary>
		/// Функция для проверки условий скидки для товара.
		/// </summary>
		public CheckDiscountDelegate CheckDiscount { get; set; }
	}

	/// <summary>
	/// This is the input to FindSuitableDiscount. The constructor copies the role and section
	/// sequences into its own lists, so later changes to the caller's collections do not reach it.
	/// </summary>
	public class BXCatalogFindDiscountInfo
	{
		public BXCatalogFindDiscountInfo(int userId, IEnumerable<int> roleIds, BXCatalogItem item,
											int priceTypeId, decimal price, int quantity,
											IEnumerable<int> sectionIds,
											string siteId, int currencyId)
		{
			this.UserId = userId;

			this.roleIds = new List<int>();
			foreach (int roleId in roleIds)
				this.roleIds.Add(roleId);

			this.coupons = new List<string>();
			foreach (string coupon in coupons)
				this.coupons.Add(coupon);

			this.sectionIds = new List<int>();
			foreach (int sectionId in sectionIds)
				this.sectionIds.Add(sectionId);

			this.Item = item;
			this.PriceTypeId = priceTypeId;
			this.Price = price;
			this.Quantity = quantity;
			this.SiteId = siteId;
			this.CurrencyId = currencyId;
		}

		public int UserId { get; set; }

		private List<int> roleIds;
		/// <summary>
		/// An empty list is created on first read if the field is null, so callers never get null.
		/// </summary>
		public IEnumerable<int> RoleIds { get { return roleIds = roleIds ?? new List<int>(); } }

		private List<string> coupons;
		public IList<string> Coupons { get { return coupons = coupons ?? new List<string>(); } }

		public BXCatalogItem Item { get; set; }

		public int PriceTypeId { get; set; }

		public decimal Price { get; set; }

		public int Quantity { get; set; }

		public int CurrencyId { get; set; }

		private List<int> sectionIds;
		public IList<int> SectionIds { get { return sectionIds = sectionIds ?? new List<int>(); } }

		public string SiteId { get; set; }
	}


	/// <summary>
	/// Найденная наиболее подходящая скидка.
	/// </summary>
	public class BXCatalogDiscountFindResult
	{
		/// <summary>
		/// Подходящая скидка.
		/// </summary>
		public BXCatalogDiscount Discount { get; set; }

		/// <summary>
		/// Значение скидки в пересчитанное в выбранную валюту.
		/// </summary>
		public decimal Value { get; set; }

		/// <summary>
		/// Цена продукта со скидкой в выбранной валюте.
		/// </summary>
		public String DiscountedPriceDisplayHtml { get; set; }
	}

	public static class BXCatalogDiscountManager
	{
        /// <summary>
        /// Holds the cached discounts, with null meaning not loaded yet. RefreshDiscounts assigns a
        /// new list instead of changing the old one, so a reader that already holds the old
        /// reference keeps filtering a consistent snapshot.
        /// </summary>
        private static List<BXCatalogDiscountInfo> discounts;
		private static object lockObj = new Object();

		private static void RefreshDiscounts()
		{
			// RefreshDiscounts is also called while FindSuitableDiscount already holds lockObj. C#
			// lock is reentrant for the same thread, so the nested lock does not block.
			lock (lockObj)
			{
				List<BXCatalogDiscountInfo> list = new List<BXCatalogDiscountInfo>();

				var items = BXCatalogDiscount.GetList(new BXFilter(new BXFilterItem(BXCatalogDiscount.Fields.Active, BXSqlFilterOperators.Equal, true)), null);
				foreach (var item in items)
				{
					// An empty filter string gets a null delegate, and the filter step later
					// treats that as matching every item.
					list.Add(new BXCatalogDiscountInfo { Discount = item, CheckDiscount = (item.Filter.Length > 0 ? BXDiscountFilterParser.GetDelegateFromString(item.Filter) : null) });
				}
				discounts = list;
			}
		}

		/// <summary>
		/// Cбросить кэш скидок.
		/// </summary>
		public static void FlushCache()
		{
			lock (lockObj)
			{
				// This only drops the cached list; the reload happens lazily on the next
				// FindSuitableDiscount call.
				discounts = null;
			}
		}

		private static decimal CalculateDiscountValue(BXCatalogDiscount discount, BXCatalogFindDiscountInfo info)
		{
			decimal discountValue = 0;
			// A MaxSum of zero or less means there is no cap. A positive cap is converted from the
			// discount's currency into the requested currency.
			decimal maxDiscountVal = discount.MaxSum > 0 ?
				BXCurrency.ConvertMoney(discount.MaxSum, discount.CurrencyId, info.CurrencyId) : 0;

			if (discount.IsPercent)
			{
				// For example, a price of 200 with a 15 percent discount gives 30. If the cap
				// converts to 25, the result becomes 25.
				discountValue = (info.Price * discount.Value) / 100;
				if (discountValue > maxDiscountVal && maxDiscountVal > 0)
					discountValue = maxDiscountVal;
			}
			else
			{
				// For a fixed discount, the cap is compared in the discount's own currency before
				// conversion. For example, a value of 50 with a MaxSum of 40 converts 40.
				discountValue = BXCurrency.ConvertMoney(
					discount.Value > discount.MaxSum && discount.MaxSum > 0 ? discount.MaxSum : discount.Value,
					discount.CurrencyId, info.CurrencyId
				);
			}

			return discountValue;
		}

		/// <summary>
		/// Выбрать наиболее подходящую скидку для данного товара в контексте данного пользователя.
		/// </summary>
		public static BXCatalogDiscountFindResult FindSuitableDiscount(BXCatalogFindDiscountInfo info)
		{
			// This is double-checked loading: the field is read without the lock, then checked
			// again inside it, so only one thread performs the reload.
			List<BXCatalogDiscountInfo> current = discounts;
			if (current == null)
			{
				lock (lockObj)
				{
					if (discounts == null)
						RefreshDiscounts();
					current = discounts;
				}
			}

			List<BXCatalogDiscountInfo> discountsByActivity = current.FindAll(
				delegate(BXCatalogDiscountInfo x)
				{
					// An ActiveFromUtc or ActiveToUtc equal to MinValue means that bound is not
					// set. The end bound is moved one day past ActiveTo before comparing, and the
					// site must match exactly.
					return (x.Discount.Active &&
					(x.Discount.ActiveFromUtc == DateTime.MinValue || x.Discount.ActiveFrom < DateTime.Now) &&
					(x.Discount.ActiveToUtc == DateTime.MinValue || x.Discount.ActiveTo.AddDays(1) > DateTime.Now) &&
					(x.Discount.SiteId == info.SiteId)
					);
				});
			if (discountsByActivity.Count == 0)
				return null;

			List<BXCatalogDiscountInfo> discountsByUserRoles = discountsByActivity.FindAll(
				delegate(BXCatalogDiscountInfo x)
				{
					// A discount with no roles applies to everyone; otherwise the user must share
					// at least one role with it.
					return (x.Discount.UserRolesList.Intersect(info.RoleIds).Count() > 0 ||
					x.Discount.UserRolesList.Count == 0);
				});
			if (discountsByUserRoles.Count == 0)
				return null;

			List<BXCatalogDiscountInfo> discountsByPriceType = discountsByUserRoles.FindAll(
				delegate(BXCatalogDiscountInfo x)
				{
					// This uses the same rule for price types: an empty list accepts any price
					// type.
					return (x.Discount.PriceTypesList.Exists(delegate(int y) { return y == info.PriceTypeId; })) ||
					x.Discount.PriceTypesList.Count == 0;
				});
			if (discountsByPriceType.Count == 0)
				return null;
				
			BXCatalogDiscount targetDiscount = null;

			// The context is built once and passed to every filter delegate. It carries the price
			// from info, not a price stored on the item.
			BXCatalogDiscountContext context = new BXCatalogDiscountContext()
			{
				Product = ConvertToDiscountItem(info.Item, info.Price),
				SectionIds = info.SectionIds.ToList()
			};

			List<BXCatalogDiscountInfo> discountsByFilter = discountsByPriceType.FindAll(
				delegate(BXCatalogDiscountInfo x)
				{
					// This is the same as "no delegate, or the delegate accepts the context".
					return (x.CheckDiscount != null && x.CheckDiscount(context) ||
						x.CheckDiscount == null);
				});
			if (discountsByFilter.Count == 0)
				return null;

			decimal discountValue = 0;
			// Starting at -1 lets a discount worth exactly 0 still be chosen when nothing larger
			// fits.
			decimal targetDiscountValue = -1;

			// This currency only formats the discounted price. It falls back to the national
			// currency when the id does not resolve.
			BXCurrency newCurrency = BXCurrency.GetById(info.CurrencyId);
			if (newCurrency == null)
				newCurrency = BXCurrency.NationalCurrency;

			foreach (var d in discountsByFilter)
			{
				discountValue = CalculateDiscountValue(d.Discount, info);

				// Picks the largest discount not exceeding the price; strict comparison keeps the
				// first of equal values. If none fits, null is returned.
				if (targetDiscountValue < discountValue && discountValue <= info.Price)
				{
					targetDiscountValue = discountValue;
					targetDiscount = d.Discount;
				}
			}

			if (targetDiscount == null)
				return null;

			// The display string is the price minus the chosen value; for example, 200 − 25
			// formats 175.
			return new BXCatalogDiscountFindResult()
			{
				Discount = targetDiscount,
				Value = targetDiscountValue,
				DiscountedPriceDisplayHtml = newCurrency.MoneyToString(info.Price - targetDiscountValue)
			};
		}

		private static BXDiscountItem ConvertToDiscountItem(BXCatalogItem input, decimal price)
		{
			// Quantity is taken from the item itself, not from info.Quantity.
			return new BXDiscountItem { Id = input.Id, Price = price, Quantity = input.Quantity };
		}
	}
}
