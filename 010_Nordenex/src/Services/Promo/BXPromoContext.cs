/*
 * Pairs a promo rule with the item it is evaluated against. The constructor goes through the
 * property setters, so a null rule or item throws ArgumentNullException.
 */
using System;

namespace Nordenex.Services.Promo
{
    public class BXPromoContext
    {
        #region .Contructors

        public BXPromoContext(BXPromoRule rule, BXPromoItem item)
        {
            this.Rule = rule;
            this.Item = item;
        }

        #endregion

        #region .Properties

        private BXPromoRule rule;
        public BXPromoRule Rule
        {
            get { return this.rule; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                this.rule = value;
            }
        }

        private BXPromoItem item;
        public BXPromoItem Item
        {
            get { return this.item; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                this.item = value;
            }
        }

        #endregion

        #region .Methods

        /// <summary>
        /// A null or empty Identity gives 0 and false without parsing; otherwise Int32.TryParse
        /// decides, so "42" yields 42 and true, while "abc" or "3000000000" yields false.
        /// </summary>
        public Boolean TryGetItemIdentityAsInt32(out Int32 result)
        {
            if (String.IsNullOrEmpty(this.item.Identity))
            {
                result = 0;
                return false;
            }
            return Int32.TryParse(this.item.Identity, out result);
        }

        /// <summary>
        /// Works like the 32-bit version but with Int64 range, so "3000000000" parses here.
        /// </summary>
        public Boolean TryGetItemIdentityAsLong(out Int64 result)
        {
            if (String.IsNullOrEmpty(this.item.Identity))
            {
                result = 0L;
                return false;
            }
            return Int64.TryParse(this.item.Identity, out result);
        }

        #endregion
    }
}
