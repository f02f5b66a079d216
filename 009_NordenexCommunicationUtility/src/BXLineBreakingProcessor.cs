/*
 * Copies a slice of the input to the writer, turning each Environment.NewLine sequence into "<br
 * />" plus a line terminator. Text between breaks goes through Transfer, and any tail after the
 * last newline is transferred once the loop ends.
 */
using System;

namespace Nordenex.CommunicationUtility
{
	public class BXLineBreakingProcessor : BXMessageProcessor
	{
		protected override void DoProcess(string input, int start, int length, System.IO.TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			int curPos = start;
			int endPos = start + length;

			while (curPos < endPos)
			{
				// The count argument keeps the search inside the slice, so a newline past
				// start+length is not seen.
				int newLine = input.IndexOf(Environment.NewLine, curPos, endPos - curPos);
				if (newLine == -1)
					break;

				if (curPos < newLine)
					Transfer(input, curPos, newLine - curPos, writer);

				writer.WriteLine("<br />");

				curPos = newLine + Environment.NewLine.Length;
			}

			if (curPos < endPos)
				Transfer(input, curPos, endPos - curPos, writer);
		}
	}
}
