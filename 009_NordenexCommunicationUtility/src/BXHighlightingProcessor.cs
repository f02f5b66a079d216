/*
 * Copies a range of the input to the writer and wraps the parts covered by registered highlight
 * segments in the configured start and end HTML. Callers fill HighlightSegments and set both HTML
 * strings. If either string is empty or the segment list was never created, the range is copied
 * unchanged. Segments are sorted by start on every call, and text between highlights is copied
 * with Transfer.
 */
namespace Nordenex.CommunicationUtility
{
	using System;
    using System.Collections.Generic;
	using System.IO;
	using Nordenex.DataTypes;

	public class BXHighlightingProcessor : BXMessageProcessor
	{
		List<BXSegment> highlights;

		public BXHighlightingProcessor()
		{
		}

		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			if (highlights != null && !string.IsNullOrEmpty(highlightingStartHtml) && !string.IsNullOrEmpty(highlightingEndHtml))
			{
				// Sorts in place, so the order of the collection callers filled changes.
				highlights.Sort(delegate(BXSegment a, BXSegment b)
				{
					return a.Start - b.Start;
				});

				bool highlighted = false;
				BXSegment lastSegment = new BXSegment(start, length);

				foreach (BXSegment hl in highlights)
				{
					// Segments starting before the range are skipped, the loop stops at the first
					// one starting past its end, and one running past the end is cut there: range
					// 0..20 with a segment at 5, length 30, writes 0..5, start HTML, 5..20, end
					// HTML.
					if (hl.Start < start)
						continue;
					if (hl.Start >= (start + length))
						break;

					// The first highlight is preceded by the text from the range start, each later
					// one by the text since the previous highlight ended.
					if (!highlighted)
					{
						highlighted = true;
						Transfer(input, start, hl.Start - start, writer);
					}
					else
						Transfer(input, lastSegment.Start + lastSegment.Length, hl.Start - lastSegment.Start - lastSegment.Length, writer);
					writer.Write(highlightingStartHtml);

					int hlLength = (hl.Start + hl.Length) > (start + length) ? (start + length) - hl.Start : hl.Length;
					Transfer(input, hl.Start, hlLength, writer);

					writer.Write(highlightingEndHtml);
					lastSegment = new BXSegment(hl.Start, hlLength);
				}

				// Copies what follows the last highlight up to the range end, or the whole range
				// when no segment fell inside it.
				if (!highlighted)
					Transfer(input, start, length, writer);
				else
					Transfer(input, lastSegment.Start + lastSegment.Length, (start + length) - lastSegment.Start - lastSegment.Length, writer);
			}
			else
				Transfer(input, start, length, writer);
		}

		private string highlightingStartHtml;

		public string HighlightingStartHtml
		{
			get { return highlightingStartHtml; }
			set { highlightingStartHtml = value; }
		}

		private string highlightingEndHtml;

		public string HighlightingEndHtml
		{
			get { return highlightingEndHtml; }
			set { highlightingEndHtml = value; }
		}

		public ICollection<BXSegment> HighlightSegments
		{
			// Created on first access, so highlighting stays off until this property has been
			// read.
			get { return highlights ?? (highlights = new List<BXSegment>()); }
		}
	}
}
