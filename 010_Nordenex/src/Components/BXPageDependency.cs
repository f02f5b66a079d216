/*
 * Holds the tag name, tag prefix, source path, assembly and namespace of one page dependency as
 * settable properties, filled one by one or all at once through the five-argument constructor.
 * IsValid checks that enough of these values are filled in, and CanResolve tests whether a given
 * tag name and prefix match this dependency.
 */
using System;
using System.Reflection;

using System.Web.Compilation;
using System.Web.UI;
using Nordenex.Services;

namespace Nordenex.Components
{
	/// <summary>
	/// The PageDependency is a class that represents a class dependency.
	/// </summary>
	public class BXPageDependency
	{
        private string tagName;
        private string tagPrefix;
        private string src;
        private string assembly;
        private string namespaceParam;
		
		/// <summary>
		/// Creates instance of the class.
		/// </summary>
		public BXPageDependency()
		{
		}

        /// <summary>
        /// Assigns through the properties, so each argument is stored exactly as passed, null
        /// included.
        /// </summary>
        public BXPageDependency(string tagName, string tagPrefix, string src, string assembly, string namespc)
        {
            this.TagName = tagName;
            this.TagPrefix = tagPrefix;
            this.Src = src;
            this.Assembly = assembly;
            this.Namespace = namespc;
        }

        public string TagName
		{
			get { return tagName; }
			set { tagName = value; }
		}

        public string TagPrefix
		{
			get { return tagPrefix; }
			set { tagPrefix = value; }
		}

        public string Src
		{
			get { return src; }
			set { src = value; }
		}

        public string Assembly
		{
			get { return assembly; }
			set { assembly = value; }
		}

        public string Namespace
		{
			get { return namespaceParam; }
			set { namespaceParam = value; }
		}

        /// <summary>
        /// The result is true when Src, TagName and TagPrefix are all set, or when Namespace and
        /// TagPrefix are both set. The inner return is reached only when Namespace or TagPrefix is
        /// empty, so it yields false. For example, Namespace "X" and TagPrefix "p" with no Src
        /// gives true, while an empty Namespace with no Src gives false.
        /// </summary>
        public bool IsValid()
        {
            if(String.IsNullOrEmpty(Src) || String.IsNullOrEmpty(TagName) || String.IsNullOrEmpty(TagPrefix))
                if(String.IsNullOrEmpty(Namespace) || String.IsNullOrEmpty(TagPrefix))
                    return (!String.IsNullOrEmpty(Assembly) && !String.IsNullOrEmpty(Namespace) &&
                        !String.IsNullOrEmpty(TagPrefix));

          return true;
        }

        public bool CanResolve(string tagName, string tagPrefix)
        {
            // An empty argument never resolves. For example, a dependency with prefix "asp" and no
            // tag name resolves ("Button", "ASP") but not ("Button", "").
            if(String.IsNullOrEmpty(tagName) || String.IsNullOrEmpty(tagPrefix))
                return false;

            // The tag name and the prefix must each match when set; case is ignored.
            return (String.IsNullOrEmpty(TagName) || tagName.Equals(TagName, StringComparison.OrdinalIgnoreCase))
                && (String.IsNullOrEmpty(TagPrefix) || tagPrefix.Equals(TagPrefix, StringComparison.OrdinalIgnoreCase));
        }
    }
}
