using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;



namespace Nordenex.Modules
{
    /// <summary>
    /// Manages types of mail events.
    /// </summary>
    public static class BXMailEventTypeManager
    {

        /// <summary>
        /// Allows optimized search event types by command that they handles
        /// </summary>
        static Dictionary<string, List<BXMailEventType>> _SearchCmdHash = new Dictionary<string, List<BXMailEventType>>();

        /// <summary>
        /// Registered event types.
        /// </summary>
        static List<BXMailEventType> _EventTypes = new List<BXMailEventType>();

        /// <summary>
        /// Allows to check if the event types with the specified id has been already registered.
        /// Also allows perform optimized search.
        /// </summary>
        static Dictionary<string, BXMailEventType> _SearchIdHash = new Dictionary<string, BXMailEventType>(StringComparer.InvariantCultureIgnoreCase);
   
        
        /// <summary>
        /// Don't call unless you know exactly what you are doing.
        /// </summary>
        internal static void RemoveFromHash(string command, BXMailEventType eventType)
        {
            List<BXMailEventType> list;
            // Unknown commands are ignored rather than treated as an error.
            if (!_SearchCmdHash.TryGetValue(command, out list)) return;

            list.Remove(eventType);
        }

        /// <summary>
        /// Don't call unless you know exactly what you are doing.
        /// </summary>
        internal static void AddToHash(string command, BXMailEventType eventType)
        {
            // Only registered types may be indexed, so the command index never refers to a type
            // missing from the registry.
            if (!_EventTypes.Contains(eventType)) return;

            List<BXMailEventType> list;
            if (!_SearchCmdHash.TryGetValue(command, out list))
            {
                // Creates the list on first use of a command so later lookups find it.
                _SearchCmdHash[command] = list = new List<BXMailEventType>();
            }
            list.Add(eventType);
        }



        internal static void ProcessCommand(BXCommand command)
        {
            if(command == null) return;


            List<BXMailEventType> list;
            // Command names are matched with the default case-sensitive comparer, unlike ids.
            if(!_SearchCmdHash.TryGetValue(command.Action, out list))
                return;

            // Handlers run in registration order; an exception from one stops the rest.
            foreach(BXMailEventType eventType in list)
            {
                eventType.ProcessCommand(command);
            }
        } 
   
   
   
    
    
        #region Static members


        /// <summary>
        /// Gets all registered event types.
        /// </summary>
        static public ReadOnlyCollection<BXMailEventType> EventTypes
        {
            // Callers get a read-only view of the live list, so later registrations show through
            // it.
            get { return _EventTypes.AsReadOnly(); }
        }

        /// <summary>
        /// Registers mail event type.
        /// </summary>
        static public void Register(BXMailEventType eventType)
        {
            if(eventType == null) return;

            // Ids are compared ignoring case, so "Order" and "ORDER" count as duplicates and the
            // second throws.
            if(_SearchIdHash.ContainsKey(eventType.Id))
                throw new InvalidOperationException("Mail event type with the same id exists");

            // Added to the list and id index before command indexing; an exception while reading
            // Events leaves the type registered but partly indexed.
            _EventTypes.Add(eventType);
            _SearchIdHash[eventType.Id] = eventType;

            // Indexing eventType under each event it handles
            foreach (string e in eventType.Events)
            {
                if (!_SearchCmdHash.ContainsKey(e))
                    _SearchCmdHash[e] = new List<BXMailEventType>();

                // A type listing the same event twice is added twice and will handle that command
                // twice.
                _SearchCmdHash[e].Add(eventType);
            }
        }

        /// <summary>
        /// Unregisters mail event type.
        /// Usually, it should never be called.
        /// </summary>
        static public void Unregister(BXMailEventType eventType)
        {
            if(eventType == null) return;

            // Unregistering an unknown or already removed type does nothing.
            if (_EventTypes.Contains(eventType))
            {
                // Removing eventType from index
                foreach (string e in eventType.Events)
                {
                    // Index entries are removed first, while the type is still known, using the
                    // same Events it was indexed under.
                    RemoveFromHash(e, eventType);
                }

                _EventTypes.Remove(eventType);
                _SearchIdHash.Remove(eventType.Id);
            }
        }

        /// <summary>
        /// Searches event types which is able to handle command with this name
        /// </summary>
        static public ReadOnlyCollection<BXMailEventType> FindEventTypesByCommand(string command)
        {
            // Null or unknown commands yield an empty collection, never null.
            if (command == null) return new ReadOnlyCollection<BXMailEventType>(new List<BXMailEventType>());

            if (_SearchCmdHash.ContainsKey(command))
                return _SearchCmdHash[command].AsReadOnly();

            return new ReadOnlyCollection<BXMailEventType>(new List<BXMailEventType>());
        }

        
        /// <summary>
        /// Searches event types which has the specified id.
        /// </summary>
        static public BXMailEventType FindEventTypeById(string id)
        {
            // Null or empty ids return null without a lookup, since the dictionary rejects null
            // keys.
            if (String.IsNullOrEmpty(id)) return null;

            if(_SearchIdHash.ContainsKey(id))
                return _SearchIdHash[id];

            return null;
        }

        #endregion
    }
}
