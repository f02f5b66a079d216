/*
 * Keeps per-request named callbacks. Register stores a name and receiver in a list held in
 * HttpContext.Current.Items, and ProvideReceivers yields the entries whose name matches a command
 * name, ignoring case. Each matched object hands received commands to its delegate. Outside a web
 * request there is no storage, so Register throws and ProvideReceivers yields nothing.
 */
using System;
using System.Collections.Generic;

using System.Web;

namespace Nordenex.Modules
{
    /// <summary>
    /// Represents events that is fired every time after the hit.
    /// Available only for web applications.
    /// </summary>
    public class BXHitEvent : IBXMessageReceiver
    {
        /// <summary>
        /// The list is created on first access in each request under a private key object, so each
        /// request gets its own list and no other Items entry can collide with it.
        /// </summary>
        private static List<BXHitEvent> ContextStorage
        {
            get
            {
                if (HttpContext.Current == null)
                    return null;

                if (!HttpContext.Current.Items.Contains(itemsKey))
                {
                    HttpContext.Current.Items.Add(itemsKey, new List<BXHitEvent>());
                }

                return (List<BXHitEvent>)HttpContext.Current.Items[itemsKey];
            }
        }

        private string eventName;

        /// <summary>
        /// Gets the name of the event.
        /// </summary>
        public string EventName
        {
            get { return eventName; }
        }

        /// <summary>
        /// Registers new event.
        /// </summary>
        public static void Register(string eventName, BXMessageReceiver receiver)
        {
            if (ContextStorage == null)
                throw new InvalidOperationException("No context storage available");

            if (String.IsNullOrEmpty(eventName))
                throw new ArgumentNullException("eventName");

            if (receiver == null) throw new ArgumentNullException("receiver");

            BXHitEvent ev = new BXHitEvent();
            ev.eventName = eventName;
            ev.receiver = receiver;

            ContextStorage.Add(ev);
        }


        /// <summary>
        /// Matching happens lazily as the caller enumerates. Several registrations under one name
        /// are all yielded, in registration order.
        /// </summary>
        internal static IEnumerable<IBXMessageReceiver> ProvideReceivers(string commandName)
        {
            if (ContextStorage == null)
                yield break;

            foreach (BXHitEvent ev in ContextStorage)
            {
                if (String.Equals(ev.EventName, commandName, StringComparison.InvariantCultureIgnoreCase))
                    yield return ev;
            }
        }

        private BXMessageReceiver receiver;

        void IBXMessageReceiver.ReceiveMessage(BXCommand command)
        {
            receiver(command);
        }

        #region Private members

        /// <summary>
        /// A private object instance is used as the key, so no other code can produce an equal one.
        /// </summary>
        static readonly Object itemsKey = new Object();

        #endregion
    }
}
