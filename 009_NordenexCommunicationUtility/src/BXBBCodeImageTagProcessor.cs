/*
 * Turns the text inside a BBCode image tag into an HTML img element. This happens only when the
 * text is a path, optionally preceded by an http, https or ftp host, that ends in a known image
 * extension and has no query characters. Any other text is passed back through Transfer as a
 * rebuilt tag. Open may set an alignment from a fixed list before Close writes the element.
 * Produce makes a copy carrying the tag name, alignment and ParentUrl.
 */
namespace Nordenex.CommunicationUtility
{
    using Nordenex;
    using Nordenex.IO;
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Web;

    public class BXBBCodeImageTagProcessor : BXBBCodeTagProcessor
    {
        private static readonly string[] allowedAlign = new string[] { "left", "right", "middle", "top", "bottom" };
        private string align;
        private Uri parentUrl;
        private string tagName;

        public BXBBCodeImageTagProcessor(string tagName) : this(tagName, null)
        {
        }

        public BXBBCodeImageTagProcessor(string tagName, string align)
        {
            // Lowercased once here so AcceptsTag can compare it with the already-lowercased
            // incoming name.
            this.tagName = tagName.ToLowerInvariant();
            this.align = align;
        }

        public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
        {
            // Empty tag content produces no output at all.
            if (length > 0)
            {
                string str = content.Substring(start, length).Trim();
                // Greedy match keeps the text after the last dot, e.g. "/img/a.b.PNG" gives "PNG",
                // then "png"; with no dot the whole string is kept.
                string input = Regex.Replace(str, @"^.*\.(\S+)$", "$1");
                input = input.ToLowerInvariant();
                // The path part must start with "/", so "pic.png" is rejected, and "/pic.gif?x=1"
                // fails on the "?".
                bool notImageUrl = Regex.IsMatch(str, @"[?&;]") || !BXFileInfo.GetImageExtensions().Contains(input) || !Regex.IsMatch(str, @"^((http|https|ftp)://[a-z0-9][\-a-z0-9]*(\.[a-z0-9][\-a-z0-9]*)*(\:[0-9]+)?)?(/[\- _+\/=:.a-z0-9@%]+)$", RegexOptions.IgnoreCase);
                if (notImageUrl)
                {
                    base.Transfer(string.Format("[{0}]{1}[/{0}]", this.tagName, str));
                }
                else
                {
                    Uri uri;
                    if ((this.parentUrl != null) && Uri.TryCreate(this.parentUrl, str, out uri))
                    {
                        str = uri.ToString();
                    }
                    TextWriter writer = TagWriter.Writer;
                    writer.Write("<img src=\"");
                    HttpUtility.HtmlAttributeEncode(str, writer);
                    writer.Write("\" alt=\"\" style=\"border: none;\"");
                    if (!string.IsNullOrEmpty(this.align))
                    {
                        writer.Write(" align=\"");
                        writer.Write(this.align);
                        writer.Write("\"");
                    }
                    writer.Write("/>");
                }
            }
        }

        public override BXBBCodeTagProcessor Produce()
        {
            // ParentUrl is copied as well, so produced instances resolve relative paths the same
            // way.
            return new BXBBCodeImageTagProcessor(this.tagName, this.align) { parentUrl = this.parentUrl };
        }

        public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
        {
            return (tagNameLowerCase == this.tagName);
        }

        public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
        {
            if (!string.IsNullOrEmpty(option))
            {
                option = option.ToLowerInvariant();
                // An option outside the list leaves the previous alignment in place.
                if (Array.IndexOf<string>(allowedAlign, option) != -1)
                {
                    this.align = option;
                }
            }
            return BXBBCodeContentMode.Special;
        }

        public Uri ParentUrl
        {
            get
            {
                return this.parentUrl;
            }
            set
            {
                this.parentUrl = value;
            }
        }
    }
}
