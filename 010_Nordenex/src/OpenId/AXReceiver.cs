using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;

using Nordenex.OpenId.PlugIns.Extensions;

namespace Nordenex.OpenId
{
    /// <summary>
    /// The Receiver class is used to verify the response received from the OP.
    /// </summary>
    public class AXReceiver
    {
        OpenIdClient openid;
        AttributeExchange ax;
        OpenIdUser user;

        /// <summary>
        /// Initializes a new instance of the Receiver class.
        /// </summary>
        public AXReceiver()
        {
            openid = new OpenIdClient();
            ax = new AttributeExchange(openid);
        }

        public AXReceiver(NameValueCollection arguments)
        {
            openid = new OpenIdClient(arguments);
            ax = new AttributeExchange(openid);
        }

        /// <summary>
        /// The mode should be id_res.
        /// </summary>
        /// <returns></returns>
        bool CheckMode()
        {
            if (Utility.GetRequestedMode(ax.Parent.RequestArguments) == RequestedMode.IdResolution)
                return true;

            return false;
        }

        /// <summary>
        /// Validate the response
        /// </summary>
        /// <returns></returns>
        public bool ValidateResponse()
        {
            // Only an id_res reply is checked with the provider; any other mode fails without the
            // provider call.
            return CheckMode() && openid.ValidateResponse();
        }

        /// <summary>
        /// Gets a object that is filled with the user's data.
        /// </summary>
        /// <returns></returns>
        public OpenIdUser RetrieveUser()
        {
            // Returns null when the reply does not validate.
            if (!ValidateResponse())
                return null;

            user = openid.RetrieveUser();

            return user;
        }
    }
}
