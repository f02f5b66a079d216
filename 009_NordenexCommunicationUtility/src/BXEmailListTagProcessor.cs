using System;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a list formatter.
	/// </summary>
	public class BXEmailListTagProcessor : BXBBCodeTagProcessor
	{
		/// <summary>
		/// Gets Special.
		/// </summary>
		/// <param name="tagNameLowerCase"></param>
		/// <param name="level"></param>
		/// <param name="option"></param>
		/// <returns></returns>
		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			return BXBBCodeContentMode.Special;
		}

		/// <summary>
		/// Generates numbered list.
		/// </summary>
		/// <param name="tagNameLowerCase"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			int p = start;
			int end = start + length;
			bool first = true;
			int n = 1;
			while (p < end)
			{
				int q = content.IndexOf("[*]", p, end - p);
				if (q == -1) break;
				if (!first)
				{
					this.TagWriter.Writer.Write(n++);
					this.TagWriter.Writer.Write(".");
					int pp = p;
					int l = q - p;
					BXStringUtility.TrimIndex(content, ref pp, ref l);
					this.Process(content, pp, l);
					this.TagWriter.Writer.WriteLine("");
				}
				else
				{
					first = false;
				}
				// Moves past the three characters of "[*]".
				p = q + 3;
			}
			// The text after the last marker is the final item; it is dropped when it is empty.
			if (!first)
			{
				if (p < end)
				{
					this.TagWriter.Writer.Write(n++);
					this.TagWriter.Writer.Write(".");
					int pp = p;
					int l = end - p;
					BXStringUtility.TrimIndex(content, ref pp, ref l);
					this.Process(content, pp, l);
					this.TagWriter.Writer.WriteLine("");
				}
			}
		}

		/// <summary>
		/// Produces new BXEmailListTagProcessor instance.
		/// </summary>
		/// <returns></returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXEmailListTagProcessor();
		}
	}
}
