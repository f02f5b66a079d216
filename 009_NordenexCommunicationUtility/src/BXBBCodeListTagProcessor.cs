using System;
using System.Web;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a list processor.
	/// </summary>
	public class BXBBCodeListTagProcessor : BXBBCodeTagProcessor
	{
		/// <summary>
		/// Only these option values are used as the ol type. Any other option keeps the type left
		/// from before, which is null on a new instance, and null renders a ul.
		/// </summary>
		private static readonly string[] allowedTypes = { "a", "A", "i", "I", "1" };

		private readonly BXBBCodeTagDenyFilter filter;
		private readonly string tagName;
		private string type;

		/// <summary>
		/// Creates new BXBBCodeListTagProcessor instance.
		/// </summary>
		/// <param name="tagName">Tag name.</param>
		public BXBBCodeListTagProcessor(string tagName)
		{
			this.tagName = tagName.ToLowerInvariant();
			// The filter holds this list's own tag name.
			this.filter = new BXBBCodeTagDenyFilter(new string[] { this.tagName });
		}

		private BXBBCodeListTagProcessor(string tagName, string type, BXBBCodeTagDenyFilter filter)
			: base()
		{
			this.tagName = tagName;
			this.type = type;
			this.filter = filter;
		}

		/// <summary>
		/// Gets true if for tag of type specified.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="opening"></param>
		/// <returns></returns>
		public override bool AcceptsTag(string tagName, string option, bool opening)
		{
			return tagName == this.tagName;
		}

		/// <summary>
		/// Gets Special.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="option"></param>
		/// <returns></returns>
		public override BXBBCodeContentMode Open(string tagName, int level, string option)
		{
			// The option is compared as given, so only these exact strings are recognised.
			if (option == null || Array.IndexOf<string>(allowedTypes, option) != -1)
			{
				this.type = option;
			}
			return BXBBCodeContentMode.Special;
		}

		/// <summary>
		/// Outputs html and processes list items converting them to htm lilst item tags.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagName, int level, string content, int start, int length)
		{
			this.TagWriter.Writer.Write(this.type == null ? "<ul>" : "<ol type=\"" + this.type + "\">");
			int p = start;
			int end = start + length;
			bool first = true;
			// As in the e-mail list, text before the first "[*]" is dropped, and a list with no
			// items renders an empty list element.
			while (p < end)
			{
				int q = content.IndexOf("[*]", p, end - p);
				if (q == -1)
				{
					break;
				}
				if (!first)
				{
					this.TagWriter.Writer.Write("<li>");
					int pp = p;
					int l = q - p;
					BXStringUtility.TrimIndex(content, ref pp, ref l);
					this.Process(content, pp, l);
					this.TagWriter.Writer.Write("</li>");
				}
				else
				{
					first = false;
				}
				p = q + 3;
			}
			if (!first)
			{
				// The trailing item is written only when text follows the last marker.
				if (p < end)
				{
					this.TagWriter.Writer.Write("<li>");
					int pp = p;
					int l = end - p;
					BXStringUtility.TrimIndex(content, ref pp, ref l);
					this.Process(content, pp, l);
					this.TagWriter.Writer.Write("</li>");
				}
			}
			this.TagWriter.Writer.Write(this.type == null ? "</ul>" : "</ol>");
		}

		/// <summary>
		/// Produces a new instance of the same type with the same parameters and the state after Open was called.
		/// </summary>
		/// <returns>A new instance of the same type with the same parameters and the state after Open was called.</returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXBBCodeListTagProcessor(this.tagName, this.type, this.filter);
		}
	}
}
