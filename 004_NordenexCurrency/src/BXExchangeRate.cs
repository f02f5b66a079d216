using System;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Currency
{
	/// <summary>
	/// Представляет курс валюты к основной.
	/// </summary>
	public partial class BXExchangeRate : BXEntity<BXExchangeRate, BXExchangeRateCollection, BXExchangeRate.Scheme>
	{
		#region Constructors

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="BXExchangeRate"/> со значением <see cref="Issued"/> равным текущей дате.
        /// </summary>
        public BXExchangeRate()
        {
            // The date part only, with no time, as Issued requires; the other constructor leaves
            // Issued unset.
            this.Issued = DateTime.Now.Date;
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="BXExchangeRate"/> с заданными значениями полей.
        /// </summary>
        /// <param name="currencyId">Идентификатор валюты (<see cref="Currency"/>).</param>
        /// <param name="val">Значение курса.</param>
        public BXExchangeRate(int currencyId, decimal val)
        {
            this.CurrencyId = currencyId;
            this.Value = val;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Получает идентификтор записи в таблице.
        /// </summary>
        public int Id
        {
            get { return this.GetValueOrDefault<int>("Id", 0); }
            set { this.SetValue("Id", value); }
        }

        /// <summary>
        /// Получает или задает идентификтор валюты, к которой относится запись.
        /// </summary>
        public int CurrencyId
        {
            get { return this.GetValueOrDefault<int>("CurrencyId", 0); }
            // Drops the cached joined Currency so the next read of Currency loads the new
            // currency.
            set { this.SetValue("CurrencyId", value); this.values.Remove("Currency"); }
        }

        /// <summary>
        /// Получает валюту, к которой относится данная запись.
        /// </summary>
        public BXCurrency Currency
        {
            // Loaded on demand by CurrencyId and kept in the values until CurrencyId changes.
            get { return this.GetJoinedEntity<BXCurrency, BXCurrencyCollection, BXCurrency.Scheme>("Currency", "Currency", "CurrencyId"); }
        }

        /// <summary>
        /// Получает или задает значение курса.
        /// </summary>
        public decimal Value
        {
            get { return this.GetValueOrDefault<decimal>("Value", 0.0m); }
            set { this.SetValue("Value", value); }
        }

		/// <summary>
		/// Получает или задает дату установки курса. Задаваемое значение не должен включать время.
		/// </summary>
        /// <returns>Дата курса валюты.</returns>
		public DateTime Issued
		{
			// Issued is read as local time, while CreatedUtc and LastUpdatedUtc are read as UTC.
			get { return this.GetDateTime("Issued", DateTimeKind.Local); }
			set { this.SetValue("Issued", value); }
		}
		
		/// <summary>
		/// Дата создания записи.
		/// </summary>
		public DateTime CreatedUtc
		{
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			private set { SetValue("CreatedUtc", value); }
		}
		
		/// <summary>
		/// Получает дату последнего обновления записи в формате UTC.
		/// </summary>
		public DateTime LastUpdatedUtc
		{
			get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			private set { SetValue("LastUpdatedUtc", value); }
		}

		/// <summary>
		/// Идентификатор записи в модуле синхронизации. Например, Rate_cbr.
		/// </summary>
		public string XmlId
		{
			// The stored value is returned encoded by TextEncoder, so it may differ from what was
			// assigned.
			get { return this.TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}
		#endregion

        /// <summary>
        /// Перекрытый метод. Вызывается при создании записи. Обновляет курс в кеше.
        /// </summary>
        protected override void CreateAfterSuccess()
        {
            ResetCurrentExchangeRates();
        }

        /// <summary>
        /// Перекрытый метод. Вызывается при обновлении записи. Обновляет курс в кеше.
        /// </summary>
        protected override void UpdateAfterSuccess()
        {
            ResetCurrentExchangeRates();
        }

        /// <summary>
        /// Перекрытый метод. Вызывается при удалении записи. Удаляет курс из кеша.
        /// </summary>
        protected override void DeleteAfterSuccess()
        {
            ResetCurrentExchangeRates();
        }

        /// <summary>
        /// Перекрытый метод. Подготавливает запись к сохранению. Проверяет дату создания и обновления записи.
        /// </summary>
        /// <returns>Результат подготовки.</returns>
        protected override BXModifyStatus VerifyEntry()
        {
            // Both stamps are set before base verification, so a new record gets CreatedUtc equal
            // to LastUpdatedUtc.
            this.LastUpdatedUtc = DateTime.UtcNow;
            if(this.IsNew)
                this.CreatedUtc = this.LastUpdatedUtc;
            return base.VerifyEntry();
        }

        #region Static

        /// <summary>
        /// Получает текущий курс для заданной валюты.
        /// </summary>
        /// <param name="currencyId">Идентификатор валюты. Может быть равным 0, в этом случае курс равен 1.</param>
        /// <returns>Возвращает значение. Значения <see cref="Value"/> и <see cref="CurrencyId"/> будут установлены.</returns>
        /// <exception cref="System.ArgumentException"><paramref name="currencyId"/> меньше 0.</exception>
        public static BXExchangeRate GetCurrentExchangeRate(int currencyId)
        {
            // Negative ids are rejected; 0 means the base currency and always gives rate 1 without
            // a cache or database lookup.
            if (currencyId < 0)
                throw new ArgumentException("Is not defined", "currencyId");
            if (currencyId == 0)
                return new BXExchangeRate(0, 1);

            // One cached list of rates per application, guarded by itemSync;
            // ResetCurrentExchangeRates takes the same lock, so a lookup and a reset never
            // interleave.
            lock (itemSync)
            {
                var storage = BXCacheManager.MemoryCache.Application.Get(itemCacheKey) as System.Collections.Generic.List<BXExchangeRate>;
                if (storage != null && storage.Count > 0)
                {
                    for (int i = 0; i < storage.Count; i++)
                    {
                        if (storage[i].CurrencyId == currencyId)
                            return storage[i];
                    }
                }

                // Not found in the cache, so read from the database: the record with the latest
                // Issued date, newest by CreatedUtc within that date, is taken as current.
                var flt = new BXFilter(new BXFilterItem(Fields.CurrencyId, BXSqlFilterOperators.Equal, currencyId));
                var col = GetList(flt, new BXOrderBy(new BXOrderByPair(Fields.Issued, BXOrderByDirection.Desc), new BXOrderByPair(Fields.CreatedUtc, BXOrderByDirection.Desc)), null, new BXQueryParams(new BXPagingOptions(0, 1)));

                // The list is created empty and filled one currency at a time; it lapses after 30
                // minutes without access (sliding expiration) and has low priority, so it may be
                // evicted early.
                if (storage == null)
                {
                    storage = new System.Collections.Generic.List<BXExchangeRate>();
                    BXCacheManager.MemoryCache.Application.Insert(itemCacheKey, storage, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(30), System.Web.Caching.CacheItemPriority.Low, null);
                }
                // With no stored rate the currency is treated as equal to the base (rate 1); that
                // fallback is cached too until the next change.
                var result = col.Count > 0 ? col[0] : new BXExchangeRate(currencyId, 1);
                
                // Repeated misses for the same currency do not add duplicates, because the loop
                // above returns the first match before the database is queried.
                storage.Add(result);
                return result;
            }
        }

        /// <summary>
        /// Возвращает кросс-курс главная валюта/хвост по заданным 2 валютам. headCurrencyId является главной валютой, а tailCurrencyId - второй.
        /// </summary>
        /// <param name="headCurrencyId">Идентификатор главной валюты. Может принимать значение 0 - базовая валюта сайта.</param>
        /// <param name="tailCurrencyId">Идентификтаор второй валюты. Может приниать значение 0 - базовая валюта сайта.</param>
        /// <returns>Курс. Если одна из валют не задана, возвращает 1.</returns>
        public static decimal GetCrossRate(int headCurrencyId, int tailCurrencyId)
        {
            // Same currency on both sides, including both 0, gives 1 without any lookup.
            if (headCurrencyId == tailCurrencyId)
                return 1.0m;

            var nc = BXCurrency.NationalCurrency;
            if (nc != null)
            {
                // Tail is the base currency, so the cross rate is just the head rate, e.g. head
                // 75.5 gives 75.5.
                if (tailCurrencyId == 0 || tailCurrencyId == nc.Id)
                {
                    var curex = GetCurrentExchangeRate(headCurrencyId);
                    if (curex == null)
                        return 1.0m;
                    return curex.Value;
                }
                // Head is the base currency, so the result is the inverse of the tail rate, e.g.
                // tail 75.5 gives about 0.01325. A stored rate of 0 throws DivideByZeroException
                // here.
                if (headCurrencyId == 0 || headCurrencyId == nc.Id)
                {
                    var curex = GetCurrentExchangeRate(tailCurrencyId);
                    if (curex == null)
                        return 1.0m;
                    return 1.0m / curex.Value;
                }
            }

            // General case through the base currency: head 75.5 and tail 90.6 give 75.5 / 90.6 ≈
            // 0.8333. A tail rate of 0 throws DivideByZeroException.
            var headRate = GetCurrentExchangeRate(headCurrencyId);
            var tailRate = GetCurrentExchangeRate(tailCurrencyId);
            return (headRate != null ? headRate.Value : 1.0m) / (tailRate != null ? tailRate.Value : 1.0m);
        }


        private static object itemSync = new object();
        private static readonly string itemCacheKey = "_BX_CATALOG_EXCH_RATE_ITEMS_";

        /// <summary>
        /// Clears the list in place rather than removing the cache entry, so the next lookup
        /// refills it from the database. Called after every create, update and delete.
        /// </summary>
        private static void ResetCurrentExchangeRates()
        {
            lock (itemSync)
            {
                var displaces = BXCacheManager.MemoryCache.Application.Get(itemCacheKey) as System.Collections.Generic.List<BXExchangeRate>;
                if(displaces != null && displaces.Count > 0)
                    displaces.Clear();
            }
        }

        protected override string GetCustomFieldsKeyInternal(string id)
        {
            return "ExchangeRate";
        }

        /// <summary>
        /// Возвращает ключ, по которому хранятся пользовательские свойства сущности в модуле custom fields.
        /// </summary>
        protected override string CustomFieldsKey
        {
            get 
            {
                return "ExchangeRate";
            }
        }

        /// <summary>
        /// Возвращает идентификатор модуля, к которому относится данная сущность.
        /// </summary>
        public override string ModuleId
        {
            get
            {
                return BXCurrencyModuleConfiguration.Id;
            }
        }

        /// <summary>
        /// Возвращает код сущности.
        /// </summary>
        public override string EntityId
        {
            get
            {
                return "ExchangeRate";
            }
        }

        #endregion
    }
}
