/*
 * Builds paths into the fixed default theme folder. Each method combines a relative path with that
 * folder; the absolute variants turn the result into an application-absolute virtual path, and
 * AddAbsoluteThemePathAndVersion also appends the file's last-write time as a t parameter so a
 * changed file gets a new URL.
 */
using System;
using System.IO;
using Nordenex.IO;
using System.Web;

namespace Nordenex.UI
{
    public static class BXThemeHelper
    {
        public static string CurrentThemePath
        {
            get { return @"~/nordenex/themes/.default"; }
        }

        public static string SimpleCombineWithCurrentThemePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return CurrentThemePath;
            }
            else
            {
                return BXPath.Combine(CurrentThemePath, path);
            }
        }

        /// <summary>
        /// Замена в пути к папке стилей на текущий дефолтный путь
        /// </summary>
        public static string AddAbsoluteThemePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return BXPath.ToVirtualAbsolutePath(CurrentThemePath);
            }
            else
            {
                return BXPath.ToVirtualAbsolutePath(BXPath.Combine(CurrentThemePath, path));
            }
        }

        /// <summary>
        /// Замена в пути к папке стилей на текущий дефолтный путь и добавление параметра с версией для обхода кеширования
        /// </summary>
        public static string AddAbsoluteThemePathAndVersion(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return BXPath.ToVirtualAbsolutePath(CurrentThemePath);
            }

            // The query part is split off so only the file part is mapped to disk; for
            // "css/a.css?v=1" the result ends in "/css/a.css?v=1&t=" followed by the ticks.
            var queryStrIndex = path.IndexOf('?');
            var queryStr = "";
            if(queryStrIndex != -1)
            {
                queryStr = path.Substring(queryStrIndex);
                path = path.Remove(queryStrIndex);
            }
            // The browser check below reads HttpContext.Current, so this method needs a current
            // HTTP request.
            var filePath = BXPath.Combine(CurrentThemePath, path);

            // Для Opera параметр с версией не добавляется.
            if (string.Equals(HttpContext.Current.Request.Browser.Browser, "Opera", StringComparison.InvariantCultureIgnoreCase))
            {
                return BXPath.ToVirtualAbsolutePath(BXPath.Combine(CurrentThemePath, path)) + queryStr; 
            }
            else
            {
                // File.GetLastWriteTimeUtc does not throw for a missing file but returns a fixed
                // early time, so the t value for such a path never changes.
                queryStr += (string.IsNullOrEmpty(queryStr) ? '?' : '&') + "t=" + HttpUtility.UrlEncode(File.GetLastWriteTimeUtc(BXPath.MapPath(filePath)).Ticks.ToString());
                return BXPath.ToVirtualAbsolutePath(filePath) + queryStr;
            }
        }
    }
}
