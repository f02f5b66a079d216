using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

using Nordenex.OpenId.PlugIns.Extensions;

namespace Nordenex.OpenId
{
    /// <summary>
    /// Simplifies the access to the registered extension types executed by the Consumer.
    /// </summary>
    public static class ExtensionRegistry
    {
        /// <summary>
        /// Contains all extensions known by the Consumer.
        /// </summary>
        static Dictionary<string, Type> _Registry;

        /// <summary>
        /// Returns a custom type that inherits the ExtensionBase
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static Type Get(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // The registry is built lazily on first use; this is not synchronized between threads.
            if (_Registry == null)
            {
                _Registry = new Dictionary<string, Type>();
                Fill();
            }

            // Unknown or empty names give null rather than throwing.
            if (_Registry.ContainsKey(name))
                return _Registry[name];
            else
                return null;
        }

        /// <summary>
        /// Regiters a new extensiontype into the list of known engines
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public static void Set(string name, Type type)
        {
            if (_Registry == null)
            {
                _Registry = new Dictionary<string, Type>();
                Fill();
            }

            // A later Set for the same name replaces the earlier type, including the built-in
            // attribute exchange entry.
            _Registry[name] = type; 
        }

		/// <summary>
		/// Fills the _Registry.
		/// </summary>
		private static void Fill()
        {
            /*Known Extensions */
			_Registry[ProtocolUri.AttributeExchange1Dot0.AbsoluteUri] = typeof(AttributeExchange);
        }
    }
}
