using System.Collections.Generic;
using System;

namespace Nordenex.CommunicationUtility
{
    /// <summary>
    /// Defines a set of tags accepted and receiving code.
    /// </summary>
    public abstract class BXBBCodeSet
    {
        /// <summary>
        /// The set's own acceptance test. AcceptsTag calls it only after every filter has passed,
        /// so filters can narrow the accepted tags but never widen them.
        /// </summary>
        abstract protected bool CheckTag(string tagNameLowerCase);

        /// <summary>
        /// Get processor by BBCode tag name.
        /// </summary>
        /// <param name="tagNameLowerCase">BBCode tag name to create the processor for.</param>
        public abstract BXBBCodeTagProcessor GetProcessor(string tagNameLowerCase);

        /// <summary>
        /// Gets a list of tags supported by the BBCodeSet.
        /// </summary>
        public abstract string[] GetTagNames();

        /// <summary>
        /// Gets a collection of filters for tags.
        /// </summary>
        public ICollection<IBXBBCodeTagFilter> Filters { get { return filters; } }
        /// <summary>
        /// Filters exposes this list directly, so callers add and remove filters on it. Null
        /// entries are allowed and are skipped by AcceptsTag.
        /// </summary>
        private List<IBXBBCodeTagFilter> filters = new List<IBXBBCodeTagFilter>();

        /// <summary>
        /// Checks whether specified tag name accepted with the BBCodeSet.
        /// </summary>
        /// <param name="tagNameLowerCase">Lowercase BBCode tag name.</param>
        /// <returns>TRUE if tagNameLowerCase accepted with BBCode, otherwise FALSE.</returns>
        public bool AcceptsTag(string tagNameLowerCase)
        {
            // With no filters the answer comes from CheckTag alone.
            if (filters.Count != 0)
            {
                foreach (IBXBBCodeTagFilter filter in filters)
                {
                    // A single rejecting filter is enough to refuse the tag, and the remaining
                    // filters are not consulted.
                    if (filter != null && !filter.CheckTag(tagNameLowerCase))
                        return false;
                }
            }

            return CheckTag(tagNameLowerCase);
        }
    }

    /// <summary>
    /// Represents a standard Nordenex BBCode Set.
    /// </summary>
    public class BXStandardBBCodeSet : BXBBCodeSet
    {
        /// <summary>
        /// Built-in tags live here. customFactory is created only on the first
        /// AddTagProcessorFactory call and stays null until then.
        /// </summary>
        Dictionary<string, IBXBBCodeTagProcessorFactory> standardFactory = new Dictionary<string, IBXBBCodeTagProcessorFactory>();
        Dictionary<string, IBXBBCodeTagProcessorFactory> customFactory;

        /// <summary>
        /// References kept so the ParentUrl setter can reach them. Processors registered through
        /// AddProcessor under "img" or "url" do not receive ParentUrl.
        /// </summary>
        BXBBCodeImageTagProcessor imgProcessor;
        BXBBCodeUrlTagProcessor urlProcessor;
        Uri parentUrl;

        /// <summary>
        /// Parent URL to use for calculation of absolute URLs for image and url tags.
        /// </summary>
        public Uri ParentUrl
        {
            get { return parentUrl; }
            set 
            {
                parentUrl = value;

                imgProcessor.ParentUrl = parentUrl;
                urlProcessor.ParentUrl = parentUrl;
            }
        }

        /// <summary>
        /// Initialize a new instance of <see cref="BXStandardBBCodeSet"/>
        /// </summary>
        public BXStandardBBCodeSet()
        {
            // One text processor instance serves every text attribute tag.
            BXBBCodeTextAttributeTagsProcessor textProcessor = new BXBBCodeTextAttributeTagsProcessor();
            foreach (string tag in BXBBCodeTextAttributeTagsProcessor.AllowedTags)
            {
                // Dictionary.Add throws on a duplicate key, so AllowedTags must not contain any of
                // the names registered below.
                standardFactory.Add(tag, textProcessor);
            }

            standardFactory.Add("quote",
                new BXBBCodeSimpleTagProcessor("quote", true,
                    "<table class=\"message-quote\"><tr><th>" + BXCommunicationUtilityModule.GetMessage("BBCode", "Header.Quote", true) + "</th></tr><tr><td>",
                    "</td></tr></table>", false, false));
            
            standardFactory.Add("code", 
                new BXBBCodeCodeBlockTagProcessor("code",
                    "<table class=\"message-code\"><tr><th>" + BXCommunicationUtilityModule.GetMessage("BBCode", "Header.Code", true) + "</th></tr><tr><td>",
                    "</td></tr></table>"));
            
            standardFactory.Add("list", new BXBBCodeListTagProcessor("list"));

            standardFactory.Add("img", imgProcessor = new BXBBCodeImageTagProcessor("img"));
            // The url processor receives its own tag filter, listing b, i, u, s, color, size and
            // img.
            standardFactory.Add("url", urlProcessor = new BXBBCodeUrlTagProcessor("url",
                new BXBBCodeTagAllowFilter("b", "i", "u", "s", "color", "size", "img")));

            standardFactory.Add("left", new BXBBCodeSimpleTagProcessor("left", true, "<div align=\"left\">", "</div>", false, false));
            standardFactory.Add("right", new BXBBCodeSimpleTagProcessor("right", true, "<div align=\"right\">", "</div>", false, false));
            standardFactory.Add("center", new BXBBCodeSimpleTagProcessor("center", true, "<div align=\"center\">", "</div>", false, false));
        }

        /// <summary>
        /// Get processor by BBCode tag name.
        /// </summary>
        /// <param name="tagNameLowerCase">BBCode tag name to create the processor for.</param>
        public override BXBBCodeTagProcessor GetProcessor(string tagNameLowerCase)
        {
            IBXBBCodeTagProcessorFactory factory;
            // Custom entries are checked first, so a custom factory replaces a built-in tag of the
            // same name.
            if (customFactory != null && customFactory.TryGetValue(tagNameLowerCase, out factory))
                return factory.Produce();

            // The indexer throws KeyNotFoundException for an unknown name. Keys are
            // case-sensitive, so callers should pass a lowercase name that AcceptsTag has
            // approved.
            return standardFactory[tagNameLowerCase].Produce();
        }

        /// <summary>
        /// Checks whether specified tag name accepted with the BBCode processor.
        /// </summary>
        /// <param name="tagNameLowerCase">Lowercase BBCode tag name.</param>
        /// <returns>TRUE if tagNameLowerCase accepted with BBCode, otherwise FALSE.</returns>
        protected override bool CheckTag(string tagNameLowerCase)
        {
            return standardFactory.ContainsKey(tagNameLowerCase) || (customFactory != null && customFactory.ContainsKey(tagNameLowerCase));
        }

        /// <summary>
        /// Gets a list of tags supported by the BBCode processor.
        /// </summary>
        public override string[] GetTagNames()
        {
            // Standard names come first. A custom name that overrides a built-in one is added only
            // once.
            List<string> result = new List<string>(standardFactory.Keys);

            if (customFactory != null)
            {
                foreach (string tagName in customFactory.Keys)
                {
                    if (!result.Contains(tagName))
                        result.Add(tagName);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Override or add new tag processor.
        /// </summary>
        /// <param name="tagNameLowerCase">Tag name in lower case to associate with the processor.</param>
        /// <param name="processor">Instance of the <see cref="BXBBCodeTagProcessor"/> to create tag processors.</param>
        public void AddProcessor(string tagNameLowerCase, BXBBCodeTagProcessor processor)
        {
            // The processor itself acts as the factory.
            AddTagProcessorFactory(tagNameLowerCase, processor);
        }

        /// <summary>
        /// Override or add new tag processor.
        /// </summary>
        /// <param name="tagNameLowerCase">Tag name in lower case to associate with the processor.</param>
        /// <param name="processor">Instance of the <see cref="IBXBBCodeTagProcessorFactory"/> to create tag processors.</param>
        public void AddTagProcessorFactory(string tagNameLowerCase, IBXBBCodeTagProcessorFactory processor)
        {
            if (processor == null)
                throw new ArgumentNullException("processor");

            if(customFactory == null)
                customFactory = new Dictionary<string, IBXBBCodeTagProcessorFactory>();

            // Adding the same custom name twice throws ArgumentException. Overriding a built-in
            // name is allowed, because the two dictionaries are separate.
            customFactory.Add(tagNameLowerCase, processor);
        }
    }
}
