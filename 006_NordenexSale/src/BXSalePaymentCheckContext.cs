/*
 * Prepares and runs a payment check for one order. The constructor works through a chain of steps:
 * the paid check, a config lookup by the order's payment system, controller info, the support
 * flag, and request and response creation. It stops at the first failure, records it in Error and
 * leaves the later members null. ProcessRequest runs the request and then the response only while
 * no error is recorded. Both objects hold this context, and through it they can set Error and
 * ErrorText.
 */
using System;
using System.Linq;

using Nordenex.Catalog;
using Nordenex.DataLayer;

namespace Nordenex.Sale
{
    public class BXSalePaymentCheckContext
    {
        private BXSaleOrder order;
        private BXSalePaymentCheckRequest request;
        private BXSalePaymentCheckResponse response;
        private BXSalePaymentSystemConfig config;
        private BXSalePaymentCheckError error;
        private string errorText = string.Empty;

        public BXSalePaymentCheckContext(BXSaleOrder order)
        {
            if (order == null)
                throw new ArgumentNullException("order");

            this.order = order;

            // Example: Sum 100 with SumPaid 100 counts as paid even when Paid is false; no config
            // is loaded, so Config stays null.
            if (order.Paid || (order.SumPaid >= order.Sum))
            {
                this.error = BXSalePaymentCheckError.AlreadyPaid;
                return;
            }

            BXSalePaymentSystemConfigCollection configs;
            try
            {
                //получаем доступный в данной платежной системе конфиг
                configs = BXSalePaymentSystemConfig.GetList(
                    new BXFilter(new BXFilterItem(BXSalePaymentSystemConfig.Fields.PaymentSystemId, BXSqlFilterOperators.Equal, order.PaymentSystemId)),
                    null, null,
                    new BXQueryParams(new BXPagingOptions(0, 1))
                    );

                if (configs.Count == 0)
                {
                    this.error = BXSalePaymentCheckError.ConfigNotFound;
                    return;
                }

                this.config = configs[0];
                // The order is handed to the controller settings before the controller info is
                // read from the config.
                this.config.ControllerSettings.Order = order;
            }
            catch
            {
                // Any exception from the lookup or from setting the order is reported as
                // ConfigNotFound and is not rethrown.
                this.error = BXSalePaymentCheckError.ConfigNotFound;
                return;
            }

            BXSalePaymentControllerInfo controllerInfo = config.ControllerInfo;
            if (controllerInfo == null)
            {
                this.error = BXSalePaymentCheckError.ControllerInfoNotFound;
                return;
            }

            if (!controllerInfo.IsPaymentCheckSupported)
            {
                this.error = BXSalePaymentCheckError.NotSupported;
                return;
            }

            this.request = controllerInfo.CreatePaymentCheckRequest();
            if (this.request == null)
            {
                this.error = BXSalePaymentCheckError.RequestCreation;
                return;
            }

            this.response = controllerInfo.CreatePaymentCheckResponse();
            if (this.response == null)
            {
                this.error = BXSalePaymentCheckError.ResponseCreation;
                return;
            }

            // Both objects reference this context, so the request's processing can record an error
            // that ProcessRequest checks.
            this.request.Context = this.response.Context = this;
        }

        public BXSaleOrder Order
        { get { return (this.order); } }

        public BXSalePaymentCheckRequest Request
        { get { return (this.request); } }

        public BXSalePaymentCheckResponse Response
        { get { return (this.response); } }

        public BXSalePaymentSystemConfig Config
        { get { return (this.config); } }

        public virtual void ProcessRequest()
        {
            if (this.error != BXSalePaymentCheckError.None)
                return;

            // Reached only when Error is None but a member is missing, for example when Error was
            // reset to None after a construction step failed.
            if (this.request == null)
                throw new InvalidOperationException("Could not find Request");

            if (this.response == null)
                throw new InvalidOperationException("Could not find Response");

            this.request.Process();
            // Checked again after the request, so an error it recorded keeps the response from
            // running.
            if (this.error != BXSalePaymentCheckError.None)
                return;

            this.response.Process();
        }

        public virtual BXSalePaymentCheckError Error
        {
            get { return (this.error); }
            protected internal set { this.error = value; }
        }

        public virtual string ErrorText
        {
            get { return (this.errorText); }
            // A null text is stored as an empty string.
            protected internal set { this.errorText = value ?? string.Empty; }
        }
    }
}
