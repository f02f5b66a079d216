/*
 * Holds one site's store details (name, address, tax and bank requisites, postal code, location
 * and country code) and persists them as the "StoreConfig" option of the sale module. String
 * setters replace null with an empty string, or with a localized default for postal code and
 * location, so getters never return null. GetBySiteId loads or creates the record per site and
 * keeps it in the application memory cache, and Current reads it for the current site.
 */
using System;
using Nordenex.Configuration;
using Nordenex.Services;

namespace Nordenex.Sale
{
    /// <summary>
    /// Данные хранилища.
    /// </summary>
    public class BXSale
    {
        /// <summary>
        /// itemSync serializes loading on a cache miss; itemKey is the prefix of the per-site cache
        /// keys built by GetKey.
        /// </summary>
        private static readonly Object itemSync = new object();
        private static readonly String itemKey = "_BX_SALE_ITEM_";

        /// <summary>
        /// Создать экземпляр класса <see cref="BXSale"/>.
        /// </summary>
        public BXSale()
        {}

        /// <summary>
        /// Создать экземпляр класса <see cref="BXSale"/>.
        /// </summary>
        public BXSale(String siteId)
        {
            this.SiteId = siteId;
        }

        private String postalCode;
        private String locationName;
        /// <summary>
        /// Default country code used for new instances and whenever the setter receives a value
        /// that is not positive.
        /// </summary>
        private Int32 countryNumericCode = 643;
        private String siteId = String.Empty;
        private String name = String.Empty;
        private String address = String.Empty;
        private String inn = String.Empty;
        private String kpp = String.Empty;
        private String settlementAccount = String.Empty;
        private String correspondentAccount = String.Empty;
        private String bankName = String.Empty;
        private String bankBic = String.Empty;

        /// <summary>
        /// Код страны по ОКСМ.
        /// </summary>
        public Int32 CountryNumericCode
        {
            get { return this.countryNumericCode; }
            // Zero or a negative value resets the code to 643 instead of storing it.
            set { this.countryNumericCode = value > 0 ? value : 643; }
        }
        /// <summary>
        /// Почтовый индекс.
        /// </summary>
        public String PostalCode
        {
            // The getter fallback covers instances whose field was never assigned, because the
            // setter already replaces null on assignment.
            get { return this.postalCode ?? BXSaleModule.GetMessage("DefaultPostalCode"); }
            set { this.postalCode = value ?? BXSaleModule.GetMessage("DefaultPostalCode"); }
        }
        /// <summary>
        /// Субъект РФ.
        /// </summary>
        public String LocationName
        {
            get { return this.locationName ?? BXSaleModule.GetMessage("DefaultLocationName"); }
            set { this.locationName = value ?? BXSaleModule.GetMessage("DefaultLocationName"); }
        }
        /// <summary>
        /// Идентификатор сайта.
        /// </summary>
        public String SiteId
        {
            get { return this.siteId; }
            // null becomes an empty string, which GetKey maps to the key shared by all records
            // without a site.
            set { this.siteId = value ?? String.Empty; }
        }
        /// <summary>
        /// Название.
        /// </summary>
        public String Name
        {
            get { return this.name; }
            set { this.name = value ?? String.Empty; }
        }
        /// <summary>
        /// Адрес.
        /// </summary>
        public String Address
        {
            get { return this.address; }
            set { this.address = value ?? String.Empty; }
        }
        /// <summary>
        /// ИНН.
        /// </summary>
        public String Inn
        {
            get { return this.inn; }
            set { this.inn = value ?? String.Empty; }
        }
        /// <summary>
        /// КПП.
        /// </summary>
        public String Kpp
        {
            get { return this.kpp; }
            set { this.kpp = value ?? String.Empty; }
        }
        /// <summary>
        /// Расчетный счет.
        /// </summary>
        public String SettlementAccount
        {
            get { return this.settlementAccount; }
            set { this.settlementAccount = value ?? String.Empty; }
        }
        /// <summary>
        /// Корреспондентский счет.
        /// </summary>
        public String CorrespondentAccount
        {
            get { return this.correspondentAccount; }
            set { this.correspondentAccount = value ?? String.Empty; }
        }
        /// <summary>
        /// Название банка.
        /// </summary>
        public String BankName
        {
            get { return this.bankName; }
            set { this.bankName = value ?? String.Empty; }
        }
        /// <summary>
        /// БИК банка.
        /// </summary>
        public String BankBic
        {
            get { return this.bankBic; }
            set { this.bankBic = value ?? String.Empty; }
        }

        /// <summary>
        /// Записать сохраняемые свойства в хранилище.
        /// </summary>
        public void Save()
        {
            // Writes this instance under its own site id. The cached copy for that site is not
            // replaced here.
            BXOptionManager.SetOption<BXSale>("Nordenex.Sale", "StoreConfig", this, this.siteId);
        }

        /// <summary>
        /// An empty site id gives "_BX_SALE_ITEM_", and "s1" gives "_BX_SALE_ITEM_S1_". The cache
        /// key ignores case, while the option lookup receives the site id unchanged.
        /// </summary>
        private static String GetKey(String siteId)
        {
            if (String.IsNullOrEmpty(siteId))
                return BXSale.itemKey;
            return BXSale.itemKey + siteId.ToUpperInvariant() + "_";
        }

        /// <summary>
        /// Получить экземпляр класса <see cref="BXSale"/> для данного сайта 
        /// </summary>
        /// <param name="siteId"> Идентификатор сайта. </param>
        public static BXSale GetBySiteId(String siteId)
        {
            // Treating null as empty makes a null site id share the empty-site cache key and
            // option entry.
            if (siteId == null)
                siteId = String.Empty;
            String dictKey = GetKey(siteId);
            // The cached object is returned as a shared instance, so changes made to it are
            // visible to other callers until the entry expires.
            Object duration = BXCacheManager.MemoryCache.Application.Get(dictKey);
            if (duration != null)
                return (BXSale)duration;
            lock (itemSync)
            {
                duration = BXCacheManager.MemoryCache.Application.Get(dictKey);
                if (duration != null)
                    return (BXSale)duration;
                // When no option is stored, a default record is created and saved at once, so the
                // next load finds it.
                BXSale item = BXOptionManager.GetOption<BXSale>("Nordenex.Sale", "StoreConfig", null, siteId);
                if (item == null)
                {
                    item = new BXSale(siteId);
                    BXOptionManager.SetOption<BXSale>("Nordenex.Sale", "StoreConfig", item, siteId);
                }
                // Absolute 10-minute expiry at low priority. After expiry the record is reloaded
                // from the option store.
                BXCacheManager.MemoryCache.Application.Insert(dictKey, item, null, DateTime.Now.AddMinutes(10), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Low, null);
                return item;
            }
        }

        /// <summary>
        /// Данные текущего хранилища.
        /// </summary>
        public static BXSale Current
        {
            get
            {
                // Depends on BXSite.Current, so it only works where a current site is defined.
                return BXSale.GetBySiteId(BXSite.Current.Id);
            }
        }
    }
}
