/*
 * Represents the root rss element of an RSS 2.0 document, holding its channels plus extension
 * attributes and elements. Saving writes the rss start tag with version 2.0, then the extensions,
 * then each channel, first making sure the channel points back to this feed. Reading checks that
 * the reader sits on an rss element with a supported version, clears the current content, and
 * builds a channel for each channel child through the element factory.
 */
using System;
using System.Xml;
using Nordenex.Main;

namespace Nordenex.Services.Syndication
{
    public class BXRss20Feed : BXRss20Element, IBXSyndicationFeed
    {
        private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("rss");
        /// <summary>
        /// Created on first access through Channels, so a feed that never touches it allocates
        /// nothing.
        /// </summary>
        BXRss20ChannelCollection _channels;

        public BXRss20Feed()
        { }

        public BXRss20Feed(IBXSyndicationElementFactory producer) : base(producer)
        { }

        public BXRss20Feed(XmlReader reader)
        {
            // The bool result is ignored: a reader not on an rss element leaves the feed empty,
            // while an unsupported version still throws.
            ReadFromXml(reader);
        }

        public static BXXmlUniversalName Rss20ElementUniversalName
        {
            get { return _universalName; }
        }

        public override BXXmlUniversalName XmlUniversalName
        {
            get { return _universalName; }
            // The element name is fixed for this type, so assigning it is refused.
            set { throw new NotSupportedException(); }
        }

        public new static BXRss20Feed Create(IBXSyndicationElementFactory factory)
        {
            // A null factory falls back to BXRss20ElementFactory.Current; the cast throws if that
            // factory maps the rss name to another type.
            return (BXRss20Feed)(factory ?? BXRss20ElementFactory.Current).CreateInstance(Rss20ElementUniversalName);
        }

        public static BXRss20Feed Create()
        {
            return Create((IBXSyndicationElementFactory)null);
        }

        public static string RssVersion
        {
            get { return "2.0"; }
        }

        public string Version
        {
            get { return RssVersion; }
        }

        public BXRss20Channel CreateChannel()
        {
            BXRss20Channel ret = BXRss20Channel.Create(DefaultFactory);
            Channels.Add(ret);
            return ret;
        }

        public BXRss20ChannelCollection Channels
        {
            get { return _channels ?? (_channels = new BXRss20ChannelCollection()); }
        }

        internal static void WriteStartXmlTag(XmlWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            writer.WriteStartElement("rss");
            writer.WriteAttributeString("version", RssVersion);
        }

        public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
        {
            WriteStartXmlTag(writer);
            SaveAttributeExtensionsToXml(writer, options);
            SaveElementExtensionsToXml(writer, options);
            foreach (BXRss20Channel channel in Channels)
            {
                // Channels added straight to the collection may not have this feed as ParentFeed,
                // so the link is set before each one writes itself.
                if (!ReferenceEquals(channel.ParentFeed, this))
                {
                    channel.ParentFeed = this;
                }
                channel.SaveToXml(writer, options);
            }
            writer.WriteEndElement();
        }

        public override bool ReadFromXml(XmlReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            // Returns false without reading further when the content node is not an rss element,
            // leaving the feed's current content untouched.
            if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader)) return false;
            string version = ReadXmlAttributeString(reader, "version", string.Empty).Trim();
            if (version.Length == 0)
            {
                throw new InvalidOperationException(BXMain.GetModuleMessage("Rss20Feed.Error.RssVersionIsFound"));
            }
            // After trimming, only "2.0" and "2" pass: " 2.0 " is accepted, while "0.91" throws
            // with that version in the message.
            if (!String.Equals(version, RssVersion, StringComparison.Ordinal) &&
                !String.Equals(version, "2", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(String.Format(BXMain.GetModuleMessage("Rss20Feed.Error.RssVersionIsNotSupported"), version));
            }
            // Clearing first makes a second read replace the feed's content instead of appending
            // to it.
            this.ElementExtensions.Clear();
            this.AttributeExtensions.Clear();
            if (this.Channels.Count > 0)
            {
                this.Channels.Clear();
            }
            this.ReadAttributeExtensionsFromXml(reader, "version");
            using (XmlReader subtreeReader = reader.ReadSubtree())
            {
                subtreeReader.MoveToContent();
                // ReadStartElement leaves the subtree reader on the first child, so the do-while
                // tests that node before calling Read; nodes not named channel are skipped.
                subtreeReader.ReadStartElement();
                do
                {
                    if (String.Equals(subtreeReader.Name, "channel", StringComparison.Ordinal))
                    {
                        BXRss20Channel channel = (BXRss20Channel)this.DefaultFactory.CreateInstance(BXRss20Channel.Rss20ElementUniversalName);
                        channel.ReadFromXml(subtreeReader);
                        Channels.Add(channel);
                    }
                }
                while (subtreeReader.Read());
            }
            return true;
        }

        public static BXRss20Feed CreateByUrl(string url, int timeout)
        {
            return BXSyndicationWebHelper.GetRss20Feed(url, timeout);
        }

        public SyndicationFormat SyndicationFormat
        {
            get { return SyndicationFormat.Rss20; }
        }
    }
}
