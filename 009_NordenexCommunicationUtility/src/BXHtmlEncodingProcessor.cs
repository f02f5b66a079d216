using System;
using System.Web;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// HTML-encodes the text it receives and hands the encoded text on to the rest of the chain.
	/// </summary>
	public class BXHtmlEncodingProcessor : BXMessageProcessor
	{
		protected override void DoProcess(string input, int start, int length, System.IO.TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			if (length <= 0)
				return;

			string encoded = HttpUtility.HtmlEncode(input.Substring(start, length));
			Transfer(encoded, 0, encoded.Length, writer, attributes);
		}
	}
}
