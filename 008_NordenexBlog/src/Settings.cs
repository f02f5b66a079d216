/*
 * Stores per-blog comment moderation settings as a b_BlogSettings row keyed by BlogId, together
 * with the filter object those settings hold. The filter is kept as an XML fragment in the
 * CommentModerationFilterXml column. It is parsed lazily the first time CommentModerationFilter is
 * read, and written back into the column in VerifyEntry before the base checks run.
 * BXBlogCommentModerationFilter holds a non-negative link threshold and a stop list. That list is
 * split into entries shaped like IPv4 addresses and plain words. Default supplies one shared
 * in-memory instance: moderation off, Filter mode, threshold 2.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Text;
using System.Web.UI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using Nordenex;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.DataLayer;
using Nordenex.Services.Xml;

namespace Nordenex.Blog
{
    public class BXBlogSettings : BXEntity<BXBlogSettings, BXBlogSettingsCollection, BXBlogSettings.Scheme>
    {
        public new class Scheme : BXScheme<BXBlogSettings.Scheme>
        {
            /// <summary>
            /// Registers the table, its columns and a Blog field that joins the BXBlog scheme by
            /// matching BlogId to its ID.
            /// </summary>
            static Scheme()
            {
                SetTable("b_BlogSettings", "BlogSet");
                AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, 0, false, true, false));
                AddField("EnableCommentModeration", new BXTableField("EnableCommentModeration", SqlDbType.Bit, false, false));
                AddField("CommentModerationMode", new BXTableField("CommentModerationMode", SqlDbType.Int, false, 0));
                AddField("CommentModerationFilterXml", new BXTableField("CommentModerationFilterXml", SqlDbType.Xml, true));
                AddField("Blog", new BXSchemeField("Blog", typeof(BXBlog), new BXSchemeFieldBase.BXAssignField(SelectField("BlogId"), "ID", "SB", false)));
            }
            internal BXSchemeFieldBase BlogId
            {
                get
                {
                    return GetField("BlogId");
                }
            }
            public BXBlog.Scheme Blog
            {
                get
                {
                    return (BXBlog.Scheme)((BXSchemeField)GetField("Blog")).Scheme;
                }
            }
            public BXSchemeFieldBase EnableCommentModeration
            {
                get
                {
                    return GetField("EnableCommentModeration");
                }
            }
            public BXSchemeFieldBase CommentModerationMode
            {
                get
                {
                    return GetField("CommentModerationMode");
                }
            }
            /// <summary>
            /// The public name differs from the column name CommentModerationFilterXml. Filters
            /// built on this field compare against the raw XML text.
            /// </summary>
            public BXSchemeFieldBase CommentModerationFilter
            {
                get
                {
                    return GetField("CommentModerationFilterXml");
                }
            }
        }

        public override string ModuleId { get { return BXBlogModuleConfiguration.Id; } }
        public override string EntityId { get { return "BlogModeration"; } }

        /// <summary>
        /// Stays null until CommentModerationFilter is first read. Once created, this object, not
        /// the column, is what VerifyEntry saves.
        /// </summary>
        private BXBlogCommentModerationFilter commentModerationFilter = null;

        protected override BXModifyStatus VerifyEntry()
        {
            // If the filter was never read, the column keeps its loaded XML unchanged. The writer
            // is disposed, and so flushed, before sb is read. The output is a bare fragment: no
            // declaration and no indentation.
            if (commentModerationFilter != null)
            {
                // Записываем фильтр в поле.
                // Для краткости (и скорости парсинга при чтении) Xml сериализуем без элемента 'xml-спецификации' - сразу начальный элемент blogCommentModerationFilter.
                StringBuilder sb = new StringBuilder();
                using (StringWriter stringWriter = new StringWriter(sb))
                {
                    XmlWriterSettings xws = new XmlWriterSettings();
                    xws.CloseOutput = false;
                    xws.ConformanceLevel = ConformanceLevel.Fragment;
                    xws.OmitXmlDeclaration = true;
                    xws.Indent = false;
                    using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xws))
                    {
                        commentModerationFilter.WriteXml(xmlWriter);
                    }
                }
                this.SetValue("CommentModerationFilterXml", sb.ToString());
            }
            return base.VerifyEntry();
        }

        /// <summary>
        /// A non-positive id deletes nothing. Otherwise every settings row of that blog is deleted
        /// within the caller's connection and transaction.
        /// </summary>
        internal static void Delete(int blogId, BXSqlConnection con, BXSqlTransaction tran)
        {
            if (blogId <= 0)
                return;
            BXEntity<BXBlogSettings, BXBlogSettingsCollection, BXBlogSettings.Scheme>.Delete(
                    new BXFilter(new BXFilterItem(Fields.BlogId, BXSqlFilterOperators.Equal, blogId)), con, tran);
        }

        public BXBlogSettings() : base() { }
        public BXBlogSettings(int blogId) : base() { this.BlogId = blogId; }

        public int BlogId
        {
            get { return this.GetValueOrDefault<int>("BlogId", 0); }
            // Removing the cached joined "Blog" value makes the next Blog read load the blog for
            // the new id.
            set { this.SetValue("BlogId", value); values.Remove("Blog"); }
        }
        public BXBlog Blog
        {
            get { return this.GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("Blog", "Blog", "BlogId"); }
        }

        public bool EnableCommentModeration
        {
            get { return this.GetValueOrDefault<bool>("EnableCommentModeration", false); }
            set { this.SetValue("EnableCommentModeration", value); }
        }
        public BXBlogCommentModerationMode CommentModerationMode
        {
            // The stored int is cast without a range check, so an unknown number comes back as an
            // unnamed enum value.
            get { return (BXBlogCommentModerationMode)this.GetValueOrDefault<int>("CommentModerationMode", 0); }
            set { this.SetValue("CommentModerationMode", (int)value); }
        }
        public BXBlogCommentModerationFilter CommentModerationFilter
        {
            get
            {
                // A null or empty column gives an empty filter with threshold 0. MoveToContent
                // skips to the root element. ReadXml leaves the defaults if that root is not
                // blogCommentModerationFilter. Changes made to the returned object are saved on
                // the next VerifyEntry.
                if (commentModerationFilter != null)
                    return commentModerationFilter;

                commentModerationFilter = new BXBlogCommentModerationFilter();
                string xmlText = this.GetValueOrDefault<string>("CommentModerationFilterXml", String.Empty);
                if (!String.IsNullOrEmpty(xmlText))
                {
                    using (StringReader stringReader = new StringReader(xmlText))
                    {
                        XmlReaderSettings xrs = new XmlReaderSettings();
                        xrs.CloseInput = false;
                        xrs.ConformanceLevel = ConformanceLevel.Fragment;
                        xrs.IgnoreComments = true;
                        xrs.IgnoreWhitespace = true;
                        xrs.ValidationType = ValidationType.None;
                        xrs.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
                        using (XmlReader r = XmlReader.Create(stringReader, xrs))
                        {
                            r.MoveToContent();
                            commentModerationFilter.ReadXml(r);
                        }
                    }
                }
                return commentModerationFilter;
            }
        }

        private static readonly object defaultSync = new object();
        private static volatile BXBlogSettings defaultSettings = null;
        /// <summary>
        /// Created once under the lock and never loaded from the database, so its BlogId is 0. The
        /// same object is returned to every caller, so any change to it is seen by all of them.
        /// </summary>
        public static BXBlogSettings Default
        {
            get
            {
                if (defaultSettings != null)
                    return defaultSettings;

                lock (defaultSync)
                {
                    if (defaultSettings != null)
                        return defaultSettings;

                    defaultSettings = new BXBlogSettings();
                    defaultSettings.EnableCommentModeration = false;
                    defaultSettings.CommentModerationMode = BXBlogCommentModerationMode.Filter;
                    defaultSettings.CommentModerationFilter.LinkThreshold = 2;

                    return defaultSettings;
                }
            }
        }
    }

    public class BXBlogSettingsCollection : BXEntityCollection<BXBlogSettings, BXBlogSettingsCollection, BXBlogSettings.Scheme>
    { }

    public class BXBlogCommentModerationFilter : IXmlSerializable
    {
        private int linkThreshold = 0;
        private List<string> stopList = null;
        private ReadOnlyCollection<string> stopListRO = null;

        /// <summary>
        /// Negative values are clamped: -3 is stored as 0.
        /// </summary>
        public int LinkThreshold { get { return linkThreshold; } set { linkThreshold = value >= 0 ? value : 0; } }
        internal List<string> InternalStopList
        {
            get
            {
                return stopList ?? (stopList = new List<string>());
            }
        }
        /// <summary>
        /// The read-only wrapper shares the underlying list. Later SetStopList, Add and Remove
        /// calls show through it, but callers cannot change it directly.
        /// </summary>
        public IList<string> StopList
        {
            get
            {
                return stopListRO ?? (stopListRO = new ReadOnlyCollection<string>(InternalStopList));
            }
        }
        /// <summary>
        /// Replaces the whole list; a null collection just empties it. Entries go in as given,
        /// without the empty and duplicate checks of AddStopListItem.
        /// </summary>
        public void SetStopList(IEnumerable<string> collection)
        {
            if (InternalStopList.Count > 0)
                InternalStopList.Clear();
            if (collection != null)
                InternalStopList.AddRange(collection);
        }
        /// <summary>
        /// The match is ordinal and case-sensitive. It returns -1 for empty input or an empty list.
        /// </summary>
        private int FindStopListItemIndex(string s)
        {
            if (String.IsNullOrEmpty(s) || stopList == null || stopList.Count == 0)
                return -1;
            return stopList.FindIndex(delegate(string x) { return String.Equals(x, s, StringComparison.Ordinal); });
        }
        /// <summary>
        /// Null, empty and exact duplicate strings are ignored. "Spam" and "spam" are both kept.
        /// </summary>
        public void AddStopListItem(string s)
        {
            if (String.IsNullOrEmpty(s))
                return;

            if (FindStopListItemIndex(s) < 0)
                InternalStopList.Add(s);
        }
        public void RemoveStopListItem(string s)
        {
            if (String.IsNullOrEmpty(s))
                return;

            int index = FindStopListItemIndex(s);
            if (index >= 0)
                InternalStopList.RemoveAt(index);
        }
        private static readonly Regex ipv4Rx = new Regex(@"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Stop words and stop addresses split the list between them and keep its order.
        /// </summary>
        public string[] GetStopWords()
        {
            if (stopList == null || stopList.Count == 0)
                return new string[0];
            List<string> result = new List<string>();
            foreach (string s in stopList)
                if (!ipv4Rx.IsMatch(s))
                    result.Add(s);
            return result.ToArray();
        }
        public string[] GetStopIPAddresses()
        {
            if (stopList == null || stopList.Count == 0)
                return new string[0];
            List<string> result = new List<string>();
            foreach (string s in stopList)
                if (ipv4Rx.IsMatch(s))
                    result.Add(s);
            return result.ToArray();
        }
        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The reader must be positioned on the root element, otherwise nothing changes. The
        /// threshold and list are reset before reading, and a missing attribute gives 0.
        /// ReadStartElement consumes the root so the loop starts at its first child. Every "item"
        /// element at any depth is added through AddStopListItem, so empty and duplicate items are
        /// dropped.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            if (reader.NodeType != XmlNodeType.Element
                    || !string.Equals(reader.Name, "blogCommentModerationFilter")) { return; }

            this.linkThreshold = 0;
            if (stopList != null && stopList.Count > 0)
                stopList.Clear();

            this.linkThreshold = BXXmlHelper.ReadXmlAttributeInt32(reader, "linkThreshold", 0);
            if (reader.IsEmptyElement) { return; }

            using (XmlReader subtree = reader.ReadSubtree())
            {
                subtree.MoveToContent();
                subtree.ReadStartElement();

                do
                {
                    if (subtree.NodeType == XmlNodeType.Element && string.Equals(subtree.Name, "item", StringComparison.Ordinal))
                    {
                        AddStopListItem(BXXmlHelper.ReadXmlElementString(subtree, String.Empty));
                    }
                }
                while (subtree.Read());
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");

            writer.WriteStartElement("blogCommentModerationFilter");
            writer.WriteAttributeString("linkThreshold", linkThreshold.ToString());

            if (stopList != null && stopList.Count > 0)
            {
                writer.WriteStartElement("stopList");
                for (int i = 0; i < stopList.Count; i++)
                {
                    string s = stopList[i];
                    if (!String.IsNullOrEmpty(s))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteValue(s);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement(); // stopList
            }
            writer.WriteEndElement(); // blogCommentModerationFilter
        }
        #endregion
    }
}
