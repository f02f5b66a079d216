/*
 * Builds and exposes a lazily loaded, read-only list of client prices for one catalog item, and
 * picks the selling price for a quantity. The constructors fix the item, quantity, currency, VAT
 * flag, requested price types and mode, and resolve the user. The first read through any list
 * member calls GetPrices. GetPrices loads the item if needed, drops the price types the user may
 * not view or buy, fetches source price rows through an application cache, and wraps each row in a
 * BXCatalogClientPrice. That list is kept for the life of the instance. GetSellingPrice scans it
 * for the cheapest tier the user may buy, and the mutating list members throw
 * NotSupportedException.
 */
namespace Nordenex.Catalog
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
    using Nordenex.Currency;
    using Nordenex.DataLayer;
	using Nordenex.Security;
    using Nordenex.Services;

	using Meta = Nordenex.Catalog.BXCatalogPrice;

    public class BXCatalogClientPriceSet : IList<BXCatalogClientPrice>
    {
        #region Fields

        /// <summary>
        /// Static, so one lock is shared by every instance and cache misses for source prices are
        /// loaded one at a time across all of them.
        /// </summary>
        private static readonly object sourcePriceSync = new object();
        private bool includeVATInPrice = true;
        private int itemId;
        private BXCatalogItem item = null;

        private int quantity;
        private int userId;
        private BXUser user = null;
        private int currencyId;

        /// <summary>
        /// Copied from the constructor argument so the caller's sequence is never changed.
        /// GetPrices fills it with every type when it is empty and removes the types the user is
        /// not authorized for.
        /// </summary>
        private List<int> priceTypeIds;
        private BXCatalogPriceType[] priceTypesAll = null;
        /// <summary>
        /// Stays null until the first GetPrices call and is then returned unchanged on every later
        /// call.
        /// </summary>
        private List<BXCatalogClientPrice> prices = null;

        private BXCatalogClientPriceSetMode mode = BXCatalogClientPriceSetMode.View;

        #endregion

        public BXCatalogClientPriceSet(int itemId, int quantity, int userId, int currencyId, bool includeVATInPrice, IEnumerable<int> priceTypeIds, BXCatalogClientPriceSetMode mode)
        {
            // Only the id is checked here; the item itself is not loaded until GetPrices runs.
            if (itemId <= 0)
                throw new ArgumentException("Is not defined", "itemId");

            this.itemId = itemId;
            this.quantity = quantity;

            // A currency id of zero or less falls back to the national currency.
            this.currencyId = currencyId > 0 ? currencyId : BXCurrency.NationalCurrencyId;

            this.includeVATInPrice = includeVATInPrice;
            this.priceTypeIds = priceTypeIds != null ? new List<int>(priceTypeIds) : new List<int>();
            this.mode = mode;

            // Runs last and can throw InvalidOperationException when userId is not positive and
            // there is no current identity.
            this.SetUserId(userId);
        }

        public BXCatalogClientPriceSet(BXCatalogItem item, int quantity, int userId, int currencyId, bool includeVATInPrice, IEnumerable<int> priceTypeIds, BXCatalogClientPriceSetMode mode)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            this.item = item;
            this.itemId = item.Id;

            this.quantity = quantity;

            this.currencyId = currencyId > 0 ? currencyId : BXCurrency.NationalCurrencyId;

            this.includeVATInPrice = includeVATInPrice;
            this.priceTypeIds = priceTypeIds != null ? new List<int>(priceTypeIds) : new List<int>();
            this.mode = mode;

            this.SetUserId(userId);
        }

        public int ItemId
        {
            get
            {
                return itemId;
            }
        }

        public BXCatalogItem CatalogItem
        {
            get
            {
                return item;
            }
        }

        public int Quantity
        {
            get
            {
                return quantity;
            }
        }

        public int UserId
        {
            get
            {
                return userId;
            }
        }

        /// <summary>
        /// Loads the user by id only when SetUserId left it null.
        /// </summary>
        public BXUser User
        {
            get
            {
                if (user == null)
                    user = BXUser.GetById(userId);

                return user;
            }
        }

        /// <summary>
        /// A positive id reuses the current identity's user when the ids match and otherwise loads
        /// the user by id. A zero or negative id takes both the id and the user from the current
        /// identity. The cached price list and the narrowed type ids are left as they are.
        /// </summary>
        public void SetUserId(int userId)
        {
            if (userId > 0)
            {
                this.userId = userId;

                BXIdentity identity = BXPrincipal.Current.GetIdentity();
                this.user = (identity == null || identity.Id != userId) ? (user = BXUser.GetById(this.userId)) : identity.User;
            }
            else
            {
                BXIdentity identity = BXPrincipal.Current.GetIdentity();

                if (identity == null)
                    throw new InvalidOperationException("Could not find current user");

                this.userId = identity.Id;
                this.user = identity.User;
            }
        }

        public int CurrencyId
        {
            get
            {
                return currencyId;
            }
        }

        public bool IncludeVATInPrice
        {
            get
            {
                return includeVATInPrice;
            }
        }

        /// <summary>
        /// Wraps the live list, so the narrowing done by GetPrices shows through this view.
        /// </summary>
        public IList<int> PriceTypeIds
        {
            get
            {
                return new ReadOnlyCollection<int>(priceTypeIds);
            }
        }

        public BXCatalogClientPriceSetMode Mode
        {
            get
            {
                return mode;
            }
        }

        /// <summary>
        /// Loaded once per instance and reused by GetPrices and GetSellingPrice.
        /// </summary>
        protected BXCatalogPriceType[] PriceTypesAll
        {
            get
            {
                if (priceTypesAll == null)
                    priceTypesAll = BXCatalogPriceType.GetAll();

                return priceTypesAll;
            }
        }

        private static BXCatalogPriceCollection GetSourcePrices(int itemId, int[] priceTypes, int quantity)
        {
            // Doubled braces give literal braces. For item 42, types [1,3] and quantity 5 the key
            // is _BX_CATALOG_CLIENT_PRICE{ITEM:42,TYPES:[1,3],QTY:5}. Empty types or a quantity of
            // zero or less leave their segment empty.
            string cid = string.Format("_BX_CATALOG_CLIENT_PRICE{{ITEM:{0},TYPES:[{1}],QTY:{2}}}",
                itemId.ToString(), priceTypes != null && priceTypes.Length > 0 ? 
                string.Join(",", Array.ConvertAll(priceTypes, delegate(int x) {return x.ToString();})) : string.Empty, quantity > 0 ? quantity.ToString() : string.Empty);

            // Fast path without the lock; the lookup is repeated inside the lock so only one
            // thread runs the query on a miss.
            object appCached = BXCacheManager.MemoryCache.Application.Get(cid);
            if (appCached != null)
                return appCached as BXCatalogPriceCollection;

            lock (sourcePriceSync)
            {
                appCached = BXCacheManager.MemoryCache.Application.Get(cid);
                if (appCached != null)
                    return appCached as BXCatalogPriceCollection;

                BXFilter filter =
                    new BXFilter(new BXFilterItem(Meta.Fields.ItemId, BXSqlFilterOperators.Equal, itemId));
                // An empty type array adds no type condition, so rows of every price type are
                // returned.
                if (priceTypes != null && priceTypes.Length > 0)
                    filter.Add(new BXFilterItem(Meta.Fields.PriceTypeId, BXSqlFilterOperators.In, priceTypes));

                // Keeps only tiers that start at or below the requested quantity.
                if (quantity > 0)
                    filter.Add(new BXFilterItem(Meta.Fields.QuantityFrom, BXSqlFilterOperators.LessOrEqual, quantity));

                // Rows are grouped by type, and within a type the largest QuantityFrom comes
                // first. GetPrices relies on this order when it keeps the first row of each type.
                BXOrderBy order =
                    new BXOrderBy(
                        new BXOrderByPair(Meta.Fields.PriceTypeId, BXOrderByDirection.Asc),
                        new BXOrderByPair(Meta.Fields.QuantityFrom, BXOrderByDirection.Desc));

                BXCatalogPriceCollection result =
                    Meta.GetList(filter, order,
                    new BXSelect(
                        Meta.Fields.Id,
                        Meta.Fields.PriceTypeId,
                        Meta.Fields.PriceType,
                        Meta.Fields.CurrencyId,
                        Meta.Fields.Value,
                        Meta.Fields.QuantityFrom,
                        Meta.Fields.VATIncluded));

                // Uses an absolute one-minute expiry at low priority, so price changes can take up
                // to a minute to appear here.
                BXCacheManager.MemoryCache.Application.Insert(cid, result, null,
                    DateTime.Now.AddMinutes(1), System.Web.Caching.Cache.NoSlidingExpiration,
                    System.Web.Caching.CacheItemPriority.Low, null);

                appCached = result;
            }

            return appCached as BXCatalogPriceCollection;
        }

        protected IList<BXCatalogClientPrice> GetPrices()
        {
            if (prices != null)
                return prices;

            if (item == null)
            {
                if (itemId <= 0)
                    return prices = new List<BXCatalogClientPrice>();
                else
                {
                    // Loads at most one item, adding VATRate to the default field set.
                    BXFilter filter = new BXFilter(new BXFilterItem(BXCatalogItem.Fields.Id, BXSqlFilterOperators.Equal, itemId));
                    BXCatalogItemCollection items =
                        BXCatalogItem.GetList(filter, null, new BXSelectAdd(BXCatalogItem.Fields.VATRate), new BXQueryParams(BXPagingOptions.Top(1)));

                    this.item = items.Count > 0 ? items[0] : null;
                }
            }

            if (item == null)
                return prices = new List<BXCatalogClientPrice>();


            // No requested types means every known price type.
            if (this.priceTypeIds.Count == 0)
                for (int i = 0; i < PriceTypesAll.Length;i++)
                    this.priceTypeIds.Add(PriceTypesAll[i].Id);

            // Walks all known types and removes a requested id when the user lacks view rights in
            // View mode or buy rights otherwise. Requested ids that match no known type are not
            // removed here.
            for (int z = 0; z < PriceTypesAll.Length; z++)
            {
                BXCatalogPriceType priceType = PriceTypesAll[z];
                int idIndex = this.priceTypeIds.FindIndex(delegate(int id) { return priceType.Id == id; });

                if (idIndex >= 0)
                {
                    if (!(mode == BXCatalogClientPriceSetMode.View 
                            ? priceType.IsUserAuthorizedToView(this.User) : priceType.IsUserAuthorizedToBuy(this.User)))
                        this.priceTypeIds.RemoveAt(idIndex);
                }
            }

            if (this.priceTypeIds.Count == 0)
                return prices = new List<BXCatalogClientPrice>();

            prices = new List<BXCatalogClientPrice>();

            // When every known type survived, an empty array is passed so the query has no type
            // filter and all such sets share one cache key. For example, with three types all
            // authorized the key has TYPES:[].
            BXCatalogPriceCollection prChunk = GetSourcePrices(itemId, this.priceTypeIds.Count != PriceTypesAll.Length ? this.priceTypeIds.ToArray() : new int[0], this.quantity);
			for (int i = 0; i < prChunk.Count; i++)
            {
				BXCatalogPrice price = prChunk[i];

                // With a positive quantity only the first row of each type is added, which is its
                // best-fitting tier. For example, with tiers starting at 1 and 10 and quantity 12,
                // the rows arrive as 10 then 1, so the tier from 10 is kept. With a quantity of
                // zero or less, every tier is added.
                if (quantity <= 0 || prices.FindIndex(delegate(BXCatalogClientPrice clPrice) { return clPrice.PriceTypeId == price.PriceTypeId; }) < 0)
                    prices.Add(new BXCatalogClientPrice(item, price, userId, currencyId, includeVATInPrice));
            }

            return prices;
        }

        /// <summary>
        /// Returns null when the set was built without a positive quantity.
        /// </summary>
        public BXCatalogClientPrice GetCurrentSellingPrice()
        {
            if (quantity <= 0)
                return null;

            return GetSellingPrice(quantity);
        }

        /// <summary>
        /// Considers tiers whose QuantityFrom is at or below quantity and replaces the candidate
        /// only on a strictly lower SellingPrice, so ties keep the earlier price. Buy rights are
        /// required even in View mode. For example, with type 1 at 100 and type 2 at 90 where only
        /// type 1 may be bought, the type 1 price is returned. If the set was built with a positive
        /// quantity, it holds only one tier per type for that quantity.
        /// </summary>
        public BXCatalogClientPrice GetSellingPrice(int quantity)
        {
            if (quantity <= 0)
                throw new ArgumentException("Is not defined", "quantity");

            BXCatalogClientPrice target = null;

            foreach (BXCatalogClientPrice price in GetPrices())
            {
                if (price.QuantityFrom <= quantity)
                {
                    if (target == null || !(target.SellingPrice <= price.SellingPrice))
                    {
                        BXCatalogPriceType authorized = Array.Find(this.PriceTypesAll, delegate(BXCatalogPriceType obj)
                        {
                            return obj.Id == price.PriceTypeId;
                        });

                        if (authorized != null && authorized.IsUserAuthorizedToBuy(this.User))
                            target = price;
                    }
                }
            }

            return target;
        }
        #region IList<BXCatalogClientPrice> Members

        /// <summary>
        /// Reads go through GetPrices, so any of these members can trigger the item, permission and
        /// price loading.
        /// </summary>
        public int IndexOf(BXCatalogClientPrice item)
        {
            return GetPrices().IndexOf(item);
        }

        /// <summary>
        /// Inserting, removing, setting, adding and clearing all throw because the list is derived
        /// data.
        /// </summary>
        public void Insert(int index, BXCatalogClientPrice item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public BXCatalogClientPrice this[int index]
        {
            get
            {
                return GetPrices()[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region ICollection<BXCatalogClientPrice> Members

        public void Add(BXCatalogClientPrice item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(BXCatalogClientPrice item)
        {
            return GetPrices().Contains(item);
        }

        public void CopyTo(BXCatalogClientPrice[] array, int arrayIndex)
        {
            GetPrices().CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Reading Count forces the full price load.
        /// </summary>
        public int Count
        {
            get { return GetPrices().Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(BXCatalogClientPrice item)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<BXCatalogClientPrice> Members

        public IEnumerator<BXCatalogClientPrice> GetEnumerator()
        {
            return GetPrices().GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// The non-generic enumerator forwards to the generic one, so both enumerate the same
        /// cached list.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
