/*
 * Renders the text-formatting BBCode tags b, i, u, s, size, font, color and background as HTML
 * elements and styled spans written to TagWriter. A stack of Attributes records, one per nesting
 * level, is shared between this processor and every copy made by Produce, so open and close calls
 * for different tags see the same record of open elements. Each record keeps the order of open
 * elements plus separate lists of their colours, sizes and fonts. When a tag closes, CloseTag ends
 * elements from the innermost outwards until it reaches that tag, then reopens the ones it passed,
 * so overlapping BBCode still yields properly nested HTML.
 */
namespace Nordenex.CommunicationUtility
{
    using System;
    using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Drawing;
	using System.Text.RegularExpressions;
    using System.Web;

	public class BXBBCodeTextAttributeTagsProcessor : BXBBCodeTagProcessor
	{
		/// <summary>
		/// Only these lower-case names are accepted as opening tags by AcceptsTag.
		/// </summary>
		public static readonly ReadOnlyCollection<string> AllowedTags = new ReadOnlyCollection<string>(new[] { "b", "i", "u", "s", "size", "font", "color", "background" });
		/// <summary>
		/// Point sizes for size options 1 to 7; Open clamps the option to that range and stores it
		/// as a zero-based index into this array.
		/// </summary>
		private static readonly int[] sizes = new[] { 8, 10, 12, 14, 18, 24, 36 };
		/// <summary>
		/// Removes everything except ASCII letters, digits and spaces from a font name, so "Arial;
		/// color:red" becomes "Arial colorred".
		/// </summary>
		private static readonly Regex fontStripper = new Regex("[^a-zA-Z0-9 ]+", RegexOptions.Compiled);

		/// <summary>
		/// Tag this instance last opened; AcceptsTag checks closing tags against it, Close switches
		/// on it rather than on its argument, and Produce copies it.
		/// </summary>
		private string tagName;

		public BXBBCodeTextAttributeTagsProcessor()
			: this(new Stack<Attributes>())
		{
		}

		private Stack<Attributes> attributes = new Stack<Attributes>();

		/// <summary>
		/// Produce passes its own stack here, so all produced processors work on the same
		/// Attributes records.
		/// </summary>
		private BXBBCodeTextAttributeTagsProcessor(Stack<Attributes> attributes)
		{
			this.attributes = attributes;
		}

		/// <summary>
		/// Formatting state of one nesting level. The counters let repeated nested b, i, u or s
		/// emit one element; leading lists open elements innermost last, and each value list holds
		/// the values of open elements of its kind in the same order.
		/// </summary>
		private class Attributes
		{
			public int bold, italic, underline, strikeout;
			public List<string> leading = new List<string>();
			public List<Color> leadingColors = new List<Color>();
			public List<Color> leadingBackgrounds = new List<Color>();
			public List<string> leadingFonts = new List<string>();
			public List<int> leadingSizes = new List<int>();
		}

		/// <summary>
		/// Walks leading from the innermost element, writing an end tag for each and stepping back
		/// through the matching value list, until it reaches the last open element named tag, which
		/// it removes with its value. Example: after b, color, i, closing b writes
		/// "&lt;/i&gt;&lt;/span&gt;&lt;/b&gt;" and then "&lt;span style=\"color:
		/// ...\"&gt;&lt;i&gt;".
		/// </summary>
		private void CloseTag(Attributes attr, string tag)
		{
			int curLeading = attr.leading.Count;
			int curLeadingColor = attr.leadingColors.Count;
			int curLeadingSize = attr.leadingSizes.Count;
			int curLeadingFont = attr.leadingFonts.Count;
			int curLeadingBackground = attr.leadingBackgrounds.Count;
			while (curLeading > 0)
			{
				curLeading--;
				string leading = attr.leading[curLeading];
				TagWriter.Writer.Write("</");
				switch (leading)
				{
					case "color":
						TagWriter.Writer.Write("span");
						curLeadingColor--;
						break;

					case "size":
						TagWriter.Writer.Write("span");
						curLeadingSize--;
						break;

					case "font":
						TagWriter.Writer.Write("span");
						curLeadingFont--;
						break;

					case "background":
						TagWriter.Writer.Write("span");
						curLeadingBackground--;
						break;

					default:
						TagWriter.Writer.Write(leading);
						break;
				}
				TagWriter.Writer.Write(">");

				if (leading.Equals(tag))
				{
					if (leading == "color")
						attr.leadingColors.RemoveAt(curLeadingColor);
					else if (leading == "size")
						attr.leadingSizes.RemoveAt(curLeadingSize);
					else if (leading == "font")
						attr.leadingFonts.RemoveAt(curLeadingFont);
					else if (leading == "background")
						attr.leadingBackgrounds.RemoveAt(curLeadingBackground);

					attr.leading.RemoveAt(curLeading);

					break;
				}
			}

			// curLeading now points at the element after the removed one and each value counter at
			// the first value closed above, so reopening in forward order restores the previous
			// nesting.
			while (curLeading < attr.leading.Count)
			{
				string leading = attr.leading[curLeading];

				TagWriter.Writer.Write("<");
				switch (leading)
				{
					case "color":
						TagWriter.Writer.Write("span style=\"color: ");
						HttpUtility.HtmlAttributeEncode(ColorTranslator.ToHtml(attr.leadingColors[curLeadingColor]), TagWriter.Writer);
						TagWriter.Writer.Write("\"");
						curLeadingColor++;
						break;

					case "size":
						TagWriter.Writer.Write("span style=\"line-height: 100%; font-size: ");
						TagWriter.Writer.Write(sizes[attr.leadingSizes[curLeadingSize]]);
						TagWriter.Writer.Write("pt\"");
						curLeadingSize++;
						break;

					case "font":
						TagWriter.Writer.Write("span style=\"font-family: ");
						HttpUtility.HtmlAttributeEncode(attr.leadingFonts[curLeadingFont], TagWriter.Writer);
						TagWriter.Writer.Write("\"");
						curLeadingFont++;
						break;

					case "background":
						TagWriter.Writer.Write("span style=\"background-color: ");
						HttpUtility.HtmlAttributeEncode(ColorTranslator.ToHtml(attr.leadingBackgrounds[curLeadingBackground]), TagWriter.Writer);
						TagWriter.Writer.Write("\"");
						curLeadingBackground++;
						break;

					default:
						TagWriter.Writer.Write(leading);
						break;
				}
				TagWriter.Writer.Write(">");
				curLeading++;
			}
		}

		/// <summary>
		/// Each Open helper writes its element and records the kind in leading and the value in the
		/// matching list, which CloseTag reads to end and reopen it.
		/// </summary>
		private void OpenColor(Attributes attr, Color color)
		{
			TagWriter.Writer.Write("<span style=\"color: ");
			HttpUtility.HtmlAttributeEncode(ColorTranslator.ToHtml(color), TagWriter.Writer);
			TagWriter.Writer.Write("\">");
			attr.leading.Add("color");
			attr.leadingColors.Add(color);
		}

		private void OpenSize(Attributes attr, int size)
		{
			TagWriter.Writer.Write("<span style=\"line-height: 100%; font-size: ");
			// size is already a zero-based index into sizes.
			TagWriter.Writer.Write(sizes[size]);
			TagWriter.Writer.Write("pt\">");
			attr.leading.Add("size");
			attr.leadingSizes.Add(size);
		}

		private void OpenBackground(Attributes attr, Color background)
		{
			TagWriter.Writer.Write("<span style=\"background-color: ");
			HttpUtility.HtmlAttributeEncode(ColorTranslator.ToHtml(background), TagWriter.Writer);
			TagWriter.Writer.Write("\">");
			attr.leading.Add("background");
			attr.leadingBackgrounds.Add(background);
		}

		private void OpenFont(Attributes attr, string font)
		{
			TagWriter.Writer.Write("<span style=\"font-family: ");
			HttpUtility.HtmlAttributeEncode(font, TagWriter.Writer);
			TagWriter.Writer.Write("\">");
			attr.leading.Add("font");
			attr.leadingFonts.Add(font);
		}

		private void OpenSimple(Attributes attr, string tag)
		{
			TagWriter.Writer.Write("<");
			TagWriter.Writer.Write(tag);
			TagWriter.Writer.Write(">");
			attr.leading.Add(tag);
		}

		#region BXBBCodeTagProcessor

		/// <summary>
		/// A closing tag is accepted only when it matches the tag this instance last opened. An
		/// opening tag must be in AllowedTags: color and background need an option ColorTranslator
		/// can parse, size an integer, font any option, and b, i, u, s no option at all.
		/// </summary>
		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
		{
			if (!opening)
				return tagNameLowerCase == this.tagName;

			if (!AllowedTags.Contains(tagNameLowerCase))
				return false;

			switch (tagNameLowerCase)
			{
				case "color":
				case "background":
					if (option == null)
						return false;
					try
					{
						// Parsed only as a test; Open parses the same option again.
						ColorTranslator.FromHtml(option);
					}
					catch
					{
						return false;
					}
					return true;

				case "size":
					if (option == null)
						return false;
					int size;
					if (!int.TryParse(option, out size))
						return false;
					return true;

				case "font":
					if (option == null)
						return false;
					return true;
			}
			return option == null;
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			this.tagName = tagNameLowerCase;
			// Pops or pushes records until the top one belongs to level: with 3 records and level
			// 0, two are popped; with none and level 1, two are pushed.
			while (attributes.Count > (level + 1))
				attributes.Pop();

			while (attributes.Count <= level)
				attributes.Push(new Attributes());

			var attr = attributes.Peek();

			switch (this.tagName)
			{
				case "b":
					// A repeated nested simple tag only raises the count; the element is written
					// for the first one, and Close ends it when the count returns to zero.
					if (attr.bold == 0)
						OpenSimple(attr, tagName);
					attr.bold++;
					break;

				case "i":
					if (attr.italic == 0)
						OpenSimple(attr, tagName);
					attr.italic++;
					break;

				case "u":
					if (attr.underline == 0)
						OpenSimple(attr, tagName);
					attr.underline++;
					break;

				case "s":
					if (attr.strikeout == 0)
						OpenSimple(attr, tagName);
					attr.strikeout++;
					break;

				case "color":
					OpenColor(attr, ColorTranslator.FromHtml(option));
					break;

				case "size":
					// Clamps the option to 1..7 and makes it zero-based: "0" or "-3" gives index 0
					// (8pt), "5" gives 4 (18pt), "99" gives 6 (36pt).
					OpenSize(attr, Math.Max(Math.Min(int.Parse(option), sizes.Length), 1) - 1);
					break;

				case "font":
					OpenFont(attr, fontStripper.Replace(option, ""));
					break;

				case "background":
					OpenBackground(attr, ColorTranslator.FromHtml(option));
					break;
			}

			return BXBBCodeContentMode.PassthroughInline;
		}

		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			// Aligns the stack to level exactly as Open does, so Close gets the record Open used
			// at that level.
			while (attributes.Count > (level + 1))
				attributes.Pop();

			while (attributes.Count <= level)
				attributes.Push(new Attributes());

			var attr = attributes.Peek();

			switch (this.tagName)
			{
				case "b":
					if (--attr.bold == 0)
						CloseTag(attr, tagName);
					break;

				case "i":
					if (--attr.italic == 0)
						CloseTag(attr, tagName);
					break;

				case "u":
					if (--attr.underline == 0)
						CloseTag(attr, tagName);
					break;

				case "s":
					if (--attr.strikeout == 0)
						CloseTag(attr, tagName);
					break;

				// These tags are not counted, so each close ends the innermost open element of
				// that kind.
				case "color":
				case "size":
				case "font":
				case "background":
					CloseTag(attr, tagName);
					break;
			}
		}

		public override BXBBCodeTagProcessor Produce()
		{
			// The copy shares the attribute stack and starts with this instance's tag name.
			return new BXBBCodeTextAttributeTagsProcessor(attributes) { tagName = tagName };
		}

		#endregion
	}
}
