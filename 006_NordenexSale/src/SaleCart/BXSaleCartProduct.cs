/*
 * Holds the display and pricing data for one cart item, with section ids and properties created on
 * first access so that they are never null. The cost methods derive totals from Price, VatRate,
 * VatIncluded and QuantityInCart. When PriceCurrency differs from the national currency, they
 * convert through BXCurrency. PriceCurrency must be set before these methods are called, because
 * they read its Id.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

using Nordenex;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Catalog;
using Nordenex.Services.Js;
using Nordenex.Currency;
using Nordenex.DataLayer;
using Nordenex.Components;
using Nordenex.Sale.SaleCart;

namespace Nordenex.Sale.SaleCart
{
	public class BXSaleCartProduct
	{
		IList<int> sectionIds = null;
		/// <summary>
		/// Created on first access, so callers can add to it without checking for null.
		/// </summary>
		public IList<int> SectionIds { get { return sectionIds ?? (sectionIds = new List<int>()); } }

		int couponId = 0;
		public int CouponId { get { return this.couponId; } set { this.couponId = value; } }

		string imageUrl = null;
		public string ImageUrl { get { return this.imageUrl; } set { this.imageUrl = value; } }

		bool hasBXFileImage = false;
		public bool HasBXFileImage { get { return this.hasBXFileImage; } set { this.hasBXFileImage = value; } }

		BXFile image = null;
		public BXFile Image { get { return this.image; } set { this.image = value; } }

		IDictionary<string, BXSaleCartProductProperty> properties = null;
		public IDictionary<string, BXSaleCartProductProperty> Properties { get { return this.properties ?? (this.properties = new Dictionary<string, BXSaleCartProductProperty>()); } }

		bool canBuyMoreThenExists = false;
		public bool CanBuyMoreThenExists { get { return this.canBuyMoreThenExists; } set { this.canBuyMoreThenExists = value; } }

		int cartItemId = 0;
		public int CartItemId { get { return this.cartItemId; } set { this.cartItemId = value; } }

		int elementId = 0;
		public int ElementId { get { return this.elementId; } set { this.elementId = value; } }

		string elementCode = null;
		public string ElementCode { get { return this.elementCode; } set { this.elementCode = value; } }

		string catalogCode = null;
		public string CatalogCode { get { return this.catalogCode; } set { this.catalogCode = value; } }

		bool hasProductInfo = false;
		public bool HasProductInfo { get { return this.hasProductInfo; } set { this.hasProductInfo = value; } }

		bool notifyWhenInStock = false;
		public bool NotifyWhenInStock { get { return this.notifyWhenInStock; } set { this.notifyWhenInStock = value; } }

		bool isPutAside = false;
		public bool IsPutAside { get { return this.isPutAside; } set { this.isPutAside = value; } }

		decimal weight = 0;
		public decimal Weight { get { return this.weight; } set { this.weight = value; } }

		int quantityInStock = 0;
		public int QuantityInStock { get { return this.quantityInStock; } set { this.quantityInStock = value; } }

		int quantityInCart = 0;
		public int QuantityInCart { get { return this.quantityInCart; } set { this.quantityInCart = value; } }

		string name = null;
		public string Name { get { return this.name; } set { this.name = value; } }

		string detailUrl = null;
		public string DetailUrl { get { return this.detailUrl; } set { this.detailUrl = value; } }

		decimal price = 0;
		public decimal Price { get { return this.price; } set { this.price = value; } }

		BXCurrency priceCurrency = null;
		public BXCurrency PriceCurrency { get { return this.priceCurrency; } set { this.priceCurrency = value; } }

		bool vatIncluded = false;
		public bool VatIncluded { get { return this.vatIncluded; } set { this.vatIncluded = value; } }

		decimal vatRate = 0;
		public decimal VatRate { get { return this.vatRate; } set { this.vatRate = value; } }

		decimal vatValue = 0;
		public decimal VatValue { get { return this.vatValue; } set { this.vatValue = value; } }

		decimal discountValue = 0;
		public decimal DiscountValueNationalCurrency { get { return this.discountValue; } set { this.discountValue = value; } }

		string discountName = null;
		public string DiscountName { get { return this.discountName; } set { this.discountName = value; } }

		public int CatalogId { get; set; }
		public string DiscountedPriceDisplayHtml { get; set; }

		public decimal GetTotalCost()
		{
			// VAT is added only when it is not already in the price and the rate, a percentage, is
			// non-zero. For example, price 100, rate 20, VAT not included and quantity 3 give 100
			// × 1.2 × 3 = 360; with VAT included the result is 300.
			return (!this.VatIncluded && this.VatRate != 0 ? this.Price * (1M + this.VatRate / 100) : this.Price) * this.QuantityInCart;
		}

		public decimal GetTotalCostNationalCurrency()
		{
			// Currencies are compared by Id, and when they match no conversion is done.
			if (this.priceCurrency.Id == BXCurrency.NationalCurrency.Id)
				return this.GetTotalCost();

			return BXCurrency.ConvertMoney(this.GetTotalCost(), this.priceCurrency, BXCurrency.NationalCurrency);
		}

		public decimal GetVatValueNationalCurrency()
		{
			// The stored VAT is returned unchanged only when it is positive and already in the
			// national currency; every other case, including a zero amount in the national
			// currency, goes through ConvertMoney.
			if (this.priceCurrency.Id == BXCurrency.NationalCurrency.Id && this.VatValue > 0)
				return this.VatValue;

			return BXCurrency.ConvertMoney(this.VatValue, this.priceCurrency, BXCurrency.NationalCurrency);
		}
	}
}
