/*
 * Links cached output to tags so that it can be dropped by tag. File cache directories are
 * recorded in the database through stored procedures that take XML, one row per site, path, path
 * hash and tag. Unregistering looks up the paths for the given tags and deletes the files in each
 * directory. It then removes the rows for directories that were emptied without error. Memory
 * cache entries are invalidated through the dependency class. A per-thread list of root caching
 * scopes backs opening, finding and closing scopes, with nested scopes reached through each root.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using System.Collections;
using System.IO;
using System.Web;

using Nordenex.DataLayer;
using Nordenex.Configuration;

namespace Nordenex.Services
{
    public static class BXTagCachingManager
    {
        /// <summary>
        /// Root scopes opened on the current thread. Because the field is ThreadStatic, each thread
        /// sees its own list, which starts null and is created by OpenCachingScope.
        /// </summary>
        [ThreadStatic]
        private static List<BXTagCachingScope> scopeList;

        public static Boolean IsTagCachingEnabled()
        {
            return BXOptionManager.GetOptionBoolean("main", "EnableTagCaching", true);
        }

        public static void EnableTagCaching(Boolean enable)
        {
            BXOptionManager.SetOption("main", "EnableTagCaching", enable);
        }

        public static void UnregisterFileCacheTags(IEnumerable<String> tags, IEnumerable<String> paths)
        {
            UnregisterFileCacheTags(tags, paths, null, null);
        }
        /// <summary>
        /// Returns at once only when both inputs are null. An empty but non-null tag list still
        /// runs the path query, with an empty tags document.
        /// </summary>
        public static void UnregisterFileCacheTags(IEnumerable<String> tags, IEnumerable<String> paths, BXSqlConnection con, BXSqlTransaction tran)
        {
            if (tags == null && paths == null) return;

            // Commit is the last step inside the block, so an exception anywhere before it
            // disposes the helper without committing.
            using (BXSqlTransactionHelper th = new BXSqlTransactionHelper(con, tran, false))
            {
                List<String> allPaths = new List<String>();
                StringBuilder xml = new StringBuilder();

                if (tags != null)
                {
                    foreach (String tag in tags)
                    {
                        // Example: tags a and b build <tags><tag>a</tag><tag>b</tag></tags> once
                        // the wrapper is inserted below.
                        xml.Append("<tag>").Append(tag).Append("</tag>");
                    }
                    xml.Insert(0, "<tags>").Append("</tags>");

                    using (BXSqlCommand cmdGetPaths = new BXSqlCommand("FileCacheTag_GetPaths", CommandType.StoredProcedure).InTransaction(tran))
                    {
                        cmdGetPaths.AddParameter("@TagsXml", SqlDbType.Xml, xml.ToString());

                        using (BXSqlDataReader dr = cmdGetPaths.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // The procedure returns one path per row, and only the first
                                // column is read.
                                allPaths.Add(Convert.ToString(dr[0]));
                            }
                        }
                    }
                }

                // Explicit paths follow the tag-derived ones, and duplicates are not removed, so a
                // path can be processed twice.
                if (paths != null) allPaths.AddRange(paths);

                List<String> allHashedPaths = new List<String>();

                foreach (String path in allPaths)
                {
                    String realPath = path;
                    // An app-relative path such as ~/cache/x is mapped to a physical directory for
                    // deletion. The original string, not the mapped one, is kept for hashing
                    // below.
                    if (VirtualPathUtility.IsAppRelative(realPath))
                    {
                        realPath = System.Web.Hosting.HostingEnvironment.MapPath(path);
                    }
                    DirectoryInfo dir = new DirectoryInfo(realPath);
                    Int32 cnt = 0;

                    // Only top-level files are deleted, and subdirectories stay. A directory that
                    // does not exist counts as cleared, so its path is still unregistered.
                    if (dir.Exists)
                    {
                        foreach (FileInfo fi in dir.GetFiles())
                        {
                            try
                            {
                                fi.Delete();
                            }
                            catch (Exception)
                            {
                                // Any file that cannot be deleted keeps the whole path's database
                                // rows in place.
                                cnt++;
                            }
                        }
                    }

                    if (cnt == 0)
                    {
                        allHashedPaths.Add(path);
                    }
                }

                if (allHashedPaths.Count > 0)
                {
                    // Setting Length to zero clears the builder left over from the tag query so
                    // that it can be reused.
                    xml.Length = 0;

                    foreach (String tag in allHashedPaths)
                    {
                        // Rows are matched by the string hash of the path as written. It must
                        // equal the pathHash that RegisterFileCacheTags computed from the scope
                        // key.
                        xml.Append("<pathHash>").Append(tag.GetHashCode().ToString()).Append("</pathHash>");
                    }
                    xml.Insert(0, "<pathHashs>").Append("</pathHashs>");

                    using (BXSqlCommand cmdUnregisterPaths = new BXSqlCommand("FileCacheTag_Unregister", CommandType.StoredProcedure).InTransaction(th.Transaction))
                    {
                        cmdUnregisterPaths.AddParameter("@PathHashXml", SqlDbType.Xml, xml.ToString());
                        cmdUnregisterPaths.ExecuteNonQuery();
                    }
                }

                // The path query, the file deletions and the row removal all lie before this
                // commit, so no rows are removed unless the whole sequence succeeds.
                th.Commit();
            }
        }

        /// <summary>
        /// Memory invalidation takes no part in any database transaction.
        /// </summary>
        public static void UnregisterMemoryCacheTags(IEnumerable<String> tags)
        {
            BXTagCachingDependency.Invalidate(tags);
        }

        /// <summary>
        /// Memory entries are invalidated first and file cache rows second. If the file step fails,
        /// the memory step stays done.
        /// </summary>
        public static void UnregisterTags(IEnumerable<String> tags, BXSqlConnection con, BXSqlTransaction tran)
        {
            UnregisterMemoryCacheTags(tags);
            UnregisterFileCacheTags(tags, null, con, tran);
        }
        public static void UnregisterTags(IEnumerable<String> tags)
        {
            UnregisterTags(tags, null, null);
        }

        /// <summary>
        /// Writes one fileCacheTag element per tag, using the scope key as the path. A null scope
        /// or a scope with no tags makes no database call. Example: key k with tags t1 and t2
        /// yields two elements that share the same path and pathHash but differ in tag.
        /// </summary>
        public static void RegisterFileCacheTags(BXTagCachingScope tagCachingScope)
        {
            if (tagCachingScope == null) return;

            String path = tagCachingScope.Key;

            StringBuilder tagsXml = new StringBuilder();

            foreach (String tag in tagCachingScope.GetAllTags())
            {
                tagsXml.Append("<fileCacheTag");
                tagsXml.Append(" siteId=\"").Append(tagCachingScope.SiteId).Append("\"");
                tagsXml.Append(" path=\"").Append(path).Append("\"");
                tagsXml.Append(" pathHash=\"").Append(path.GetHashCode().ToString()).Append("\"");
                tagsXml.Append(" tag=\"").Append(tag).Append("\"");
                tagsXml.Append(" />");
            }

            if (tagsXml.Length > 0)
            {
                tagsXml.Insert(0, "<fileCacheTags>").Append("</fileCacheTags>");
                using (BXSqlCommand cmd = new BXSqlCommand("FileCacheTag_Register", CommandType.StoredProcedure))
                {
                    cmd.AddParameter("@Xml", SqlDbType.Xml, tagsXml.ToString());
                    // The registration time is passed in UTC.
                    cmd.AddParameter("@UtcNow", SqlDbType.DateTime, DateTime.UtcNow);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Clears only the calling thread's root scopes and does not close them.
        /// </summary>
        internal static void ResetCachingScopes()
        {
            if (scopeList != null && scopeList.Count > 0)
                scopeList.Clear();
        }

        /// <summary>
        /// Asks each root in list order for its current scope and returns the first non-null
        /// answer. It returns null when the list is missing or empty.
        /// </summary>
        public static BXTagCachingScope GetCurrentCachingScope()
        {
            if (scopeList == null || scopeList.Count == 0) return null;
            BXTagCachingScope res = null;

            for (int i = 0; i < scopeList.Count && res == null; i++)
                res = scopeList[i].GetCurrent();

            return res;
        }
        /// <summary>
        /// There are three cases. With no current scope, a new root with this key is added to the
        /// thread's list and opened. With a current scope under a different key, compared
        /// ordinally, a nested scope is opened under it. With the same key, the current scope is
        /// returned without opening anything.
        /// </summary>
        public static BXTagCachingScope OpenCachingScope(string key)
        {
            BXTagCachingScope res = GetCurrentCachingScope();
            if (res == null)
            {
                res = new BXTagCachingScope(key);
                if (scopeList == null) scopeList = new List<BXTagCachingScope>();

                scopeList.Add(res);
                res.Open();
                return res;
            }
            else if (!String.Equals(res.Key, key, StringComparison.Ordinal))
            {
                return res.OpenNested(key);
            }
            else
            {
                return res;
            }
        }

        public static void CloseCachingScope()
        {
            BXTagCachingScope curScope = GetCurrentCachingScope();
            // Does nothing when no scope is current.
            if (curScope != null) curScope.Close();
        }
        public static void CloseCachingScope(String key)
        {
            // The lookup also searches nested scopes, so this can close a scope below the roots.
            BXTagCachingScope curScope = GetCachingScopeByKey(key);
            if (curScope != null) curScope.Close();
        }
        /// <summary>
        /// Removes only the first root whose key matches. Nested scopes are not searched, and the
        /// removed scope is not closed.
        /// </summary>
        public static void UnregisterCachingScope(String key)
        {
            if (scopeList == null || scopeList.Count == 0) return;

            int idx = -1;

            for (int i = 0; i < scopeList.Count; i++)
            {
                if (String.Equals(scopeList[i].Key, key, StringComparison.Ordinal))
                {
                    idx = i;
                    break;
                }
            }

            if (idx >= 0)
            {
                scopeList.RemoveAt(idx);
            }
        }
        public static BXTagCachingScope GetCachingScopeByKey(String key)
        {
            if (scopeList == null || scopeList.Count == 0) return null;

            BXTagCachingScope res = null;

            // For each root in order, the root's own key is checked first and then its nested
            // scopes through GetNestedByKey. The first match ends the loop.
            for (int i = 0; i < scopeList.Count && res == null; i++)
                res = String.Equals(scopeList[i].Key, key, StringComparison.Ordinal) ? scopeList[i] : scopeList[i].GetNestedByKey(key, true);

            return res;
        }
    }
}
