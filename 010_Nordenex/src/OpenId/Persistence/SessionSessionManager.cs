/*
 * Keeps an integer in the current request's ASP.NET session and reads -1 when nothing has been
 * stored yet.
 */
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services;
using System.Web;

namespace Nordenex.OpenId.Persistence
{
    /// <summary>
    /// Use ASP.net Session object for OpenId session persistence
    /// </summary>
    public class SessionSessionManager : ISessionPersistence
    {
        private const string cnoncestr = "AllowLogin";
		private const string receiverid = "ReceiverComponentId";

        public int Nonce
        {
            get
            {
                // The stored value is unboxed as an int, so only an int may be kept under this
                // key.
                if (HttpContext.Current.Session[cnoncestr] == null) return -1;
                return (int)HttpContext.Current.Session[cnoncestr];
            }
            set
            {
                HttpContext.Current.Session[cnoncestr] = value;
            }
        }
    }
}
