using System.IO;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Process E-mail compatible [b] [i] [color] [size] [font] [url] [img] [list] [quote] [code] [video] [audio] bbcode and converts it to plain text.
	/// </summary>
	public static class BXEmailBBCodeProcessor
	{
		/// <summary>
		/// Converts BBCode text to plain text.
		/// </summary>
		/// <param name="bbcodeContent">BBCode string.</param>
		/// <returns>Plain text string.</returns>
		public static string BBCodeToText(string bbcodeContent)
		{
			BXBBCodeProcessor processor = new BXBBCodeProcessor(new BXEmailBBCodeSet());
			using (StringWriter output = new StringWriter())
			{
				processor.Process(bbcodeContent, output);
				return output.ToString();
			}
		}
	}
}
