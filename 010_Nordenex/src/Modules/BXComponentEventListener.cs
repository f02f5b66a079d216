/*
 * Records which component, on which site and path, should handle an event, together with string
 * parameters. It can create that component or copy itself. GetComponentInstance checks the name
 * against BXComponentManager, then compiles the component from its virtual path through the
 * ASP.NET build manager. Clone builds a new listener and copies every parameter entry into it.
 */
using System;
using System.Collections.Generic;
using System.Web.Compilation;

using Nordenex.Components;
using Nordenex.DataTypes;
using Nordenex.UI;

namespace Nordenex.Modules
{
    public class BXComponentEventListener : ICloneable
    {
        internal BXParamsBag<string> parameters;
        private string siteId;
        private string path;
        private string componentName;

        /// <summary>
        /// The three string properties return empty instead of null, while the constructor stores
        /// whatever it is given.
        /// </summary>
        public string SiteId
        {
            get { return siteId ?? String.Empty; }
            set { siteId = value; }
        }

        public string Path
        {
            get { return path ?? String.Empty; }
            set { path = value; }
        }

        public string ComponentName
        {
            get { return componentName ?? String.Empty; }
            set { componentName = value; }
        }

        public BXParamsBag<string> Parameters
        {
            // Creates the bag on first read, so the property never returns null.
            get { return (parameters == null) ? (parameters = new BXParamsBag<string>()) : parameters; }
        }

        public BXComponentEventListener(string siteId, string path, string componentName)
        {
            this.siteId = siteId;
            this.path = path;
            this.componentName = componentName;
        }

        public BXComponent GetComponentInstance()
        {
            BXComponent component;

            // An empty or unknown name returns null without trying a build, and any exception
            // during the build also yields null, so callers get the same null result for every
            // failure.
            if (!String.IsNullOrEmpty(ComponentName) && BXComponentManager.Exists(ComponentName))
            {
                try
                {
                    component = (BXComponent)BuildManager.CreateInstanceFromVirtualPath(BXComponentManager.GetPath(ComponentName), typeof(BXComponent));
                }
                catch
                {
                    component = null;
                }
            }
            else
            {
                return null;
            }

            return component;
        }

        public BXComponentEventListener Clone()
        {
            BXComponentEventListener newListener = new BXComponentEventListener(SiteId, Path, ComponentName);

            foreach (KeyValuePair<string, string> entry in Parameters)
            {
                newListener.Parameters.Add(entry.Key, entry.Value);
            }

            return newListener;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }
}
