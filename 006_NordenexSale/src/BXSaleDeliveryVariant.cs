/*
 * Holds one priced delivery option (ID, title, description, currency and cost) of the kind a
 * delivery service adds to a response. Setters are protected internal, so other code outside the
 * assembly and subclasses fixes the values at construction. Strings are stored as empty instead of
 * null and negative costs as zero. The Html methods encode the title and description for page
 * output.
 */
using System.Web;

using Nordenex.Currency;
using Nordenex.Modules;
using Nordenex.Services;

namespace Nordenex.Sale
{
    /// <date>2012-04-10</date>
    public class BXSaleDeliveryVariant
    {
        #region Variables
        private string id = string.Empty;
        private decimal cost;
        private BXCurrency currency;
        private string title = string.Empty;
        private string description = string.Empty;
        #endregion Variables


        #region Constructors
        public BXSaleDeliveryVariant()
        {
        }

        /// <summary>
        /// Assigns through the properties, so the null and negative rules apply here too; a cost of
        /// -5 is stored as 0.
        /// </summary>
        public BXSaleDeliveryVariant(string id, string title, string description, BXCurrency currency, decimal cost)
        {
            this.Id = id;
            this.Title = title;
            this.Description = description;
            this.Currency = currency;
            this.Cost = cost;
        }
        #endregion Constructors


        #region Properties
        /// <summary>ID варианта доставки.</summary>
        /// <date>2012-04-12</date>
        public virtual string Id
        {
            get { return id; }
            protected internal set { id = value ?? string.Empty; }
        }

        /// <summary>Стоимость доставки.</summary>
        /// <date>2012-04-12</date>
        public virtual decimal Cost
        {
            get { return cost; }
            // Zero is kept; only values below zero are replaced.
            protected internal set { cost = value >= 0 ? value : 0; }
        }

        /// <summary>Валюта стоимости доставки.</summary>
        /// <date>2012-04-12</date>
        public virtual BXCurrency Currency
        {
            get { return currency; }
            // Currency may be null, e.g. RUB when no such currency exists.
            protected internal set { currency = value; }
        }

        /// <summary>Название варианта доставки.</summary>
        /// <date>2012-04-12</date>
        public virtual string Title
        {
            get { return title; }
            protected internal set { title = value ?? string.Empty; }
        }

        /// <summary>Название варианта доставки.</summary>
        /// <date>2012-04-12</date>
        public virtual string GetTitleHtml()
        {
            // Encodes the stored field, not the virtual Title, so an override of Title does not
            // change this output.
            return HttpUtility.HtmlEncode(this.title);
        }

        /// <summary>Дополнительное описание варианта доставки.</summary>
        /// <date>2012-04-12</date>
        public virtual string Description
        {
            get { return description; }
            protected internal set { description = value ?? string.Empty; }
        }

        /// <summary>Дополнительное описание варианта доставки.</summary>
        /// <date>2012-04-12</date>
        public virtual string GetDescriptionHtml()
        {
            // Likewise encodes the field rather than the virtual Description.
            return HttpUtility.HtmlEncode(this.description);
        }
        #endregion Properties
    }

}
