/*
 * Holds one catalog price for a client, computed once in the constructor without any discount. The
 * constructor copies the price type, the quantity threshold and the item's VAT rate. It then asks
 * BXCatalogPrice.CalculatePrice for the marked price and VAT in the requested currency, rounded to
 * the price type's decimal places. The selling price starts equal to the marked price, and the
 * adjustment stays zero. The price type and currency objects are loaded lazily by id, and the
 * string properties format amounts through the currency when one resolves.
 */
using System;
using System.Globalization;
using System.Threading;
using Nordenex.Catalog;
using Nordenex.Currency;

namespace Nordenex.Catalog
{
	public class BXCatalogClientPrice
	{
		private int userId = 0;

		private int priceTypeId = 0;
		private BXCatalogPriceType priceType = null;

		private int currencyId = 0;
		private BXCurrency currency = null;

		private decimal markedPrice = 0.0m;
		private decimal adjustment = 0.0m;
		private decimal sellingPrice = 0.0m;

		private int quantityFrom = 0;

		private bool isVATIncluded = false;
		private decimal vatRate = 0.0m;
		private decimal vat = 0.0m;

		/// <summary>
		/// Конструктор для цен не учитывающих скидки.
		/// </summary>
		/// <param name="item"></param>
		/// <param name="price"></param>
		/// <param name="userId"></param>
		/// <param name="currencyId"></param>
		/// <param name="isVATIncluded"></param>
		public BXCatalogClientPrice(
			BXCatalogItem item,
			BXCatalogPrice price,
			int userId,
			int currencyId,
			bool isVATIncluded
		)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			if (price == null)
				throw new ArgumentNullException("price");

			this.userId = userId;
			this.priceTypeId = price.PriceTypeId;
			this.priceType = price.PriceType;
			this.quantityFrom = price.QuantityFrom;

			// An item with no VAT rate is treated as having a rate of 0.
			this.vatRate = item.VATRate != null ? item.VATRate.Value : 0.0m;
			this.isVATIncluded = isVATIncluded;

			this.currencyId = currencyId;
			// PriceRoundDecimalPlaces reads PriceType. If price.PriceType was null, that read may
			// load the price type by id here, and with no valid price type it falls back to 2
			// places.
			BXCatalogPrice.CalculatePrice(price, this.currencyId, this.vatRate, this.isVATIncluded, this.PriceRoundDecimalPlaces, out this.markedPrice, out this.vat);

			// This constructor applies no adjustment, so the selling price equals the marked price
			// and Adjustment stays 0.
			this.sellingPrice = this.markedPrice;
		}

		public int UserId
		{
			get { return this.userId; }
		}

		public int PriceTypeId
		{
			get { return this.priceTypeId; }
		}

		public BXCatalogPriceType PriceType
		{
			get
			{
				// A non-positive id means there is no price type, so no lookup is made. The ??
				// assignment stores the loaded object so later reads skip GetById, but a null
				// lookup result is not stored and is retried on each read.
				if (this.priceTypeId <= 0)
					return null;

				return this.priceType ?? (this.priceType = BXCatalogPriceType.GetById(this.priceTypeId));
			}
		}

		public String PriceTypeName
		{
			get
			{
				if (this.PriceType == null)
					return String.Empty;

				return this.PriceType.GetLocalizedName();
			}
		}

		public int PriceRoundDecimalPlaces
		{
			get
			{
				if (this.PriceType == null)
					return 2;

				return this.PriceType.RoundDecimalPlaces;
			}
		}

		public int CurrencyId
		{
			get { return this.currencyId; }
		}

		public BXCurrency Currency
		{
			get
			{
				// This follows the same lazy-load rule as PriceType: no lookup for a non-positive
				// id, and only a non-null result is kept in the field.
				if (this.currencyId <= 0)
					return null;

				return this.currency ?? (this.currency = BXCurrency.GetById(this.currencyId));
			}
		}

		public String CurrencyName
		{
			get
			{
				if (this.Currency == null)
					return String.Empty;

				return this.Currency.GetSymbol();
			}
		}

		private String MoneyToString(decimal val)
		{
			if (this.Currency != null)
				return this.Currency.MoneyToString(val);

			// Without a currency that resolves, the amount uses the current thread culture's
			// currency pattern, so the symbol shown depends on the request culture rather than on
			// the price.
			return val.ToString("C", Thread.CurrentThread.CurrentCulture.NumberFormat);
		}

		public decimal MarkedPrice
		{
			get { return this.markedPrice; }
		}
		public String MarkedPriceAsString
		{
			get { return MoneyToString(this.markedPrice); }
		}

		public decimal Adjustment
		{
			get { return this.adjustment; }
		}
		public String AdjustmentAsString
		{
			get { return MoneyToString(this.adjustment); }
		}

		public decimal SellingPrice
		{
			get { return this.sellingPrice; }
		}
		public String SellingPriceAsString
		{
			get { return MoneyToString(this.sellingPrice); }
		}

		public int QuantityFrom
		{
			get { return this.quantityFrom; }
		}
		public String QuantityFromAsString
		{
			get { return this.quantityFrom.ToString(); }
		}

		public bool IsVATIncluded
		{
			get { return this.isVATIncluded; }
		}

		public decimal VATRate
		{
			get { return this.vatRate; }
		}
		public String VATRateAsString
		{
			// The rate is written with invariant culture and three decimals whatever the user's
			// culture; for example, a rate of 18 gives "18.000".
			get { return this.vatRate.ToString("F3", CultureInfo.InvariantCulture.NumberFormat); }
		}

		public decimal VAT
		{
			get { return this.vat; }
		}
		public String VATAsString
		{
			get { return MoneyToString(this.vat); }
		}
	}
}
