/*
 * Pairs a payment request with its response, creating each one lazily on first access. Reading
 * Response first also creates Request, because the response is built from it. After that, both
 * properties keep returning the same objects.
 */
using System.Web;

using Nordenex.Services;

namespace Nordenex.Sale
{
    /// <date>2012-04-30</date>
    public class BXSalePaymentContext
    {
        #region Variables
        private BXSalePaymentRequest request;
        private BXSalePaymentResponse response;
        #endregion Variables


        #region Properties
        public BXSalePaymentRequest Request
        {
            get { return this.request ?? (this.request = new BXSalePaymentRequest()); }
        }

        public BXSalePaymentResponse Response
        {
            get { return this.response ?? (this.response = new BXSalePaymentResponse(this.Request)); }
        }
        #endregion Properties
    }
}
