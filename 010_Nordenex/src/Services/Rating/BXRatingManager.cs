using System;
using System.Collections.Generic;

using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.UI;
using System.Reflection;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace Nordenex.Services.Rating
{
    /// <summary>
    /// An entry point for working with rating infrastructure.
    /// </summary>
    [BXMessageReceiver]
    public static class BXRatingManager
    {
        /// <summary>
        /// Filled once from module replies on first use and then kept for the life of the process.
        /// Factories registered after that first read are not picked up.
        /// </summary>
        private static List<IBXRatingComponentFactory> componentFactoryLst = null;
        private static object componentFactoryLock = new object();

        #region Private context

        /// <summary>
        /// Gets the list of factories that implement the IBXRatingComponentFactory interface.
        /// </summary>
        private static List<IBXRatingComponentFactory> ComponentFactoryList
        {
            get
            {
                // Lock-free fast path. Once the list exists, readers never take the lock.
                if (componentFactoryLst != null)
                    return componentFactoryLst;

                lock (componentFactoryLock)
                {
                    // Checked again under the lock so that only one thread sends the build
                    // command.
                    if (componentFactoryLst != null)
                        return componentFactoryLst;

                    // create a new list
                    List<IBXRatingComponentFactory> list = new List<IBXRatingComponentFactory>();

                    // request a list of factories that have been added via the command
                    BXCommand command = new BXCommand("Nordenex.Main.OnBuildRatingComponentFactories").Send();
                    // Replies that are not Ok, or whose result is not a factory, are skipped. If
                    // no module replies, the list stays empty and the lookups below return null.
                    foreach (BXCommandResult resultItem in command.CommandResultDictionary.Values)
                    {
                        // check the result of the command
                        if (resultItem.CommandResult == BXCommandResultType.Ok)
                        {
                            IBXRatingComponentFactory factory = resultItem.Result as IBXRatingComponentFactory;
                            if (factory != null)
                                list.Add(factory);
                        }
                    }

                    // return a new list
                    componentFactoryLst = list;
                    return componentFactoryLst;
                }
            }
        }

        #endregion

        #region Component-related methods

        /// <summary>
        /// Creates a rating component based on the type name.
        /// </summary>
        /// <param name="typeName">The name of the component type.</param>
        /// <param name="ratingId">The identifier of the rating model.</param>
        /// <param name="ratedItem">The information about the object that is being rated.</param>
        /// 
        /// <returns>The created instance of a rating component or NULL.</returns>
        /// 
        /// <exception cref="T:System.ArgumentException">typeName was not set or set to NULL</exception>
        public static BXRatingComponent CreateRatingComponent(string typeName, int ratingId, BXRatedItem ratedItem)
        {
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentException("Is not defined!", "typeName");

            // The first factory that claims the type wins, so the order of the module replies
            // decides which factory serves a type that several support.
            foreach (IBXRatingComponentFactory factory in ComponentFactoryList)
            {
                if (factory.IsTypeSupported(typeName))
                    return factory.Create(typeName, ratingId, ratedItem);
            }

            return null;
        }

        /// <summary>
        /// Builds a rating component configuration class based on the xml tag name.
        /// </summary>
        /// <param name="xmlTagName">The name of the xml tag.</param>
        /// 
        /// <returns>The created instance of a component configuration or NULL.</returns>
        /// 
        /// <exception cref="T:System.ArgumentException">xmlTagName was not set or set to NULL.</exception>
        public static BXRatingComponentConfig CreateRatingComponentConfigByXmlTagName(string xmlTagName)
        {
            if (string.IsNullOrEmpty(xmlTagName))
                throw new ArgumentException("Is not defined!", "xmlTagName");

            foreach (IBXRatingComponentFactory factory in ComponentFactoryList)
            {
                if (factory.IsConfigXmlTagNameSupported(xmlTagName))
                    return factory.CreateConfigByXmlTagName(xmlTagName);
            }

            return null;
        }


        /// <summary>
        /// Unlike CreateRatingComponent, each factory is asked to build directly, and a null result
        /// means "not mine". The first non-null config is returned, or null if no factory supports
        /// the type.
        /// </summary>
        public static BXRatingComponentConfig CreateConfigByComponentTypeName(string componentTypeName)
        {
            if (string.IsNullOrEmpty(componentTypeName))
                throw new ArgumentException("Is not defined!", "componentTypeName");

            BXRatingComponentConfig config = null;
            foreach (IBXRatingComponentFactory factory in ComponentFactoryList)
            {
                config = factory.CreateConfigByComponentTypeName(componentTypeName);
                if (config != null)
                    break;
            }

            return config;
        }

        public static BXRatingComponentInfo[] GetRatingComponentInfos()
        {
            // Cached like the factory list. The array is built once and every caller gets the same
            // instance.
            if (ratingComponentInfos != null)
                return ratingComponentInfos;

            lock (ratingComponentInfoLock)
            {
                if (ratingComponentInfos != null)
                    return ratingComponentInfos;

                List<BXRatingComponentInfo> infos = new List<BXRatingComponentInfo>();
                BXRatingComponentInfo[] items;
                foreach (IBXRatingComponentFactory factory in ComponentFactoryList)
                {
                    // A factory may return null instead of an empty array. Both add nothing.
                    items = factory.GetInfos();
                    if (items != null)
                        infos.AddRange(items);
                }

                // Stores and returns in one step, so the cache is set only after the array is
                // complete.
                return ratingComponentInfos = infos.ToArray();
            }
        }

        private static BXRatingComponentInfo[] ratingComponentInfos = null;
        private static object ratingComponentInfoLock = new object();
        /// <summary>
        /// Gets the details of a rating component based on a component type name.
        /// </summary>
        /// <param name="typeName">A component type name.</param>
        /// <returns>The object instance containing the details of the rating component or NULL.</returns>
        public static BXRatingComponentInfo GetRatingComponentInfo(string typeName)
        {
            // Returns null instead of throwing, unlike the other lookups in this class.
            if (string.IsNullOrEmpty(typeName))
                return null;

            foreach (BXRatingComponentInfo info in GetRatingComponentInfos())
            {
                // The argument is upper-cased but the stored name is not, so a lookup can only
                // match a component whose registered name is already in upper case.
                if(string.Equals(info.TypeInfo.Name, typeName.ToUpperInvariant(), StringComparison.Ordinal))
                    return info;
            }

            return null;
        }

        /// <summary>
        /// Builds new editors on every call, with no caching, so callers get fresh instances.
        /// </summary>
        public static BXRatingComponentConfigEditor[] CreateRatingComponentConfigEditors()
        {
            List<BXRatingComponentConfigEditor> editors = new List<BXRatingComponentConfigEditor>();
            BXRatingComponentConfigEditor[] items;

            foreach (IBXRatingComponentFactory factory in ComponentFactoryList)
            {
                items = factory.CreateConfigEditors();
                if (items != null)
                    editors.AddRange(items);
            }

            return editors.ToArray();
        }


        /// <summary>
        /// Returns the first non-null editor in factory order, or null if no factory knows the
        /// type.
        /// </summary>
        public static BXRatingComponentConfigEditor CreateRatingComponentConfigEditor(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentException("Is not defined", "typeName");

            BXRatingComponentConfigEditor editor = null;
            foreach (IBXRatingComponentFactory factory in ComponentFactoryList)
            {
                editor = factory.CreateConfigEditor(typeName);
                if (editor != null)
                    break;
            }

            return editor;
        }

        /// <summary>
        /// Same first-non-null rule as the editor lookup.
        /// </summary>
        public static BXRatingComponentSynchronizer CreateRatingComponentSynchronizer(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentException("Is not defined", "typeName");

            BXRatingComponentSynchronizer synchronizer = null;
            foreach (IBXRatingComponentFactory factory in ComponentFactoryList)
            {
                synchronizer = factory.CreateSynchronizer(typeName);
                if (synchronizer != null)
                    break;
            }

            return synchronizer;
        }

        #endregion

        #region Entity-related methods

        private static BXRatableEntityTypeInfo[] ratableEntityTypeInfos = null;
        private static object ratableEntityTypeInfoLock = new object();

        /// <summary>
        /// Gets an array of all registered ratable entity types.
        /// </summary>
        public static BXRatableEntityTypeInfo[] GetRatableEntityTypeInfos()
        {
            if (ratableEntityTypeInfos != null)
                return ratableEntityTypeInfos;

            lock (ratableEntityTypeInfoLock)
            {
                if (ratableEntityTypeInfos != null)
                    return ratableEntityTypeInfos;

                List<BXRatableEntityTypeInfo> items = new List<BXRatableEntityTypeInfo>();

                BXCommand command = new BXCommand("Nordenex.Main.OnBuildRatableEntityInfos").Send();
                // A reply may carry a whole sequence or a single info. Sequences are tested first,
                // and continue keeps a sequence result from also being tested as a single item.
                foreach (BXCommandResult resultItem in command.CommandResultDictionary.Values)
                {
                    // check the result of the command
                    if (resultItem.CommandResult == BXCommandResultType.Ok)
                    {
                        IEnumerable<BXRatableEntityTypeInfo> infoItems = resultItem.Result as IEnumerable<BXRatableEntityTypeInfo>;
                        if (infoItems != null)
                        { 
                            items.AddRange(infoItems);
                            continue;
                        }

                        BXRatableEntityTypeInfo info = resultItem.Result as BXRatableEntityTypeInfo;
                        if (info != null)
                            items.Add(info);
                    }
                }

                // Assigned only after all replies are collected, so readers on the fast path never
                // see a partial array.
                return ratableEntityTypeInfos = items.ToArray();
            }
        }

        /// <summary>
        /// Gets the details of the ratable type based on a name.
        /// </summary>
        /// <param name="typeName">A name of the ratable type.</param>
        /// <returns>Information about the type or NULL.</returns>
        /// <exception cref="T:System.ArgumentException">typeName is NULL or not defined.</exception>
        public static BXRatableEntityTypeInfo GetRatableEntityTypeInfo(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentException("Is not defined!", "typeName");

            foreach (BXRatableEntityTypeInfo info in GetRatableEntityTypeInfos())
            {
                // As with component infos, only registered names that are already upper case can
                // match.
                if (string.Equals(info.Name, typeName.ToUpperInvariant(), StringComparison.Ordinal))
                    return info;
            }

            return null;
        }

        /// <summary>
        /// Creates a Component Dependency
        /// </summary>
        /// <param name="typeName">The name of the dependency type.</param>
        public static BXRatingComponentDependency CreateComponentDependency(string typeName)
        {
            // Dependencies come from the component factories, not from the ratable entity replies.
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentException("Is not defined!", "typeName");

            BXRatingComponentDependency dependency = null;
            foreach (IBXRatingComponentFactory factory in ComponentFactoryList)
            {
                dependency = factory.CreateDependency(typeName);
                if (dependency != null)
                    break;
            }

            return dependency;
        }

        #endregion

        #region Synchronization procedures

        [BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
        public static void HandleApplicationStart(BXCommand command)
        {
            // At startup the synchronizer is restarted, starts after a delay of 10, and uses the
            // default interval of 3600.
            UpdateSynchronizer(true, 10, 0);
        }

        /// <summary>
        /// Checks if a synchronizer should be working and stops/starts it as needed.
        /// </summary>
        /// <param name="restart">A flag indicating if the synchronizer should be restarted. The restart always happens if the synchronizer is working.</param>
        /// <param name="startDelay">A start delay is used if the synchronizer should be started according to the logic.</param>
        /// <param name="interval">An interval that is assigned to the synchronizer if the synchroniser is activated. 0: 3600</param>
        /// 
        /// <returns>The indicator if the synchronizer is active.</returns>
        internal static bool UpdateSynchronizer(bool restart, int startDelay, int interval)
        {
            //----------------------------
            // checking the synchronizer running mode
            BXRatingSynchronizerSettings settings = new BXRatingSynchronizerSettings(BXRatingSynchronizerMode.RefreshAllRatings);

            // Any failure, including the database call or the start itself, is swallowed and falls
            // through to Stop. An error therefore leaves the synchronizer stopped rather than
            // running.
            try
            {
                // A result above zero means at least one rating is active. Zero or a null result
                // stops the synchronizer.
                using (BXSqlCommand command = new BXSqlCommand("Rating_IsAnyActive", CommandType.StoredProcedure))
                {
                    // calling the function
                    if (Convert.ToInt32(command.ExecuteScalar()) > 0)
                    {
                        // activating the synchronizer if needed
                        settings.Restart = restart;
                        settings.StartDelay = startDelay;
                        // Zero or a negative value selects the default of 3600.
                        settings.Interval = interval > 0 ? interval : 3600;

                        BXRatingSynchronizer.Start(settings);

                        // Returning here skips the Stop below.
                        return true;
                    }
                }
            }
            catch { }

            // stopping the synchronizer
            BXRatingSynchronizer.Stop(settings.GetDefaultName());
            // Stop uses the default name from settings built for RefreshAllRatings mode, so it
            // targets the same instance that Start would have created.
            return false;
        }

        /// <summary>
        /// Runs after any create, update or delete of a rating, since any of these can change
        /// whether some rating is active.
        /// </summary>
        [BXEventListener("Nordenex.Main.Rating.OnAfterUpdate")]
        [BXEventListener("Nordenex.Main.Rating.OnAfterDelete")]
        [BXEventListener("Nordenex.Main.Rating.OnAfterCreate")]
        public static void HandleRatingChange(BXCommand command)
        {
            BXRating entity = null;
            // Events without a BXRating entity are ignored.
            if (command == null || !command.Parameters.TryGetValue<BXRating>("Entity", out entity) || entity == null)
                return;

            // check if  we need to go further
            // in case, a new Ratig is created with the Active = false, no additional actions are needed
            if (!entity.Active && string.Equals(command.Action, "Nordenex.Main.Rating.OnAfterCreate", StringComparison.Ordinal))
                return;

            // No forced restart. A running synchronizer keeps going, and a stopped one starts
            // after a delay of 60 when some rating is active.
            UpdateSynchronizer(false, 60, 0);
        }

        #endregion
    }
}
