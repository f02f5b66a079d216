/*
 * Rewrites a multipart/form-data body while it is being read. A state machine pulls stream bytes
 * into one growable buffer, walks them line by line, and queues whatever is to be passed on as
 * Block slices that the public Read copies out. Preamble lines are dropped and file part lines
 * pass through unchanged. Each text part value is held whole until its delimiter and then run
 * through postFilter, while a Content-Disposition filename goes through fileFilter. Delimiter and
 * header lines are rebuilt with CRLF endings, and nothing after the closing delimiter is emitted.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Nordenex.Security
{
	internal class BXMultipartProcessor : IBXRequestProcessor, IDisposable
	{
		/// <summary>
		/// Start seeks the first delimiter and Header reads part headers. FileData and TextData
		/// test each line for the next delimiter, ReadTilEol consumes a line that was not one, and
		/// End stops output.
		/// </summary>
		enum State
		{
			Start,
			ReadTilEol,
			Header,
			FileData,
			TextData,
			End,
		}

		struct Block
		{
			public byte[] Buffer;
			public int Start;
			public int Stop;
		}

		const int BufSize = 4096;
		const byte Dash = 45;

		static readonly byte[] Dash2 = new byte[] { 45, 45 };
		static readonly byte[] NewLine = new byte[] { 13, 10 };

		/// <summary>
		/// Parser output not yet returned. Slices of the working buffer stay valid because the
		/// parser runs again only once this queue and the current block are drained.
		/// </summary>
		Queue<Block> blocks = new Queue<Block>();
		Stream stream;
		Encoding encoding;
		byte[] boundary;
		Block block;
		Nordenex.DataTypes.BXByteBuffer buffer = new Nordenex.DataTypes.BXByteBuffer(8192);
		long position = 0;

		/// <summary>
		/// Start of the held text value; it stays fixed because the buffer is not compacted again
		/// while in TextData.
		/// </summary>
		int textDataStart = 0;
		int curBufferStart = 0;
		int curBufferStop = 0;
		bool reachedEnd = false;
		bool compacted;

		State state = State.Start;
		/// <summary>
		/// Arguments kept for ReadTilEol, which may take several steps to reach a line end.
		/// </summary>
		State stateAfterEol;
		bool outputReadEol;
		bool compactReadEol;

		/// <summary>
		/// Taken from the part's latest Content-Disposition header; a non-null filename makes the
		/// part file data.
		/// </summary>
		string headerName;
		string headerFilename;

		BXSecurityStringFilter postFilter;
		BXSecurityStringFilter fileFilter;

		/// <summary>
		/// Returns an attribute value from a header such as Content-Type, or null when it is
		/// missing or empty. The name matches case-insensitively only with ';', ',' or whitespace
		/// before it and '=' or whitespace after it, so it never matches at index 0. For
		/// "multipart/form-data; boundary=xyz" and "boundary", the hit at index 21 qualifies and
		/// "xyz" is returned. Quoted values run to the next quote and are trimmed.
		/// </summary>
		public static string GetAttributeFromHeader(string headerValue, string attrName)
		{
			if (headerValue == null)
				return null;

			int stop;
			int end = headerValue.Length;
			int attrNameLen = attrName.Length;
			int scan = 1;

			while (scan < end)
			{
				scan = CultureInfo.InvariantCulture.CompareInfo.IndexOf(headerValue, attrName, scan, CompareOptions.IgnoreCase);

				if (scan < 0 || scan + attrNameLen >= end)
					break;

				char bc = headerValue[scan - 1];
				char ec = headerValue[scan + attrNameLen];

				if ((bc == ';' || bc == ',' || char.IsWhiteSpace(bc)) && (ec == '=' || char.IsWhiteSpace(ec)))
					break;

				scan += attrNameLen;
			}

			if (scan < 0 || scan >= end)
				return null;

			scan += attrNameLen;

			while (scan < end && char.IsWhiteSpace(headerValue[scan]))
				scan++;

			if (scan >= end || headerValue[scan] != '=')
				return null;

			scan++;

			while (scan < end && char.IsWhiteSpace(headerValue[scan]))
				scan++;

			if (scan >= end)
				return null;

			if (scan < end && headerValue[scan] == '"')
			{
				if (scan == end - 1)
					return null;

				stop = headerValue.IndexOf('"', scan + 1);

				if (stop < 0 || stop == scan + 1)
					return null;

				return headerValue.Substring(scan + 1, stop - scan - 1).Trim();
			}

			stop = scan;

			while (stop < end)
			{
				// An unquoted value ends at a space, comma or semicolon, so "a=b;c" returns "b".
				if (headerValue[stop] == ' ' || headerValue[stop] == ',' || headerValue[stop] == ';')
					break;

				stop++;
			}

			if (stop == scan)
				return null;

			return headerValue.Substring(scan, stop - scan).Trim();
		}

		/// <summary>
		/// Both filters must be non-null, and this is checked before any field changes. The
		/// remaining assignments reset parsing so the instance can be reused.
		/// </summary>
		public void Init(
			Stream stream,
			Encoding encoding,
			byte[] boundary,
			BXSecurityStringFilter postFilter,
			BXSecurityStringFilter fileFilter)
		{
			if (postFilter == null)
				throw new InvalidOperationException("Filter should be set");

			if (fileFilter == null)
				throw new InvalidOperationException("Filter should be set");

			this.stream = stream;
			this.encoding = encoding;
			this.boundary = boundary;
			this.postFilter = postFilter;
			this.fileFilter = fileFilter;

			textDataStart = 0;

			position = 0;
			curBufferStart = 0;
			curBufferStop = 0;
			reachedEnd = false;
			
			blocks.Clear();
			block = new Block();
			state = State.Start;
		}

		/// <summary>
		/// Copies from queued blocks, running one parser step whenever the current block and the
		/// queue are both empty. It returns fewer than count bytes only once the parser reaches
		/// End.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			int totalRead = 0;

			while (count != 0)
			{
				if (block.Start == block.Stop)
				{
					while (blocks.Count == 0)
					{
						if (!Read())
							return totalRead;
					}

					block = blocks.Dequeue();
					continue;
				}

				int read = Math.Min(block.Stop - block.Start, count);

				Buffer.BlockCopy(block.Buffer, block.Start, buffer, offset, read);

				position += read;
				offset += read;
				block.Start += read;
				totalRead += read;
				count -= read;
			}

			return totalRead;
		}

		public void Cleanup()
		{
			stream = null;
			encoding = null;
			boundary = null;
			postFilter = null;
			fileFilter = null;
		}

		public void Dispose()
		{
			Cleanup();
		}

		/// <summary>
		/// Finds attrName="…" case-insensitively and returns the text up to the next quote. It
		/// gives String.Empty for empty quotes and null if the attribute is absent or unterminated.
		/// Hits preceded by a letter or digit are skipped, so for filename="a"; name="b" the name
		/// lookup returns "b".
		/// </summary>
		static string GetAttributeFromContentDisposition(string value, int startIndex, string attrName)
		{
			string prefix = attrName + "=\"";

			startIndex = CultureInfo.InvariantCulture.CompareInfo.IndexOf(value, prefix, startIndex, CompareOptions.IgnoreCase);

			while (startIndex > 0 && char.IsLetterOrDigit(value[startIndex - 1]))
				startIndex = CultureInfo.InvariantCulture.CompareInfo.IndexOf(value, prefix, startIndex + prefix.Length, CompareOptions.IgnoreCase);

			if (startIndex < 0)
				return null;

			startIndex += prefix.Length;

			int stopIndex = value.IndexOf('"', startIndex);

			if (stopIndex < 0)
				return null;

			if (stopIndex == startIndex)
				return String.Empty;

			return value.Substring(startIndex, stopIndex - startIndex);
		}

		/// <summary>
		/// Runs one parser step, which may queue nothing. It returns false only in End, and throws
		/// BXSecurityException where the stream ends too early.
		/// </summary>
		bool Read()
		{
			switch (state)
			{
			case State.Start:
			case State.FileData:
			case State.TextData:
				int textDataStop = 0;

				if (state == State.TextData)
				{
					// Held text must not move, so the buffer is compacted once per text part and
					// textDataStart is fixed there; later calls pass compact=false.
					if (!compacted)
					{
						CompactBuffer();

						compacted = true;
						textDataStart = curBufferStart;
					}

					textDataStop = curBufferStart;
				}

				bool last;

				if (ReadBoundary(out last, state == State.FileData, state != State.TextData))
				{
					if (state == State.TextData)
					{
						byte[] bbuf = buffer.Buffer;

						// The line break before a delimiter belongs to the delimiter, so a held
						// "abc\r\n" becomes "abc"; CRLF is re-added below.
						if (textDataStart < textDataStop && bbuf[textDataStop-1] == 10)
						{
							textDataStop--;

							if (textDataStart < textDataStop && bbuf[textDataStop-1] == 13)
							{
								textDataStop--;
							}
						}

						if (textDataStart < textDataStop)
						{
							string headerValue = encoding.GetString(bbuf, textDataStart, textDataStop - textDataStart);
							string filteredTextValue;

							// True means the value is replaced by the re-encoded filter output;
							// otherwise the original bytes go out.
							if (postFilter(headerName, headerValue, out filteredTextValue))
							{
								byte[] filteredTextBuffer = encoding.GetBytes(filteredTextValue);

								blocks.Enqueue(new Block() { Buffer = filteredTextBuffer, Start = 0, Stop = filteredTextBuffer.Length });
							}
							else
							{
								blocks.Enqueue(new Block() { Buffer = bbuf, Start = textDataStart, Stop = textDataStop });
							}
						}

						blocks.Enqueue(new Block() { Buffer = NewLine, Start = 0, Stop = NewLine.Length });
					}

					blocks.Enqueue(new Block() { Buffer = boundary, Start = 0, Stop = boundary.Length });

					if (last)
						blocks.Enqueue(new Block() { Buffer = Dash2, Start = 0, Stop = Dash2.Length });

					blocks.Enqueue(new Block() { Buffer = NewLine, Start = 0, Stop = NewLine.Length });

					headerName = null;
					headerFilename = null;

					state = State.Header;
				}
				else
				{
					// Not a delimiter: ReadTilEol consumes the line, passing it on only for file
					// data, and the next line is then tested in the same state.
					stateAfterEol = this.state;
					outputReadEol = this.state == State.FileData;
					compactReadEol = this.state != State.TextData;
					state = State.ReadTilEol;
				}

				// After the closing delimiter parsing stops, so the epilogue is never read.
				// Reaching stream end in any other case means no delimiter came.
				if (last)
					state = State.End;
				else if (reachedEnd)
					throw new BXSecurityException("Malformed multipart: boundary expected");

				return true;

			case State.ReadTilEol:
				if (ReadTilEol(outputReadEol, compactReadEol))
				{
					if (reachedEnd)
						throw new BXSecurityException("Malformed multipart: next line expected");

					state = stateAfterEol;
				}

				return true;

			case State.Header:
				if (!ReadHeader())
				{
					if (reachedEnd)
						throw new BXSecurityException("Malformed multipart: part data expected");

					// Decided by the original filename attribute, even when it is empty or the
					// filter dropped it.
					if (headerFilename != null)
					{
						state = State.FileData;
					}
					else
					{
						state = State.TextData;
						compacted = false;
					}
				}

				return true;

			case State.End:
				return false;

			default:
				throw new InvalidOperationException("Invalid state");
			}
		}


		/// <summary>
		/// Reads one header line, reading more until an LF or stream end. It queues the line
		/// unchanged with a CRLF unless ProcessHeader queued a rewrite, and returns false on the
		/// blank line that ends the headers.
		/// </summary>
		bool ReadHeader()
		{
			CompactBuffer();

			int scan = curBufferStart;
			int newline = -1;
			int read;

			while (true)
			{
				if (scan == curBufferStop)
				{
					if (buffer.Capacity < curBufferStop + BufSize)
						buffer.Capacity = buffer.Capacity + BufSize;

					read = stream.Read(buffer.Buffer, curBufferStop, BufSize);

					curBufferStop += read;

					if (read == 0)
						reachedEnd = true;

					// Leftover bytes at stream end form the last line. If none are left, the line
					// looks blank, and the caller rejects it.
					if (reachedEnd)
					{
						newline = curBufferStop;
						break;
					}
				}

				newline = Array.IndexOf(buffer.Buffer, (byte)10, scan, curBufferStop - scan);

				if (newline != -1)
					break;

				scan = curBufferStop;
			}

			int headerStart = curBufferStart;
			int headerByteCount = newline - headerStart;

			curBufferStart = newline;

			if (curBufferStart < curBufferStop)
				curBufferStart++;

			if (headerByteCount > 0 && buffer.Buffer[headerStart + headerByteCount - 1] == 13)
				headerByteCount--;

			if (headerByteCount == 0)
			{
				blocks.Enqueue(new Block() {Buffer = NewLine, Start = 0, Stop = NewLine.Length});
				return false;
			}

			if (!ProcessHeader(encoding.GetString(buffer.Buffer, headerStart, headerByteCount)))
			{
				blocks.Enqueue(new Block()
				{
					Buffer = buffer.Buffer,
					Start = headerStart,
					Stop = headerStart + headerByteCount,
				});

				blocks.Enqueue(new Block()
				{
					Buffer = NewLine,
					Start = 0,
					Stop = NewLine.Length,
				});
			}

			return true;
		}

		/// <summary>
		/// Returns true only after queuing a rewritten Content-Disposition header whose filename
		/// fileFilter changed. The rewrite keeps only form-data, name and the new filename, and
		/// drops filename when the filter gives null.
		/// </summary>
		bool ProcessHeader(string header)
		{
			int colonIndex = header.IndexOf(':');

			if (colonIndex >= 0)
			{
				string headerKey = header.Substring(0, colonIndex);

				if (String.Equals(headerKey, "Content-Disposition", StringComparison.OrdinalIgnoreCase))
				{
					headerName = GetAttributeFromContentDisposition(header, colonIndex + 1, "name");
					headerFilename = GetAttributeFromContentDisposition(header, colonIndex + 1, "filename");

					string filteredFilename;

					if (headerFilename != null)
					{
						if (fileFilter(headerName, headerFilename, out filteredFilename))
						{
							header = "Content-Disposition: form-data; name=\"" + headerName + "\"" + (filteredFilename != null ? "; filename=\"" + filteredFilename + "\"" : "");

							byte[] headerBuffer = encoding.GetBytes(header);

							blocks.Enqueue(new Block() {Buffer = headerBuffer, Start = 0, Stop = headerBuffer.Length});
							blocks.Enqueue(new Block() {Buffer = NewLine, Start = 0, Stop = NewLine.Length});

							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Consumes bytes through the next LF, queuing them when output is set. It returns false
		/// when no LF is buffered yet, so the caller steps again. A zero-byte read sets reachedEnd
		/// and returns true for the caller to reject.
		/// </summary>
		bool ReadTilEol(bool output, bool compact)
		{
			if (compact)
				CompactBuffer();

			if (curBufferStart == curBufferStop)
			{
				if (buffer.Capacity < curBufferStop + BufSize)
					buffer.Capacity = buffer.Capacity + BufSize;

				int read = stream.Read(buffer.Buffer, curBufferStart, BufSize);

				curBufferStop += read;

				if (read == 0)
				{
					reachedEnd = true;
					return true; // will throw an exception for malformed, not-terminated entity
				}
			}

			byte[] buf = buffer.Buffer;
			int eol = Array.IndexOf(buf, (byte)10, curBufferStart, curBufferStop - curBufferStart);

			if (eol == -1)
			{
				if (output)
					blocks.Enqueue(new Block() {Buffer = buf, Start = curBufferStart, Stop = curBufferStop});

				curBufferStart = curBufferStop;

				return false;
			}

			if (output)
				blocks.Enqueue(new Block() {Buffer = buf, Start = curBufferStart, Stop = eol + 1});

			curBufferStart = eol + 1;

			return true;
		}

		/// <summary>
		/// Tests whether the line at curBufferStart is the boundary bytes followed by LF, CRLF or
		/// stream end, with "--" before that ending for the closing delimiter. Success moves
		/// curBufferStart past the line; failure consumes nothing, so ReadTilEol sees the same
		/// bytes. "B--\r\n" runs states 0, 1, 3, 4, 2 and returns true with isLast set, while "Bx"
		/// fails in state 1.
		/// </summary>
		bool ReadBoundary(out bool isLast, bool outputFailure, bool compact)
		{
			int bscan = 0;				// bscan: boundary scan
			int pscan = 0;				// pscan: position in local boundary part
			byte b = 0;					// last read byte
			bool isLast2 = false;

			if (compact)
				CompactBuffer();

			byte[] buf = buffer.Buffer;
			int scan = curBufferStart;

			while (true)
			{
				if (scan == curBufferStop && !reachedEnd)
				{
					if (buffer.Capacity < curBufferStop + BufSize)
					{
						buffer.Capacity = buffer.Capacity + BufSize;
						buf = buffer.Buffer;
					}

					int read = stream.Read(buf, curBufferStop, BufSize);

					curBufferStop += read;

					if (read == 0)
						reachedEnd = true;
				}

				// After stream end b is stale, so every state checks reachedEnd instead.
				if (!reachedEnd)
					b = buf[scan];

				scan++;

				switch (bscan)
				{
				case 0:
					if (!reachedEnd && b == boundary[pscan])
					{
						pscan++;

						if (pscan == boundary.Length)
							bscan = 1;

						continue;
					}

					isLast = false;
					return false;

				case 1:
					if (reachedEnd || b == (byte)10)
					{
						curBufferStart = scan;
						isLast = isLast2;
						return true;
					}

					if (b == (byte)13)
						bscan = 2;
					else if (b == (byte)Dash)
						bscan = 3;
					else
					{
						isLast = false;
						return false;
					}

					continue;

				case 2:
					if (!reachedEnd && b == (byte)10)
					{
						curBufferStart = scan;
						isLast = isLast2;
						return true;
					}

					isLast = false;
					return false;

				case 3:
					if (reachedEnd || b != (byte)Dash)
					{
						isLast = false;
						return false;
					}

					isLast2 = true;
					bscan = 4;
					continue;

				case 4:
					if (reachedEnd || b == (byte)10)
					{
						curBufferStart = scan;
						isLast = isLast2;
						return true;
					}

					if (b == (byte)13)
						bscan = 2;
					else
					{
						isLast = false;
						return false;
					}

					continue;
				}
			}
		}

		/// <summary>
		/// An empty window resets to 0. Otherwise bytes move to the front only once curBufferStart
		/// passes half the capacity; for example, [5000, 6000) in a capacity of 8192 becomes [0,
		/// 1000).
		/// </summary>
		void CompactBuffer()
		{
			if (curBufferStart == curBufferStop)
			{
				curBufferStart = curBufferStop = 0;
				return;
			}

			if (curBufferStart > (buffer.Capacity / 2))
			{
				Buffer.BlockCopy(buffer.Buffer, curBufferStart, buffer.Buffer, 0, curBufferStop - curBufferStart);
				curBufferStop -= curBufferStart;
				curBufferStart = 0;
			}
		}

	}
}
