using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.Catalog;
using Nordenex.DataLayer;
using Nordenex.Currency;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Sale.SaleCart;
namespace Nordenex.Sale
{
	/// <summary>
	/// Defines basket item record.
	/// </summary>
	public class BXSaleProduct : BXEntity<BXSaleProduct, BXSaleProductCollection, BXSaleProduct.Scheme>
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXSaleProduct"/> class.
		/// </summary>
		public BXSaleProduct()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXSaleProduct"/> class.
		/// </summary>
		/// <param name="textEncoder">The text encoder.</param>
		public BXSaleProduct(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}
		#endregion // Constructors

		#region Properties
		/// <summary>
		/// Gets or sets basket item identifier.
		/// </summary>
		public int Id
		{
			get { return GetValueOrDefault<int>("Id", 0); }
			set { SetValue("Id", value); }
		}

		/// <summary>
		/// Gets or sets product order ID.
		/// </summary>
		public int OrderId
		{
			get { return GetValueOrDefault<int>("OrderId", 0); }
			set
			{
				SetValue("OrderId", value);
				// Changing the order id drops the cached joined Order, so the next read of Order
				// loads the new one.
				values.Remove("Order");
			}
		}

		/// <summary>
		/// Gets or sets product coupon ID.
		/// </summary>
		public int CouponId
		{
			get { return GetValueOrDefault<int>("CouponId", 0); }
			set { SetValue("CouponId", value); }
		}

		/// <summary>
		/// Gets or sets product name.
		/// </summary>
		public string Name
		{
			// The getter returns the encoded name while the setter stores raw text, so copying
			// Name from one product to another encodes it twice.
			get { return TextEncoder.Encode(GetValueOrDefault<string>("Name", string.Empty)); }
			set { SetValue("Name", value ?? string.Empty); }
		}

		/// <summary>
		/// Price is cached in this field after the first read and on every set; the cache and the
		/// stored value change together only through this property.
		/// </summary>
		decimal? price = null;
		/// <summary>
		/// Gets or sets product price.
		/// </summary>
		public decimal Price
		{
			// GetValue is used with no default, unlike most properties here, so reading Price
			// before it is loaded or set depends on what GetValue does with a missing value.
			get { return (decimal)(price ?? (price = GetValue<decimal>("Price"))); }
			set { SetValue("Price", (decimal)(price = value)); }
		}

		/// <summary>
		/// Gets product detail page URL.
		/// </summary>
		public string DetailUrl
		{
			get { return GetValueOrDefault<string>("DetailUrl", string.Empty); }
			set { SetValue("DetailUrl", value ?? string.Empty); }
		}

		/// <summary>
		/// Gets or sets product quantity.
		/// </summary>
		public int Quantity
		{
			get { return GetValueOrDefault<int>("Quantity", 0); }
			set { SetValue("Quantity", value); }
		}

		/// <summary>
		/// Gets or sets whether price includes VAT.
		/// </summary>
		public bool VatIncluded
		{
			// When VatIncluded was never set, the price counts as already including VAT.
			get { return GetValueOrDefault<bool>("VatIncluded", true); }
			set { SetValue("VatIncluded", value); }
		}

		decimal? vatRate = null;
		/// <summary>
		/// Gets or sets product tax value, in %.
		/// </summary>
		public decimal VatRate
		{
			get { return (decimal)(vatRate ?? (vatRate = GetValueOrDefault<decimal>("VatRate", 0M))); }
			set { SetValue("VatRate", (decimal)(vatRate = value)); }
		}

		/// <summary>
		/// Gets product cost, including VAT.
		/// </summary>
		/// <returns>Product cost.</returns>
		public decimal GetUnitCost()
		{
			// VAT is added only when the price excludes it. Example: price 100, rate 20, not
			// included gives 100 * 1.2 = 120.
			if (!VatIncluded && (VatRate != 0))
				return Price * (1 + (VatRate / 100));
			else
				return Price;
		}

		/// <summary>
		/// Gets new product total cost (taking into account the product quantity).
		/// It's a product of product cost by quantity.
		/// </summary>
		/// <returns>Product unit cost.</returns>
		public decimal GetTotalCost()
		{
			// The unit cost already includes VAT, so 120 * 3 gives 360.
			return GetUnitCost() * Quantity;
		}

		/// <summary>
		/// Gets product tax cost.
		/// </summary>
		public decimal GetVatSum()
		{
			// These are per-unit amounts, not multiplied by Quantity. Included: 120 * 20 / 120 =
			// 20. Excluded: 100 * 20 / 100 = 20.
			if ((VatRate == 0) || (Price == 0))
				return 0;

			if (VatIncluded)
				return Price * VatRate / (100 + VatRate);
			else
				return Price * VatRate / 100;
		}

		/// <summary>
		/// Gets or sets product weight.
		/// </summary>
		public decimal Weight
		{
			get { return GetValueOrDefault<decimal>("Weight", 0M); }
			set { SetValue("Weight", value); }
		}

		/// <summary>
		/// Gets or sets name of discount applied to this product.
		/// </summary>
		public string DiscountName
		{
			get { return TextEncoder.Encode(GetValueOrDefault<string>("DiscountName", string.Empty)); }
			set { SetValue("DiscountName", value ?? string.Empty); }
		}

		/// <summary>
		/// Gets or sets discount size (in percents).
		/// </summary>
		public decimal DiscountValue
		{
			get { return GetValue<decimal>("DiscountValue"); }
			set { SetValue("DiscountValue", value); }
		}

		/// <summary>
		/// Gets or sets element(product or offer) identifier in the source catalog.
		/// </summary>
		public int CartElementId
		{
			get { return GetValue<int>("CartElementId"); }
			set { SetValue("CartElementId", value); }
		}

		/// <summary>
		/// Gets or sets element external identifier in the source catalog.
		/// </summary>
		public string CartElementCode
		{
			get { return GetValue<string>("CartElementCode"); }
			set { SetValue("CartElementCode", value); }
		}

		/// <summary>
		/// Gets or sets catalog external identifier where the element (product or offer) belongs.
		/// </summary>
		public string CartCatalogCode
		{
			get { return GetValue<string>("CartCatalogCode"); }
			set { SetValue("CartCatalogCode", value); }
		}

		/// <summary>
		/// Gets or sets who resolver.
		/// </summary>
		public string CartResolverId
		{
			get { return GetValue<string>("CartResolverId"); }
			set { SetValue("CartResolverId", value); }
		}

		#region Joined fields
		/// <summary>
		/// Gets an order record.
		/// </summary>
		public BXSaleOrder Order
		{
			get { return GetJoinedEntity<BXSaleOrder, BXSaleOrderCollection, BXSaleOrder.Scheme>("Order", "Order", "OrderId"); }
		}
		#endregion // Joined fields
		#endregion // Properties

		#region IBXCustomFieldEditor Members

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return BXSaleModuleConfiguration.SaleProductId; }
		}

		protected override string CustomFieldsKey
		{
			get { return BXSaleModuleConfiguration.SaleProductId; }
		}

		/// <summary>
		/// Every id maps to the same key, so all products share one set of custom fields.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return BXSaleModuleConfiguration.SaleProductId;
		}
		#endregion // IBXCustomFieldEditor Members

		#region Methods
		/// <summary>
		/// Creates sale product item from cart product item.
		/// </summary>
		/// <param name="product">Cart product item.</param>
		/// <param name="orderId">Order ID.</param>
		/// <param name="resolverId">Resolver identifier.</param>
		/// <param name="orderCurrencyId">Sale order currency ID.</param>
		/// <returns>Record of BXSaleProduct type defined with all the necessary parameters.</returns>
		public static BXSaleProduct CreateFromSaleCartProduct(BXSaleCartProduct product, int orderId, string resolverId, int orderCurrencyId)
		{
			if (product == null)
				throw new ArgumentNullException("product");

			// Create new blank product
			BXSaleProduct result = new BXSaleProduct();

			result.DetailUrl = product.DetailUrl;
			result.DiscountName = product.DiscountName;
			// The value copied is the one in national currency, while Price below is converted to
			// the order currency, so the two may be in different currencies.
			result.DiscountValue = product.DiscountValueNationalCurrency;
			result.CouponId = product.CouponId;
			result.Name = product.Name;
			// The catalog price is converted from the product's currency into the order currency
			// before it is stored.
			result.Price = product.PriceCurrency.ConvertMoney(product.Price, orderCurrencyId); // Note that product.Price is product price in product catalog.
			result.VatIncluded = product.VatIncluded;
			result.VatRate = product.VatRate;									// VAT, in percents
			result.OrderId = orderId;											// New order ID
			result.Weight = product.Weight;										// Product weight


			result.Quantity = product.QuantityInCart;							// Product quantity
			result.CartElementCode = product.ElementCode;						// Source product identifier in catalog (if product was resolved by catalog)
			result.CartElementId = product.ElementId;							// Source product identifier in catalog (if product was resolved by catalog)
			result.CartCatalogCode = product.CatalogCode;						// Source catalog identifier (if product was resolved by catalog)
			result.CartResolverId = resolverId;									// Resolver identifier (if product was resolved by resolver)
			// CouponId is assigned again with the same value as above.
			result.CouponId = product.CouponId;

			return result;
		}

		/// <summary>
		/// Returns converted total cost of product.
		/// </summary>
		/// <param name="dstCurrency">Currency to convert product price to.</param>
		/// <returns>Converted total cost of product.</returns>
		public decimal GetConvertedCost(BXCurrency dstCurrency)
		{
			return GetConvertedCost(dstCurrency.Id);
		}

		/// <summary>
		/// Returns converted total cost of product.
		/// </summary>
		/// <param name="dstCurrencyId">ID of currency to convert product price to.</param>
		/// <returns>Converted total cost of product.</returns>
		public decimal GetConvertedCost(int dstCurrencyId)
		{
			// The cost is assumed to be in the order's currency and is converted from it. This
			// loads the joined Order, so OrderId must point to an existing order.
			return Order.Currency.ConvertMoney(GetTotalCost(), dstCurrencyId);
		}
		#endregion // Methods

		#region Inner types
		/// <summary>
		/// Provides scheme definition of basket item.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			#region Constructors
			/// <summary>
			/// Initializes the <see cref="Scheme"/> class.
			/// </summary>
			static Scheme()
			{
				// Prod is the table alias. The joined Order uses SO and links this OrderId to the
				// order's ID column.
				SetTable("b_SaleProduct", "Prod");

				// Scheme fields

				// Primary key
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));

				// Order ID
				AddField("OrderId", new BXTableField("OrderId", SqlDbType.Int, false));

				// Product name
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));

				// Detail page URL
				AddField("DetailUrl", new BXTableField("DetailUrl", SqlDbType.NVarChar, false));

				// Product price
				AddField("Price", new BXTableField("Price", SqlDbType.Decimal, false));

				// Product quantity
				AddField("Quantity", new BXTableField("Quantity", SqlDbType.Int, false));

				// Includes VAT
				AddField("VatIncluded", new BXTableField("VatIncluded", SqlDbType.Bit, false));

				// Product tax value, in %.
				AddField("VatRate", new BXTableField("VatRate", SqlDbType.Decimal, false, 0));

				// Product weight.
				AddField("Weight", new BXTableField("Weight", SqlDbType.Decimal, false, 0));

				// Coupon ID, if provided
				AddField("CouponId", new BXTableField("CouponId", SqlDbType.Int, true));

				// Name of discounted name applied to this product
				AddField("DiscountName", new BXTableField("DiscountName", SqlDbType.NVarChar, 255, false));

				// Discount value applied to this product
				AddField("DiscountValue", new BXTableField("DiscountValue", SqlDbType.Decimal, false, 0));

				// ID of a resolver application to this product
				AddField("CartResolverId", new BXTableField("CartResolverId", SqlDbType.NVarChar, 50, false));

				// ID of element (product or offer) properties in the source catalog
				AddField("CartElementId", new BXTableField("CartElementId", SqlDbType.Int, true, 0));

				// Prduct identifier in the source catalog
				AddField("CartElementCode", new BXTableField("CartElementCode", SqlDbType.NVarChar, 255, true));

				// Catalog identifier of element (product or offer) properties in the source catalog
				AddField("CartCatalogCode", new BXTableField("CartCatalogCode", SqlDbType.NVarChar, 255, true));

				#region Joined fields
				// Order record joined by order ID
				AddField("Order", new BXSchemeField("Order", typeof(BXSaleOrder), new BXSchemeFieldBase.BXAssignField(SelectField("OrderId"), "ID", "SO", false)));
				#endregion // Joined fields
			}
			#endregion // Constructors

			#region Properties
			/// <summary>
			/// Gets basket item ID field.
			/// </summary>
			public BXSchemeFieldBase Id
			{
				get { return GetField("Id"); }
			}

			/// <summary>
			/// Gets order ID field.
			/// </summary>
			public BXSchemeFieldBase OrderId
			{
				get { return GetField("OrderId"); }
			}

			/// <summary>
			/// Gets coupon ID field.
			/// </summary>
			public BXSchemeFieldBase CouponId
			{
				get { return GetField("CouponId"); }
			}

			/// <summary>
			/// Gets cart element identifier field.
			/// </summary>
			public BXSchemeFieldBase CartElementId
			{
				get { return GetField("CartElementId"); }
			}

			/// <summary>
			/// Gets cart element code field.
			/// </summary>
			public BXSchemeFieldBase CartElementCode
			{
				get { return GetField("CartElementCode"); }
			}

			/// <summary>
			/// Gets cart catalog code field.
			/// </summary>
			public BXSchemeFieldBase CartCatalogCode
			{
				get { return GetField("CartCatalogCode"); }
			}

			/// <summary>
			/// Gets cart resolver identifier field.
			/// </summary>
			public BXSchemeFieldBase CartResolverId
			{
				get { return GetField("CartResolverId"); }
			}


			/// <summary>
			/// Gets basket item name field.
			/// </summary>
			public BXSchemeFieldBase Name
			{
				get { return GetField("Name"); }
			}

			/// <summary>
			/// Gets detail page URL field.
			/// </summary>
			public BXSchemeFieldBase DetailUrl
			{
				get { return GetField("DetailUrl"); }
			}

			/// <summary>
			/// Gets product price field.
			/// </summary>
			public BXSchemeFieldBase Price
			{
				get { return GetField("Price"); }
			}

			/// <summary>
			/// Gets whether price includes VAT.
			/// </summary>
			public BXSchemeFieldBase VatIncluded
			{
				get { return GetField("VatIncluded"); }
			}

			/// <summary>
			/// Gets product quantity field.
			/// </summary>
			public BXSchemeFieldBase Quantity
			{
				get { return GetField("Quantity"); }
			}

			/// <summary>
			/// Gets tax rate.
			/// </summary>
			public BXSchemeFieldBase VatRate
			{
				get { return GetField("VatRate"); }
			}

			/// <summary>
			/// Gets product weight.
			/// </summary>
			public BXSchemeFieldBase Weight
			{
				get { return GetField("Weight"); }
			}

			/// <summary>
			/// Gets discount name.
			/// </summary>
			public BXSchemeFieldBase DiscountName
			{
				get { return GetField("DiscountName"); }
			}

			/// <summary>
			/// Gets discount value.
			/// </summary>
			public BXSchemeFieldBase DiscountValue
			{
				get { return GetField("DiscountValue"); }
			}


			/// <summary>
			/// Gets Order record.
			/// </summary>
			public BXSaleOrder.Scheme Order
			{
				get { return (BXSaleOrder.Scheme)((BXSchemeField)GetField("Order")).Scheme; }
			}
			#endregion // Properties
		}
		#endregion // Inner types
	}
}
