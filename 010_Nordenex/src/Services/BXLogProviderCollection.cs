/*
 * Holds log providers and accepts only BXLogProvider instances. A by-name lookup that finds no
 * BXLogProvider returns one shared BXDummyLogProvider instead of null.
 */
namespace Nordenex.Services
{
    using System;
    using System.Configuration.Provider;

    public class BXLogProviderCollection : ProviderCollection
    {
        /// <summary>
        /// A single static instance is shared by every collection.
        /// </summary>
        private static BXDummyLogProvider dummy = new BXDummyLogProvider();

        /// <summary>
        /// Hides the base indexer, so a lookup made through a ProviderCollection reference still
        /// returns null for an unknown name.
        /// </summary>
        public new BXLogProvider this[string name]
        {
            get
            {
                var f = base[name] as BXLogProvider;
                return f ?? dummy;
            }
        }


        public override void Add(ProviderBase provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            if (!(provider is BXLogProvider))
                throw new ArgumentException("Invalid provider type", "provider");

            base.Add(provider);
        }
    }
}
