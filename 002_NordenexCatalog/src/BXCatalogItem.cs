/*
 * Maps one catalog item to a row of b_CatalogItem through the nested Scheme. Column values live in
 * the entity's value store, and the joined Catalog, VATRate, IBlockElement and Product entities
 * are read on demand. An item's Id doubles as its IBlock element key, and an item whose ProductId
 * names another item counts as that item's SKU. Setting a foreign-key id drops the cached joined
 * entity, so the next read resolves it again. Deleting an instance clears its own ProductId in the
 * database, DeleteAdditionalEntities removes its SKUs and prices, and the static Delete clears
 * every item and price of one catalog inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Catalog
{
    public class BXCatalogItem : BXEntity<BXCatalogItem, BXCatalogItemCollection, BXCatalogItem.Scheme>
    {
        public override string ModuleId
        {
            get { return BXCatalogModuleConfiguration.Id; }
        }

        public override string EntityId
        {
            get { return "CatalogItem"; }
        }

        protected override string CustomFieldsKey
        {
            get { return "CatalogItem"; }
        }

        protected override string GetCustomFieldsKeyInternal(string id)
        {
            return "CatalogItem";
        }

        /// <summary>
        /// Stamps LastUpdatedUtc on every verification, and for a new item copies that same instant
        /// into CreatedUtc, so a fresh row starts with both timestamps equal.
        /// </summary>
        protected override BXModifyStatus VerifyEntry()
        {
            LastUpdatedUtc = DateTime.UtcNow;
            if (IsNew)
                CreatedUtc = LastUpdatedUtc;
            return base.VerifyEntry();
        }

        /// <summary>
        /// Finds every item whose ProductId equals this Id, ordered by Id and read inside the given
        /// transaction, and deletes each one with the same connection and transaction. Unlike
        /// GetSKUs, disabled SKUs are included here.
        /// </summary>
        protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
        {
            var skuFilter = new BXFilter(
                new BXFilterItem(Fields.ProductId, BXSqlFilterOperators.Equal, Id));
            var skuOrderBy = new BXOrderBy(new BXOrderByPair(Fields.Id, BXOrderByDirection.Asc));
            var skuParams = new BXQueryParams();
            skuParams.Transaction = tran;
            // Each SKU's own Delete runs SetProductId(0) and then its base delete, so the SKUs are
            // detached before they are removed.
            foreach (BXCatalogItem sku in GetList(skuFilter, skuOrderBy, null, skuParams))
                sku.Delete(con, tran);

            // Called with 0 as the first argument and this item's Id as the second, the mirror
            // image of the catalog-wide call in the static Delete, which passes catalogId and 0.
            BXCatalogPrice.Delete(0, Id, con, tran);
        }

        /// <summary>
        /// Clears this item's ProductId through the stored procedure before the base delete runs.
        /// SetProductId throws InvalidOperationException for an unsaved item, so deleting a new
        /// entity fails at this step.
        /// </summary>
        public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
        {
            SetProductId(0, tran);
            base.Delete(con, tran);
        }

        public BXCatalogItem() { }

        /// <summary>
        /// Only Id is set; every other field keeps its getter default until it is assigned or
        /// loaded.
        /// </summary>
        public BXCatalogItem(int id)
        {
            Id = id;
        }

        public int Id
        {
            get { return GetValueOrDefault<int>("Id", 0); }
            set { SetValue("Id", value); }
        }

        public int CatalogId
        {
            get { return GetValueOrDefault<int>("CatalogId", 0); }
            // Dropping the cached "Catalog" value makes the next Catalog read resolve the entity
            // again from the new CatalogId instead of returning the old one.
            set
            {
                SetValue("CatalogId", value);
                values.Remove("Catalog");
            }
        }

        public BXCatalog Catalog
        {
            get
            {
                return GetJoinedEntity<BXCatalog, BXCatalogCollection, BXCatalog.Scheme>
                    ("Catalog", "Catalog", "CatalogId");
            }
        }

        public int VATRateId
        {
            get { return GetValueOrDefault<int>("VATRateId", 0); }
            set
            {
                SetValue("VATRateId", value);
                values.Remove("VATRate");
            }
        }

        public BXCatalogVATRate VATRate
        {
            get
            {
                return GetJoinedEntity<BXCatalogVATRate, BXCatalogVATRateCollection, BXCatalogVATRate.Scheme>
                    ("VATRate", "VATRate", "VATRateId");
            }
        }

        /// <summary>
        /// No separate column exists: the item and its IBlock element share one key, and the scheme
        /// joins IBlockElement on Id.
        /// </summary>
        public int IBlockElementId
        {
            get { return Id; }
        }

        public BXIBlockElement IBlockElement
        {
            get
            {
                return GetJoinedEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>
                    ("IBlockElement", "IBlockElement", "Id");
            }
        }

        public int Quantity
        {
            get { return GetValueOrDefault<int>("Quantity", 0); }
            set { SetValue("Quantity", value); }
        }

        public decimal Weight
        {
            get { return GetValueOrDefault<decimal>("Weight", decimal.Zero); }
            set { SetValue("Weight", value); }
        }

        public int ProductId
        {
            get { return GetValueOrDefault<int>("ProductId", 0); }
            // The setter is protected, so outside callers change the parent through SetProductId,
            // which also writes the value to the database.
            protected set
            {
                SetValue("ProductId", value);
                Values.Remove("Product");
            }
        }

        public BXCatalogItem Product
        {
            get
            {
                return GetJoinedEntity<BXCatalogItem, BXCatalogItemCollection, BXCatalogItem.Scheme>
                    ("Product", "Product", "ProductId");
            }
        }

        /// <summary>
        /// Throws for an unsaved item, because the stored procedure needs a real Id. A negative
        /// productId is clamped to 0, so -5 is stored as 0 (no parent). The in-memory value and the
        /// database row are both updated, the row through Catalog_SetProductId in the given
        /// transaction.
        /// </summary>
        public void SetProductId(int productId, BXSqlTransaction tran)
        {
            if (IsNew)
                throw new InvalidOperationException("SetProductId is not supported for not saved entities. Please save entity before.");

            if (productId < 0)
                productId = 0;

            ProductId = productId;
            SetProductId(Id, productId, tran);
        }

        /// <summary>
        /// Writes the parent id for any item by its id without loading it, clamping negatives to 0
        /// just as the instance overload does.
        /// </summary>
        public static void SetProductId(int skuId, int productId, BXSqlTransaction tran)
        {
            if (productId < 0)
                productId = 0;

            using (BXSqlCommand cmd = new BXSqlCommand("Catalog_SetProductId", CommandType.StoredProcedure).InTransaction(tran))
            {
                cmd.AddParameter("@SkuId", SqlDbType.Int, skuId);
                cmd.AddParameter("@ProductId", SqlDbType.Int, productId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Read-only here: the value comes from the SKUQuantity column and no setter writes it.
        /// </summary>
        public int SKUQuantity
        {
            get { return GetValueOrDefault<int>("SKUQuantity", 0); }
        }

        public bool Enabled
        {
            // An absent value reads as true, matching the scheme's column default.
            get { return GetValueOrDefault<bool>("Enabled", true); }
        }

        public DateTime CreatedUtc
        {
            get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
            private set { SetValue("CreatedUtc", value); }
        }

        public DateTime LastUpdatedUtc
        {
            get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
            private set { SetValue("LastUpdatedUtc", value); }
        }

        public string XmlId
        {
            // The getter returns the stored text passed through TextEncoder.Encode, while the
            // setter stores the value as given, so a read-back can differ from what was set.
            get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
            set { SetValue("XmlId", value); }
        }

        /// <summary>
        /// Uses this item's Id, so an item whose Id is still 0 makes the static overload throw
        /// ArgumentException.
        /// </summary>
        public BXCatalogItemCollection GetSKUs()
        {
            return GetSKUs(Id);
        }

        /// <summary>
        /// Returns only enabled items whose ProductId equals id, ordered by Id ascending and read
        /// inside tran. A null tran is passed through from the one-argument overload.
        /// </summary>
        public static BXCatalogItemCollection GetSKUs(int id, BXSqlTransaction tran)
        {
            if (id <= 0)
                throw new ArgumentException("Is not specified", "id");

            var filter = new BXFilter(
                new BXFilterItem(Fields.ProductId, BXSqlFilterOperators.Equal, id),
                new BXFilterItem(Fields.Enabled, BXSqlFilterOperators.Equal, true));
            var orderBy = new BXOrderBy(new BXOrderByPair(Fields.Id, BXOrderByDirection.Asc));
            var queryParams = new BXQueryParams();
            queryParams.Transaction = tran;

            return GetList(filter, orderBy, null, queryParams);
        }

        public static BXCatalogItemCollection GetSKUs(int id)
        {
            return GetSKUs(id, null);
        }

        /// <summary>
        /// Returns an empty string when no IBlock element is joined; otherwise it returns the
        /// element's Name decoded with that element's own TextEncoder.
        /// </summary>
        public string GetName()
        {
            if (IBlockElement == null)
                return string.Empty;

            return IBlockElement.TextEncoder.Decode(IBlockElement.Name);
        }

        /// <summary>
        /// Rejects ids of 0 or less. With a null connection it opens its own connection and
        /// transaction, commits on success, rolls back and rethrows on any exception, and closes
        /// only what it opened. With a caller's connection, the caller's transaction is used and
        /// left for the caller to commit.
        /// </summary>
        internal static void Delete(int catalogId, BXSqlConnection con, BXSqlTransaction tran)
        {
            if (catalogId <= 0)
                throw new ArgumentOutOfRangeException("catalogId", "Must be greater than zero!");

            bool ownConnection = false;
            try
            {
                if (con == null)
                {
                    ownConnection = true;
                    con = new BXSqlConnection();
                    con.Open();
                    tran = con.BeginTransaction();
                }

                // Prices for the catalog go first, then CatalogItem_Delete removes the items, all
                // in the same transaction.
                BXCatalogPrice.Delete(catalogId, 0, con, tran);

                using (BXSqlCommand cmd = new BXSqlCommand("CatalogItem_Delete", CommandType.StoredProcedure).InTransaction(tran))
                {
                    cmd.AddParameter("@CatalogId", SqlDbType.Int, catalogId);
                    cmd.ExecuteNonQuery();
                }

                if (ownConnection)
                    tran.Commit();
            }
            catch
            {
                if (ownConnection && tran != null)
                    tran.Rollback();
                throw;
            }
            finally
            {
                if (ownConnection && con != null && con.State == ConnectionState.Open)
                    con.Close();
            }
        }

        public class Scheme : BXScheme<Scheme>
        {
            static Scheme()
            {
                // Table b_CatalogItem under the alias CTLGI; the join aliases below (IC, IR, IE,
                // IT) sit alongside it.
                SetTable("b_CatalogItem", "CTLGI");

                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, false));
                AddField("CatalogId", new BXTableField("CatalogId", SqlDbType.Int, false, 0));
                AddField("VATRateId", new BXTableField("VATRateId", SqlDbType.Int, false, 0));
                AddField("Quantity", new BXTableField("Quantity", SqlDbType.Int, false, 0));
                AddField("Weight", new BXTableField("Weight", SqlDbType.Decimal, false, 0));
                AddField("ProductId", new BXTableField("ProductId", SqlDbType.Int, false, 0));
                AddField("SKUQuantity", new BXTableField("SKUQuantity", SqlDbType.Int, false, 0));
                AddField("Enabled", new BXTableField("Enabled", SqlDbType.Bit, false, true));
                AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
                AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
                AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

                // Joins CatalogId to the catalog's ID under alias IC, with no join type given,
                // while VATRate and Product name Left explicitly.
                AddField("Catalog", new BXSchemeField("Catalog", typeof(BXCatalog),
                    new BXSchemeFieldBase.BXAssignField(SelectField("CatalogId"), "ID", "IC", false)));
                // Left join: an item without a VAT rate (0) is still found, and counts as 0%.
                AddField("VATRate", new BXSchemeField("VATRate", typeof(BXCatalogVATRate),
                    new BXSchemeFieldBase.BXAssignField(SelectField("VATRateId"), "ID", "IR", false, BXSchemeJoinType.Left)));
                // Joins on Id itself, since the item and its IBlock element share a key.
                AddField("IBlockElement", new BXSchemeField("IBlockElement", typeof(BXIBlockElement),
                    new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "ID", "IE", false)));
                // A left self-join, so an item with ProductId 0 (no parent) is still returned with
                // Product empty.
                AddField("Product", new BXSchemeField("Product", typeof(BXCatalogItem),
                    new BXSchemeFieldBase.BXAssignField(SelectField("ProductId"), "ID", "IT", false, BXSchemeJoinType.Left)));
            }

            public BXSchemeFieldBase Id
            {
                get { return GetField("Id"); }
            }

            public BXSchemeFieldBase CatalogId
            {
                get { return GetField("CatalogId"); }
            }

            public BXCatalog.Scheme Catalog
            {
                // The typed nested scheme lets filters and orderings reach fields of the joined
                // catalog.
                get { return (BXCatalog.Scheme)((BXSchemeField)GetField("Catalog")).Scheme; }
            }

            public BXSchemeFieldBase VATRateId
            {
                get { return GetField("VATRateId"); }
            }

            public BXCatalogVATRate.Scheme VATRate
            {
                get { return (BXCatalogVATRate.Scheme)((BXSchemeField)GetField("VATRate")).Scheme; }
            }

            /// <summary>
            /// Mirrors the entity property: the IBlock element key is the Id field.
            /// </summary>
            public BXSchemeFieldBase IBlockElementId
            {
                get { return Id; }
            }

            public BXIBlockElement.Scheme IBlockElement
            {
                get { return (BXIBlockElement.Scheme)((BXSchemeField)GetField("IBlockElement")).Scheme; }
            }

            public BXSchemeFieldBase Quantity
            {
                get { return GetField("Quantity"); }
            }

            public BXSchemeFieldBase Weight
            {
                get { return GetField("Weight"); }
            }

            public BXSchemeFieldBase ProductId
            {
                get { return GetField("ProductId"); }
            }

            public BXCatalogItem.Scheme Product
            {
                get { return (BXCatalogItem.Scheme)((BXSchemeField)GetField("Product")).Scheme; }
            }

            public BXSchemeFieldBase SKUQuantity
            {
                get { return GetField("SKUQuantity"); }
            }

            public BXSchemeFieldBase Enabled
            {
                get { return GetField("Enabled"); }
            }

            public BXSchemeFieldBase CreatedUtc
            {
                get { return GetField("CreatedUtc"); }
            }

            public BXSchemeFieldBase LastUpdatedUtc
            {
                get { return GetField("LastUpdatedUtc"); }
            }

            public BXSchemeFieldBase XmlId
            {
                get { return GetField("XmlId"); }
            }
        }
    }
}
