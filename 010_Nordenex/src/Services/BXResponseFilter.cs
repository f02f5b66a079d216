using System;
using System.IO;
using System.Text;
using System.Web;

namespace Nordenex.Services
{
	/// <summary>
	/// Response filter of the trial version: the page is buffered and, when it is written out, a
	/// notice with the days left of the trial is put before its closing body tag. Output without a
	/// body tag passes unchanged.
	/// </summary>
	internal class BXResponseFilter : Stream
	{
		private Stream sink;
		private MemoryStream buffer = new MemoryStream();
		private Encoding encoding;
		private bool closed;

		public BXResponseFilter(Stream sink)
		{
			if (sink == null)
				throw new ArgumentNullException("sink");

			this.sink = sink;
			HttpContext context = HttpContext.Current;
			this.encoding = context != null ? context.Response.ContentEncoding : Encoding.UTF8;
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override long Length
		{
			get { return buffer.Length; }
		}

		public override long Position
		{
			get { return buffer.Position; }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			this.buffer.Write(buffer, offset, count);
		}

		/// <summary>
		/// The page is kept until Close, so the notice can be placed in it.
		/// </summary>
		public override void Flush()
		{
		}

		public override void Close()
		{
			if (closed)
				return;
			closed = true;

			string page = encoding.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
			int index = page.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
			if (index >= 0)
				page = page.Insert(index, GetNotice());

			byte[] bytes = encoding.GetBytes(page);
			sink.Write(bytes, 0, bytes.Length);
			sink.Flush();
			sink.Close();
			base.Close();
		}

		private static string GetNotice()
		{
			int left;
			BXHashAdminManager.CalcLeft(out left);

			string text = left >= 0
				? string.Format(BXLoc.GetModuleMessage("main", "Trial.DaysLeft", true) ?? "Trial version: {0} day(s) left.", left)
				: BXLoc.GetModuleMessage("main", "Trial.Expired", true) ?? "Trial period has expired!";

			return "<div class=\"bx-trial-notice\">" + HttpUtility.HtmlEncode(text) + "</div>";
		}
	}
}
