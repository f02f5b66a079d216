/*
 * Maps one catalog price row to an entity. It provides lookups by item and price type or by XmlId,
 * price calculation with VAT and currency conversion, and bulk deletion through a stored
 * procedure. The nested Scheme registers the columns and the four joined references under string
 * keys, and the instance properties read and write values under those same keys. Setting a
 * foreign-key ID removes the joined object stored under the matching key, and setting CurrencyId
 * clears the separately cached currency. VerifyEntry stamps both timestamps before the base check
 * runs, and CalculatePrice relies on Convert for currency changes.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Nordenex;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Configuration;
using Nordenex.Components;
using Nordenex.DataLayer;
using Nordenex.Currency;

namespace Nordenex.Catalog
{
    public class BXCatalogPrice : BXEntity<BXCatalogPrice, BXCatalogPriceCollection, BXCatalogPrice.Scheme>
    {
        /// <summary>
        /// Column and join registry for prices. The static constructor runs once, before the first
        /// use of Scheme, so every field must be added there for the GetField lookups below to find
        /// it.
        /// </summary>
        public class Scheme : BXScheme<BXCatalogPrice.Scheme>
        {
            static Scheme()
            {
                SetTable("b_CatalogPrice", "Price");

                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));

                AddField("ItemId", new BXTableField("ItemId", SqlDbType.Int, false, 0));
                AddField("PriceTypeId", new BXTableField("PriceTypeId", SqlDbType.Int, false, 0));
                AddField("ExtraId", new BXTableField("ExtraId", SqlDbType.Int, false, 0));
                AddField("CurrencyId", new BXTableField("CurrencyId", SqlDbType.Int, false, 0));

                AddField("Value", new BXTableField("Value", SqlDbType.Decimal, false, 0M));
                AddField("VATIncluded", new BXTableField("VATIncluded", SqlDbType.Bit, false, false));
                AddField("QuantityFrom", new BXTableField("QuantityFrom", SqlDbType.Int, false, 0));

                AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
                AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
                AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

                // Each join links a local key column, picked with SelectField, to the "ID" column
                // of the referenced entity, and each join is given a distinct two-letter string.
                // The registered names "Item", "PriceType", "Extra" and "Currency" are the keys
                // that the typed properties below cast and that the entity's ID setters remove.
                AddField("Item", new BXSchemeField("Item", typeof(BXCatalogItem)
                    , new BXSchemeField.BXAssignField(SelectField("ItemId"), "ID", "PI", false)));
                AddField("PriceType", new BXSchemeField("PriceType", typeof(BXCatalogPriceType)
                    , new BXSchemeField.BXAssignField(SelectField("PriceTypeId"), "ID", "PT", false)));
                AddField("Extra", new BXSchemeField("Extra", typeof(BXCatalogExtra)
                    , new BXSchemeField.BXAssignField(SelectField("ExtraId"), "ID", "PE", false)));
                AddField("Currency", new BXSchemeField("Currency", typeof(BXCurrency)
                    , new BXSchemeField.BXAssignField(SelectField("CurrencyId"), "ID", "PC", false)));
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase Id
            {
                get { return GetField("Id"); }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase ItemId
            {
                get { return GetField("ItemId"); }
            }

            /// <summary>
            /// Объект поле.
            /// </summary>
            public BXCatalogItem.Scheme Item
            {
                // Relies on "Item" having been registered as a BXSchemeField. Otherwise the
                // as-cast yields null and reading Scheme throws. The same holds for the other
                // three object fields.
                get { return (BXCatalogItem.Scheme)(this.GetField("Item") as BXSchemeField).Scheme; }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase PriceTypeId
            {
                get { return GetField("PriceTypeId"); }
            }

            /// <summary>
            /// Объект поле.
            /// </summary>
            public BXCatalogPriceType.Scheme PriceType
            {
                get { return (BXCatalogPriceType.Scheme)(this.GetField("PriceType") as BXSchemeField).Scheme; }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase ExtraId
            {
                get { return GetField("ExtraId"); }
            }

            /// <summary>
            /// Объект поле.
            /// </summary>
            public BXCatalogExtra.Scheme Extra
            {
                get { return (BXCatalogExtra.Scheme)(this.GetField("Extra") as BXSchemeField).Scheme; }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase CurrencyId
            {
                get { return GetField("CurrencyId"); }
            }

            /// <summary>
            /// Объект поле.
            /// </summary>
            public BXCurrency.Scheme Currency
            {
                get { return (BXCurrency.Scheme)(this.GetField("Currency") as BXSchemeField).Scheme; }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase Value
            {
                get { return GetField("Value"); }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase QuantityFrom
            {
                get { return GetField("QuantityFrom"); }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase VATIncluded
            {
                get { return GetField("VATIncluded"); }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase CreatedUtc
            {
                get { return GetField("CreatedUtc"); }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase LastUpdatedUtc
            {
                get { return GetField("LastUpdatedUtc"); }
            }

            /// <summary>
            /// Скалярное поле.
            /// </summary>
            public BXSchemeFieldBase XmlId
            {
                get { return GetField("XmlId"); }
            }
        }

        /// <summary>
        /// Currency cache kept outside the values store. It is filled by the Currency getter and
        /// reset by the CurrencyId setter.
        /// </summary>
        private BXCurrency currency;

        public override string ModuleId
        {
            get { return BXCatalogModuleConfiguration.Id; }
        }

        public override string EntityId
        {
            get { return "CatalogPrice"; }
        }

        /// <summary>
        /// The same key is returned as the one GetCustomFieldsKeyInternal returns, whatever id that
        /// method is given.
        /// </summary>
        protected override string CustomFieldsKey
        {
            get
            {
                return "CatalogPrice";
            }
        }
        protected override string GetCustomFieldsKeyInternal(string id)
        {
            return "CatalogPrice";
        }

        /// <summary>
        /// Runs before the base check so that the timestamps, both declared non-null, are already
        /// set. LastUpdatedUtc is refreshed on every call, while CreatedUtc is set only for new
        /// rows. A new row therefore gets identical creation and update times.
        /// </summary>
        protected override Nordenex.DataLayer.BXModifyStatus VerifyEntry()
        {
            LastUpdatedUtc = DateTime.UtcNow;
            if (IsNew)
            {
                CreatedUtc = LastUpdatedUtc;
            }

            return base.VerifyEntry();
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public BXCatalogPrice()
            : base()
        {
        }

        /// <summary>
        /// Конструктор новой записи.
        /// </summary>
        public BXCatalogPrice(int itemId, BXCatalogPriceType priceType)
        {
            // Both checks run before any value is set, so an invalid call leaves no partly
            // initialised entity. The error message and parameter name differ from those used in
            // GetPrice.
            if (itemId <= 0)
                throw new ArgumentException("Is not defined", "itemId");
            if (priceType == null)
                throw new ArgumentNullException("priceType");

            this.ItemId = itemId;
            this.PriceTypeId = priceType.Id;
            // The currency is copied from the price type at construction time. Changing the price
            // type's currency later does not update this price.
            this.CurrencyId = priceType.CurrencyId;
        }

        /// <summary>
        /// Получить цену.
        /// </summary>
        public static bool TryGetPrice(
            int itemId,
            BXCatalogPriceType priceType,
            IBXTextEncoder encoder,
            object[] addFields,
            out BXCatalogPrice price
        )
        {
            // Looks up the single price for the item and price type and reports whether one
            // exists. A missing row is not an error: it gives false with price set to null.
            if (itemId <= 0)
                throw new ArgumentException("Is not defined", "itemId");
            if (priceType == null)
                throw new ArgumentNullException("priceType");

            BXSelect select = null;
            // With addFields null or empty, select stays null and GetList uses its default column
            // set.
            if (addFields != null && addFields.Length > 0)
                select = new BXSelectAdd(addFields);
            // Paging options (0, 1) limit the query to one row. Because no sort is given, which
            // row comes back when several match is decided by the database.
            BXCatalogPriceCollection cps = BXCatalogPrice.GetList(
                new BXFilter(
                    new BXFilterItem(Fields.ItemId, BXSqlFilterOperators.Equal, itemId)
                    , new BXFilterItem(Fields.PriceTypeId, BXSqlFilterOperators.Equal, priceType.Id)
                )
                , null
                , select
                , new BXQueryParams(new BXPagingOptions(0, 1)), encoder);
            if (cps.Count > 0)
            {
                price = cps[0];
                // Stores the caller's priceType object under the same "PriceType" key that the
                // PriceTypeId setter clears. Later reads of PriceType can therefore use this
                // instance.
                price.PriceType = priceType;
            }
            else
                price = null;

            return (price != null);
        }

        /// <summary>
        /// Получить цену по XmlId.
        /// </summary>
        public static BXCatalogPrice GetByXmlId(string xmlId)
        {
            // An empty string is rejected as well as null. Note that "xmlId" is passed as the
            // exception message, not as the parameter name.
            if (String.IsNullOrEmpty(xmlId))
                throw new ArgumentException("xmlId");
            // No encoder is passed here, unlike in TryGetPrice and GetPrice. The filter compares
            // the raw stored XmlId, not the encoded value the XmlId property returns.
            BXCatalogPriceCollection cps = GetList(
                new BXFilter(new BXFilterItem(Fields.XmlId, BXSqlFilterOperators.Equal, xmlId))
                , null, null, new BXQueryParams(new BXPagingOptions(0, 1)));
            return (cps.Count > 0) ? cps[0] : null;
        }

        /// <summary>
        /// Получить цену.
        /// </summary>
        public static BXCatalogPrice GetPrice(int itemId, int priceTypeId)
        {
            // Requires positive IDs, the same rule as TryGetPrice. Here the price type is given by
            // ID only, so PriceType is not pre-filled.
            if (itemId <= 0)
                throw new ArgumentException("Must be greater than zero", "itemId");
            if (priceTypeId <= 0)
                throw new ArgumentException("Must be greater than zero", "priceTypeId");

            // Uses BXTextEncoder.EmptyTextEncoder and the same one-row paging. As in TryGetPrice,
            // the row chosen among several matches is not fixed by any sort order.
            BXCatalogPriceCollection cps = GetList(
                new BXFilter(
                    new BXFilterItem(Fields.ItemId, BXSqlFilterOperators.Equal, itemId)
                    , new BXFilterItem(Fields.PriceTypeId, BXSqlFilterOperators.Equal, priceTypeId)
                )
                , null
                , null
                , new BXQueryParams(new BXPagingOptions(0, 1))
                , BXTextEncoder.EmptyTextEncoder);

            return (cps.Count > 0) ? cps[0] : null;
        }

        /// <summary>
        /// ID
        /// </summary>
        public int Id
        {
            // Returns 0 when no Id has been loaded or set, as with a new unsaved price.
            get { return GetValueOrDefault<int>("Id", 0); }
            set { SetValue("Id", value); }
        }

        public int ItemId
        {
            get { return GetValueOrDefault<int>("ItemId", 0); }
            set
            {
                this.SetValue("ItemId", value);
                // Removes the joined item stored under "Item". This keeps it from describing a
                // different row than the new ItemId.
                values.Remove("Item");
            }
        }

        /// <summary>
        /// Объект
        /// </summary>
        public BXCatalogItem Item
        {
            get { return this.GetJoinedEntity<BXCatalogItem, BXCatalogItemCollection, BXCatalogItem.Scheme>("Item", "Item", "ItemId"); }
        }

        /// <summary>
        /// Тип цены.
        /// </summary>
        public int PriceTypeId
        {
            get { return this.GetValueOrDefault<int>("PriceTypeId", 0); }
            set
            {
                this.SetValue("PriceTypeId", value);
                values.Remove("PriceType");
            }
        }

        /// <summary>
        /// Объект
        /// </summary>
        public BXCatalogPriceType PriceType
        {
            get { return this.GetJoinedEntity<BXCatalogPriceType, BXCatalogPriceTypeCollection, BXCatalogPriceType.Scheme>("PriceType", "PriceType", "PriceTypeId"); }
            // Private setter, used only by TryGetPrice. It writes directly into values, bypassing
            // SetValue.
            private set { this.values["PriceType"] = value; }
        }

        /// <summary>
        /// Идентификатор надбавки
        /// </summary>
        public int ExtraId
        {
            get { return GetValueOrDefault<int>("ExtraId", 0); }
            set
            {
                this.SetValue("ExtraId", value);
                values.Remove("Extra");
            }
        }

        /// <summary>
        /// Объект
        /// </summary>
        public BXCatalogExtra Extra
        {
            get { return this.GetJoinedEntity<BXCatalogExtra, BXCatalogExtraCollection, BXCatalogExtra.Scheme>("Extra", "Extra", "ExtraId"); }
        }

        /// <summary>
        /// Валюта
        /// </summary>
        public int CurrencyId
        {
            get { return GetValueOrDefault<int>("CurrencyId", 0); }
            set
            {
                this.SetValue("CurrencyId", value);
                // Clears only the cached BXCurrency field. The "Currency" key in values is not
                // touched.
                this.currency = null;
            }
        }

        /// <summary>
        /// Объект
        /// </summary>
        public BXCurrency Currency
        {
            // Loads the currency by ID on first access and caches it. If GetById returns null,
            // nothing is cached, so the lookup is repeated on every access.
            get { return currency ?? (currency = BXCurrency.GetById(CurrencyId)); }
        }

        /// <summary>
        /// Цена
        /// </summary>
        public decimal Value
        {
            get { return GetValueOrDefault<decimal>("Value", 0.0M); }
            set { SetValue("Value", value); }
        }

        /// <summary>
        /// Учавствует в расчете НДС
        /// </summary>
        public bool VATIncluded
        {
            get { return GetValueOrDefault<bool>("VATIncluded", false); }
            set { SetValue("VATIncluded", value); }
        }

        public int QuantityFrom
        {
            get { return GetValueOrDefault<int>("QuantityFrom", 0); }
            set { SetValue("QuantityFrom", value); }
        }

        /// <summary>
        /// Время создания цены.
        /// </summary>
        public DateTime CreatedUtc
        {
            // Reads the value with DateTimeKind.Utc, so callers get a UTC-kind DateTime. It stays
            // at its default value until VerifyEntry runs.
            get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
            private set { SetValue("CreatedUtc", value); }
        }

        /// <summary>
        /// Время последнего обновления цены.
        /// </summary>
        public DateTime LastUpdatedUtc
        {
            get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
            private set { SetValue("LastUpdatedUtc", value); }
        }

        public String XmlId
        {
            get
            {
                // The getter passes the stored value through TextEncoder, while the setter stores
                // the raw value. A value read back may therefore differ from the one assigned.
                return TextEncoder.Encode(GetValue<string>("XmlId"));
            }
            set { SetValue("XmlId", value); }
        }

        /// <summary>
        /// Расчитывает цены.
        /// </summary>
        /// <param name="currencyId">Валюта.</param>
        /// <param name="vatRate">Ставка НДС%.</param>
        /// <param name="isVATIncluded">Признак того, что нужна цена с НДС.</param>
        /// <param name="decimals">Количество знаков после запятой.</param>
        public static void CalculatePrice(BXCatalogPrice price, int currencyId, decimal vatRate, bool isVATIncluded, int decimals, out decimal resPrice, out decimal resVAT)
        {
            // Produces the price in a target currency, either with or without VAT, plus the VAT
            // amount. Both results are rounded to the given number of decimals.
            if (price == null)
                throw new ArgumentNullException("price");

            // A non-positive currencyId means "keep the price's own currency".
            if (currencyId <= 0)
                currencyId = price.CurrencyId;
            decimal recalcedPrice = 0;
            // Only a real change of currency calls Convert. That call already rounds to the given
            // decimals, and the VAT arithmetic below then works on the rounded amount.
            if (currencyId > 0 && currencyId != price.CurrencyId)
                recalcedPrice = Convert(price.Value, price.CurrencyId, currencyId, decimals);
            else
                recalcedPrice = price.Value;

            // Four cases, shown with vatRate 20. A stored gross of 120 gives price 120 and VAT
            // 120*(1-1/1.2) = 20. A stored net of 100 gives 100*1.2 = 120 with VAT 20.
            if (isVATIncluded)
            {
                if (price.VATIncluded)
                {
                    resPrice = recalcedPrice;
                    resVAT = recalcedPrice * (1 - 1 / (1 + vatRate / 100));
                }
                else
                {
                    resPrice = recalcedPrice * (1 + vatRate / 100);
                    resVAT = resPrice - recalcedPrice;
                }
            }
            else
            {
                // Net result, shown with vatRate 20. A stored net of 100 gives price 100 and VAT
                // 100*20/100 = 20. A stored gross of 120 gives 120/1.2 = 100, with VAT 120-100 =
                // 20.
                if (!price.VATIncluded)
                {
                    resPrice = recalcedPrice;
                    resVAT = recalcedPrice * vatRate / 100;
                }
                else
                {
                    resPrice = recalcedPrice / (1 + vatRate / 100);
                    resVAT = recalcedPrice - resPrice;
                }
            }

            // Math.Round on decimal uses banker's rounding, so 2.345 at two decimals becomes 2.34.
            // A decimals value outside 0 to 28 throws ArgumentOutOfRangeException.
            resPrice = Math.Round(resPrice, decimals);
            resVAT = Math.Round(resVAT, decimals);
        }

        public static decimal Convert(decimal val, int headCurrencyId, int tailCurrencyId, int decimals)
        {
            // Multiplies by the cross rate from headCurrencyId to tailCurrencyId and rounds the
            // result. For example, 10 at a rate of 0.333 with 2 decimals gives 3.33.
            return Math.Round(val * BXExchangeRate.GetCrossRate(headCurrencyId, tailCurrencyId), decimals);
        }

        /// <summary>
        /// Runs the CatalogPrice_Delete procedure, either inside the caller's transaction or in one
        /// it opens itself.
        /// </summary>
        internal static void Delete(int catalogId, int itemId, BXSqlConnection con, BXSqlTransaction tran)
        {
            // Marks that this method owns the connection and transaction. Only an owned
            // transaction is committed or rolled back, and only an owned connection is closed.
            bool autoCommit = false;

            try
            {
                // With no connection given, any tran passed in is replaced by a new transaction on
                // a freshly opened connection. With a connection given, the caller's tran is used
                // as is, and committing it is left to the caller.
                if (con == null)
                {
                    autoCommit = true;
                    con = new BXSqlConnection();
                    con.Open();
                    tran = con.BeginTransaction();
                }

                using (BXSqlCommand cmd = new BXSqlCommand("CatalogPrice_Delete", System.Data.CommandType.StoredProcedure)
                    .InTransaction(tran)
                )
                {
                    // Non-positive IDs are sent as 0. What the procedure does with 0 is decided in
                    // the procedure itself.
                    cmd.AddParameter("@CatalogId", SqlDbType.Int, (catalogId > 0 ? catalogId : 0));
                    cmd.AddParameter("@ItemId", SqlDbType.Int, (itemId > 0 ? itemId : 0));

                    cmd.ExecuteNonQuery();
                }

                if (autoCommit)
                    tran.Commit();
            }
            catch
            {
                // Rolls back only a transaction this method began, then rethrows with the original
                // stack trace. A caller-owned transaction is left for the caller to roll back.
                if (autoCommit && tran != null)
                    tran.Rollback();
                throw;
            }
            finally
            {
                // Closes only a connection this method opened, and only if it is still open. A
                // caller's connection stays open.
                if (autoCommit)
                {
                    if (con != null && con.State == ConnectionState.Open)
                        con.Close();
                }
            }
        }

    }

    /// <summary>
    /// Коллекция цен.
    /// </summary>
    public class BXCatalogPriceCollection : BXEntityCollection<BXCatalogPrice, BXCatalogPriceCollection, BXCatalogPrice.Scheme>
    {
    }
}
