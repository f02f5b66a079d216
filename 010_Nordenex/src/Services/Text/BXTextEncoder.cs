/*
 * Provides text encoders that share one abstract contract: a plain Encode and Decode, plus
 * versions that take a text type. The static constructor creates four static instances once. The
 * default and HTML encoders are separate instances of the HTML implementation. The XML encoder
 * applies the same HTML entity encoding but ignores the text type, and the empty encoder returns
 * its input unchanged.
 */
using System;
using System.Web;

namespace Nordenex.Services.Text
{
	public abstract class BXTextEncoder : IBXTextEncoder
	{
		private static BXTextEncoder defaultEncoder;
		private static BXTextEncoder htmlTextEncoder;
		private static BXTextEncoder xmlTextEncoder;
		private static BXTextEncoder emptyTextEncoder;

		static BXTextEncoder()
		{
			// DefaultEncoder is its own BXHtmlTextEncoder instance, not the same object as
			// HtmlTextEncoder.
			defaultEncoder = new BXHtmlTextEncoder();
			htmlTextEncoder = new BXHtmlTextEncoder();
			xmlTextEncoder = new BXXmlTextEncoder();
			emptyTextEncoder = new BXEmptyTextEncoder();
		}

		public static BXTextEncoder DefaultEncoder
		{
			get { return defaultEncoder; }
		}

		public static BXTextEncoder HtmlTextEncoder
		{
			get { return htmlTextEncoder; }
		}

		public static BXTextEncoder XmlTextEncoder
		{
			get { return xmlTextEncoder; }
		}

		public static BXTextEncoder EmptyTextEncoder
		{
			get { return emptyTextEncoder; }
		}

		public abstract string Encode(string txt);

		public abstract string Decode(string txt);

		public abstract string Encode(string txt, BXTextType textType);

		public abstract string Decode(string txt, BXTextType textType);
	}

	public class BXEmptyTextEncoder : BXTextEncoder
	{
		public override string Encode(string txt)
		{
			return txt;
		}

		public override string Decode(string txt)
		{
			return txt;
		}

		public override string Encode(string txt, BXTextType textType)
		{
			return txt;
		}

		public override string Decode(string txt, BXTextType textType)
		{
			return txt;
		}
	}

	public class BXHtmlTextEncoder : BXTextEncoder
	{
		public override string Encode(string txt)
		{
			// Null and empty input both give an empty string, whereas BXEmptyTextEncoder returns
			// null as null.
			if (string.IsNullOrEmpty(txt)) return string.Empty;
			return HttpUtility.HtmlEncode(txt);
		}

		public override string Decode(string txt)
		{
			if (string.IsNullOrEmpty(txt)) return string.Empty;
			return HttpUtility.HtmlDecode(txt);
		}

		/// <summary>
		/// Only BXTextType.Text is encoded: the text is HTML-encoded, then each Environment.NewLine
		/// becomes a break tag. On a system whose newline is \r\n, "a&lt;b\r\nc" gives
		/// "a&amp;lt;b&lt;br /&gt;c". Any other type returns the input unencoded.
		/// </summary>
		public override string Encode(string txt, BXTextType textType)
		{
			switch (textType)
			{
				case BXTextType.Text:
					return this.Encode(txt).Replace(Environment.NewLine, @"<br />");
				default:
					return txt;
			}
		}

		public override string Decode(string txt, BXTextType textType)
		{
			if (string.IsNullOrEmpty(txt)) return string.Empty;

			switch (textType)
			{
				case BXTextType.Text:
					// The tags are turned back into newlines before decoding, so an encoded
					// "&lt;br /&gt;" is left as literal text.
					return this.Decode(txt.Replace(@"<br />", Environment.NewLine));
				default:
					return txt;
			}
		}
	}

	public class BXXmlTextEncoder : BXTextEncoder
	{
		public override string Encode(string txt)
		{
			if (string.IsNullOrEmpty(txt)) return string.Empty;
			return HttpUtility.HtmlEncode(txt);
		}

		public override string Decode(string txt)
		{
			if (string.IsNullOrEmpty(txt)) return string.Empty;
			return HttpUtility.HtmlDecode(txt);
		}

		/// <summary>
		/// The text type is ignored, so newlines are kept as they are.
		/// </summary>
		public override string Encode(string txt, BXTextType textType)
		{
			return this.Encode(txt);
		}

		public override string Decode(string txt, BXTextType textType)
		{
			return this.Decode(txt);
		}
	}
}
