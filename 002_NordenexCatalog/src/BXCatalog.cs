using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.IBlock;

namespace Nordenex.Catalog
{
	/// <summary>
	/// A trade catalog: an info-block whose elements are sold. The catalog shares its Id with the
	/// info-block; a catalog of offers (SKUs) is linked to the catalog of its products.
	/// </summary>
	public class BXCatalog : BXEntity<BXCatalog, BXCatalogCollection, BXCatalog.Scheme>
	{
		/// <summary>
		/// Operations (permissions) of the catalog module.
		/// </summary>
		public static class Operations
		{
			/// <summary>Managing the catalog.</summary>
			public static readonly string AdminManagement = "CatalogAdminManagement";

			public static string[] GetNames()
			{
				return new string[] { AdminManagement };
			}
		}

		public override string ModuleId
		{
			get { return BXCatalogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "Catalog"; }
		}

		protected override string CustomFieldsKey
		{
			get { return "Catalog"; }
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return "Catalog";
		}

		public int Id
		{
			get { return GetValueOrDefault<int>("Id", 0); }
			set
			{
				SetValue("Id", value);
				values.Remove("IBlock");
			}
		}

		/// <summary>
		/// Same value as Id, since the catalog is keyed by its info-block.
		/// </summary>
		public int IBlockId
		{
			get { return Id; }
		}

		public BXIBlock IBlock
		{
			get
			{
				return GetJoinedEntity<BXIBlock, BXIBlockCollection, BXIBlock.Scheme>
					("IBlock", "IBlock", "Id");
			}
		}

		/// <summary>
		/// When set, an item cannot be bought in a larger quantity than it has in stock.
		/// </summary>
		public bool CheckStockAvailability
		{
			get { return GetValueOrDefault<bool>("CheckStockAvailability", false); }
			set { SetValue("CheckStockAvailability", value); }
		}

		public int VATRateId
		{
			get { return GetValueOrDefault<int>("VATRateId", 0); }
			set { SetValue("VATRateId", value); }
		}

		/// <summary>
		/// The catalog of this catalog's offers, or null when it has none.
		/// </summary>
		public BXCatalog GetSKUCatalog()
		{
			int skuCatalogId = GetValueOrDefault<int>("SKUCatalogId", 0);
			return skuCatalogId > 0 ? GetById(skuCatalogId) : null;
		}

		/// <summary>
		/// Links the catalog of offers and saves the link at once; 0 removes it.
		/// </summary>
		public void SetSKUCatalog(int skuCatalogId)
		{
			SetValue("SKUCatalogId", skuCatalogId > 0 ? skuCatalogId : 0);
			Save();
		}

		/// <summary>
		/// Takes the sold quantities off the stock of their catalog items, inside the helper's
		/// transaction. An item that is not found, or whose catalog checks the stock and has too
		/// few, is named in errors and left unchanged; the result is false then.
		/// </summary>
		public static bool UpdateBalance(BalanceInfo[] products, BXSqlTransactionHelper helper, List<string> errors)
		{
			if (products == null)
				throw new ArgumentNullException("products");
			if (helper == null)
				throw new ArgumentNullException("helper");

			bool result = true;
			foreach (BalanceInfo product in products)
			{
				BXQueryParams queryParams = new BXQueryParams(BXPagingOptions.Top(1));
				queryParams.Transaction = helper.Transaction;
				BXCatalogItemCollection items = BXCatalogItem.GetList(
					new BXFilter(new BXFilterItem(BXCatalogItem.Fields.Id, BXSqlFilterOperators.Equal, product.ElementId)),
					null,
					new BXSelectAdd(BXCatalogItem.Fields.Catalog),
					queryParams);

				if (items.Count == 0)
				{
					if (errors != null)
						errors.Add(string.Format(BXCatalogModule.GetMessageRaw("Error.CatalogItemNotFound"), product.ElementId));
					result = false;
					continue;
				}

				BXCatalogItem item = items[0];
				if (item.Catalog != null && item.Catalog.CheckStockAvailability && item.Quantity < product.Quantity)
				{
					if (errors != null)
						errors.Add(string.Format(BXCatalogModule.GetMessageRaw("Error.NotEnoughQuantity"), product.ElementId, item.Quantity));
					result = false;
					continue;
				}

				item.Quantity -= product.Quantity;
				item.Update(helper.Connection, helper.Transaction);
			}

			return result;
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_Catalog", "Ctlg");

				// Id is not generated here; it takes the info-block id.
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, false));
				AddField("CheckStockAvailability", new BXTableField("CheckStockAvailability", SqlDbType.Bit, false, false));
				AddField("VATRateId", new BXTableField("VATRateId", SqlDbType.Int, false, 0));
				AddField("SKUCatalogId", new BXTableField("SKUCatalogId", SqlDbType.Int, false, 0));

				AddField("IBlock", new BXSchemeField("IBlock", typeof(BXIBlock),
					new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "ID", "CB", false)));
			}

			public BXIBlock.Scheme IBlock
			{
				get { return (BXIBlock.Scheme)((BXSchemeField)GetField("IBlock")).Scheme; }
			}
		}
	}
}
