/*
 * Translates virtual paths between a site's physical directory and its public URL space. The
 * UnmapVirtualPath overloads replace a site's DirectoryVirtualPath prefix with its UrlVirtualPath,
 * for a given site or for the first matching site in BXSite.GetAllSitesReadOnly. MapVirtualPath
 * goes the other way: it prefixes an application-relative URL with the site's RemapVirtualPath
 * unless the URL falls under an exception prefix. Exception prefixes join a built-in list with
 * configured multisiting exceptions and are loaded into a static cache on first use.
 */
using System;
using System.Diagnostics;
using System.Web;
using Nordenex.Configuration;
using Nordenex.IO;

namespace Nordenex.Services
{
    public class BXSiteRemapUtility
    {
        #region .Contructors

        public BXSiteRemapUtility()
            : base()
        {
        }

        #endregion

        #region .Fields

        /// <summary>
        /// These prefixes are left untouched by MapVirtualPath when exceptions are checked; the
        /// upload entry gets its trailing slash from VirtualPathUtility.
        /// </summary>
        private static readonly String[] standardRemapExceptions = new String[] { "~/app_code/",
            "~/bin/", "~/nordenex/", VirtualPathUtility.AppendTrailingSlash("~/upload"), "~/login.ashx" };

        #endregion

        /// <summary>
        /// Null until IsRemapException first loads it; setting it back to null makes the next check
        /// reload from configuration.
        /// </summary>
        internal static String[] remapExceptions = null;

        /// <summary>
        /// Calls compile away unless BX_SEF_DEBUG is defined, and the body is empty either way.
        /// </summary>
        [Conditional("BX_SEF_DEBUG")]
        private static void WriteLine(String s)
        {
        }

        #region .Methods
        
        /// <summary>
        /// Sites are tried in the order returned, and the first hit wins. A site whose directory is
        /// "~/" matches any path and returns it unchanged, so sites after it are never tried.
        /// Example: with directory "~/s1/" and URL path "~/", the input "~/s1/news/" gives
        /// "~/news/", and exactly "~/s1/" appends null and gives "~/".
        /// </summary>
        public static BXSite UnmapVirtualPath(String virtualPath, out String unmappedPath)
        {
            foreach (BXSite site in BXSite.GetAllSitesReadOnly())
            {
                String siteRemapVirtualPath = site.DirectoryVirtualPath;
                if (siteRemapVirtualPath != "~/")
                {
                    if (BXPath.StartsWithPath(virtualPath, siteRemapVirtualPath))
                    {
                        unmappedPath = site.UrlVirtualPath +
                            (virtualPath.Length > siteRemapVirtualPath.Length ? virtualPath.Substring(siteRemapVirtualPath.Length) : null);
                        return site;
                    }
                }
                else
                {
                    unmappedPath = virtualPath;
                    return site;
                }
            }
            unmappedPath = virtualPath;
            return null;
        }

        /// <summary>
        /// Uses the same prefix replacement, but root-directory sites are skipped instead of
        /// matched, and no site is reported.
        /// </summary>
        public static String UnmapVirtualPath(String virtualPath)
        {
            foreach (BXSite site in BXSite.GetAllSitesReadOnly())
            {
                String siteRemapVirtualPath = site.DirectoryVirtualPath;
                if (siteRemapVirtualPath != "~/")
                {
                    if (BXPath.StartsWithPath(virtualPath, siteRemapVirtualPath))
                    {
                        return site.UrlVirtualPath +
                            (virtualPath.Length > siteRemapVirtualPath.Length ? virtualPath.Substring(siteRemapVirtualPath.Length) : null);
                    }
                }
            }
            return virtualPath;
        }

        /// <summary>
        /// A null site, a root-directory site or a path outside the site's directory comes back
        /// unchanged.
        /// </summary>
        public static String UnmapVirtualPath(String virtualPath, BXSite site)
        {
            if (site != null)
            {
                String siteRemapVirtualPath = site.DirectoryVirtualPath;
                if (siteRemapVirtualPath != "~/")
                {
                    if (BXPath.StartsWithPath(virtualPath, siteRemapVirtualPath))
                    {
                        return site.UrlVirtualPath +
                            (virtualPath.Length > siteRemapVirtualPath.Length ? virtualPath.Substring(siteRemapVirtualPath.Length) : null);
                    }
                }
            }
            return virtualPath;
        }

        /// <summary>
        /// Resolves the site by host and path; if no site resolves, the path comes back as is.
        /// </summary>
        public static BXSite UnmapVirtualPath(String virtualPath, String host, out String unmappedPath)
        {
            BXSite site = BXSite.ResolveSite(host, virtualPath, true);
            unmappedPath = BXSiteRemapUtility.UnmapVirtualPath(virtualPath, site);
            return site;
        }
        
        public static BXSite ResolveSite(String virtualPath, String host)
        {
            return BXSite.ResolveSite(host, virtualPath, true);
        }

        public static String  MapVirtualPath(String urlVirtualPath, BXSite site, Boolean checkExceptions)
        {
            String remappedVirtualPath;
            BXSiteRemapUtility.MapVirtualPath(urlVirtualPath, site, checkExceptions, out remappedVirtualPath);
            return remappedVirtualPath;
        }

        /// <summary>
        /// Returns true only when the path was rewritten; otherwise the out value is the input.
        /// Example: with RemapVirtualPath "~/s1/", "~/about/" becomes "~/s1/about/", and "~" or an
        /// empty string becomes "~/s1/". Paths not starting with "~/", such as "/about/", pass
        /// through with false.
        /// </summary>
        public static Boolean MapVirtualPath(String urlVirtualPath, BXSite site, Boolean checkExceptions, out String remappedVirtualPath)
        {
            remappedVirtualPath = urlVirtualPath;
            if (site != null)
            {
                String siteRemapVirtualPath = site.RemapVirtualPath;
                if (siteRemapVirtualPath != "~/")
                {
                    if (!checkExceptions || !BXSiteRemapUtility.IsRemapException(urlVirtualPath))
                    {
                        if (urlVirtualPath.StartsWith("~/"))
                        {
                            remappedVirtualPath = siteRemapVirtualPath + urlVirtualPath.Substring(2);
                            return true;
                        }
                        if (String.IsNullOrEmpty(urlVirtualPath) || urlVirtualPath == "~")
                        {
                            remappedVirtualPath = siteRemapVirtualPath;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a copy, so callers cannot alter the shared array that exception checks use.
        /// </summary>
        public static String[] GetStandardRemapExceptions()
        {
            return (String[])standardRemapExceptions.Clone();
        }

        internal static Boolean IsRemapException(String urlVirtualPath)
        {
            if (BXSiteRemapUtility.remapExceptions == null) BXSiteRemapUtility.remapExceptions = BXSiteRemapUtility.LoadRemapExceptions();
            foreach (String remapException in BXSiteRemapUtility.remapExceptions)
            {
                if (BXPath.StartsWithPath(urlVirtualPath, remapException)) return true;
            }
            return false;
        }

        private static String[] LoadRemapExceptions()
        {
            String[] multisitingExceptions = BXConfigurationUtility.Options.MultisitingExceptions;
            // With no configured extras, the shared standard array itself becomes the cache;
            // otherwise the standard prefixes come first, then the configured ones.
            if(multisitingExceptions.Length == 0) return BXSiteRemapUtility.standardRemapExceptions;
            String[] result = new String[BXSiteRemapUtility.standardRemapExceptions.Length + multisitingExceptions.Length];
            BXSiteRemapUtility.standardRemapExceptions.CopyTo(result, 0);
            multisitingExceptions.CopyTo(result, BXSiteRemapUtility.standardRemapExceptions.Length);
            return result;
        }

        #endregion
    }
}
