/*
 * Exposes a request processor as a forward-only, read-only Stream. Read delegates to the processor
 * and advances Position by the bytes returned, while seeking, writing and setting the length throw
 * NotSupportedException.
 */
using System;
using System.IO;

namespace Nordenex.Security
{
	internal class BXSecurityRequestFilter : Stream
	{
		long position;
		IBXRequestProcessor processor;

		public BXSecurityRequestFilter(IBXRequestProcessor processor)
		{
			this.processor = processor;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override void Flush()
		{
		}

		/// <summary>
		/// Always reports 0, however many bytes the processor will return.
		/// </summary>
		public override long Length
		{
			get { return 0; }
		}

		public override long Position
		{
			get { return position; }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = processor.Read(buffer, offset, count);

			// Counts only the bytes actually returned, so Position is the total handed to callers.
			position += read;

			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
