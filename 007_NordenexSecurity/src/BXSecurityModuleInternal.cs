using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.IO;
using System.Web.UI;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Services.Js;
namespace Nordenex.Security
{
	internal class BXSecurityFilterDataInternal
	{
		BXSecurityXssStringFilter xssFilter;
		BXSecuritySqlStringFilter sqlFilter;

		public NameValueCollection GetIntrusions;
		public NameValueCollection PostIntrusions;
		public NameValueCollection FileIntrusions;
		public NameValueCollection CookieIntrusions;
		public bool XssPositive;
		public bool SqlPositive;
		public int Positives;
		public BXSecurityRequestFilter Filter;
		public BXUrlEncodedProcessor UrlEncodedProcessor;
		public BXMultipartProcessor MultipartProcessor;

		public bool CheckAdmin;

		#region Constructor
		public BXSecurityFilterDataInternal(BXSecurityFilterRegexCollection regex, BXSecurityActiveReactionSettings reaction)
		{
			xssFilter = new BXSecurityXssStringFilter(regex, reaction);
			sqlFilter = new BXSecuritySqlStringFilter(regex, reaction);
		}
		#endregion

		#region Filtering
		/// <summary>
		/// The SQL filter runs on the output of the XSS filter, so both cleanups add up. The
		/// intrusion log records the original value.
		/// </summary>
		private bool DoFilter(string key, string value, out string result, NameValueCollection intrusions)
		{
			bool isDanger = false;
			string resultBuf;

			// Check XSS
			if (xssFilter.Filter(value, out resultBuf))
			{
				XssPositive = true;
				isDanger = true;
			}

			// Check SQL
            if (sqlFilter.Filter(resultBuf, out result))
            {
                SqlPositive = true;
                isDanger = true;
            }

			if (isDanger)
			{
				// Positives counts flagged values, not rules. A value caught by both filters
				// counts once.
				Positives++;
				intrusions.Add(key, value);
			}

			return isDanger;
		}

		/// <summary>
		/// Each accessor creates its intrusion collection on first use, so LogAttack only reports
		/// sources that were actually filtered.
		/// </summary>
		public BXSecurityStringFilter GetFilter()
		{
			if (GetIntrusions == null)
				GetIntrusions = new NameValueCollection();
			return GetExec;
		}

		public BXSecurityStringFilter PostFilter()
		{
			if (PostIntrusions == null)
				PostIntrusions = new NameValueCollection();
			return PostExec;
		}

		public BXSecurityStringFilter FileFilter()
		{
			if (FileIntrusions == null)
				FileIntrusions = new NameValueCollection();
			return FileExec;
		}

		public BXSecurityStringFilter CookieFilter()
		{
			if (CookieIntrusions == null)
				CookieIntrusions = new NameValueCollection();
			return CookieExec;
		}

		public void LogAttack(HttpContext context)
		{
			StringBuilder attackType = new StringBuilder();
			if (XssPositive)
				attackType.Append("XSS");
			if (SqlPositive)
			{
				if (attackType.Length != 0)
					attackType.Append(", ");
				attackType.Append("SQL Injection");
			}

			string title = string.Format(BXSecurityModule.GetMessageRaw("AttackTitle.AttackThrough"), attackType.ToString());
			attackType.Length = 0;

			var allIntrusions = new[]
			{
				new { Title = "Title.Query", Intrusions = GetIntrusions },
				new { Title = "Title.Form", Intrusions = PostIntrusions },
				new { Title = "Title.Cookies", Intrusions = CookieIntrusions },
				new { Title = "Title.FileNames", Intrusions = FileIntrusions },
			};
			foreach (var q in allIntrusions)
			{
				if (q.Intrusions != null && q.Intrusions.Count != 0)
				{
					attackType.AppendLine(BXSecurityModule.GetMessageRaw("Confirmation", q.Title));
					for (int i = 0; i < q.Intrusions.Count; i++)
					{
						foreach (string val in q.Intrusions.GetValues(i))
						{
							attackType.Append("\t• ");
							attackType.Append(q.Intrusions.GetKey(i) ?? "");
							attackType.Append(" = ");
							attackType.AppendLine(val ?? "");
						}
					}
				}
			}

			// When both kinds were detected, the type is logged as Unknown and the title lists
			// both.
			BXSecurityAttackType allowedType = BXSecurityAttackType.Unknown;
			if (XssPositive && !SqlPositive)
				allowedType = BXSecurityAttackType.Xss;
			else if (SqlPositive && !XssPositive)
				allowedType = BXSecurityAttackType.Sql;
			BXSecurityModule.LogAttack(title, allowedType, context, attackType.ToString());
			attackType.Length = 0;
		}

		bool GetExec(string key, string value, out string result)
		{
			return DoFilter(key, value, out result, GetIntrusions);
		}

		bool PostExec(string key, string value, out string result)
		{
			return DoFilter(key, value, out result, PostIntrusions);
		}

		bool FileExec(string key, string value, out string result)
		{
			return DoFilter(key, value, out result, FileIntrusions);
		}

		bool CookieExec(string key, string value, out string result)
		{
			return DoFilter(key, value, out result, CookieIntrusions);
		}
		#endregion
	}

	#region Processing "application/x-www-form-urlencoded"

	/// <summary>
	/// Streams a form-urlencoded body field by field. Field names and separators pass through as
	/// raw bytes, and only filtered values are re-encoded.
	/// </summary>
	internal class BXUrlEncodedProcessor : IBXRequestProcessor, IDisposable
	{
		// Structure 'Block' represents fragment of some buffer 
		// which can be interpreted as a portion of result.
		private struct Block
		{
			public byte[] Buffer; // pointer to some buffer
			public int Start;     // start position of portion in this buffer
			public int Stop;      // stop position of portion in this buffer
		}

		private const int BufSize = 4096; // buffer size (input and blocks)
		private const byte EqualsSign = (byte)'=';
		private const byte Ampersand = (byte)'&';

		// Original stream containing POST data
		private Stream stream;
		// Encoding of POST data (passed)
		private Encoding encoding;
		// Filter for POST fields (passed)
		private BXSecurityStringFilter postFilter;

		// Queue of available Block structures (buffers of blocks)
		Queue<Block> blocks = new Queue<Block>();

		// Input buffer holding data read from the POST stream
		BXByteBuffer buffer = new BXByteBuffer(8192);

		// The Block structure currently being read (buffer of priming block)
		private Block block;

		// Last read position from stream
		private long position;

		// Pointers to the first and one-past-last bytes in the input buffer
		private int curBufferStart;
		private int curBufferStop;

		// true, if it reached end of POST data
		private bool reachedEnd;

		public void Cleanup()
		{
			// Drop POST input stream
			stream = null;

			// Reset data init by Init
			encoding = null;
			postFilter = null;
		}

		public void Dispose()
		{
			Cleanup();
		}

		//---------------------

		public void Init(Stream stream, Encoding encoding, BXSecurityStringFilter postFilter)
		{
			if (postFilter == null)
				throw new System.InvalidOperationException("Filter should be set");
			// Save POST data stream
			this.stream = stream;

			// Save POST data encoding information
			this.encoding = encoding;

			// Save reference to callback object
			this.postFilter = postFilter;

			// The following must be done in here, because this handler can be reused
			position = 0;

			// These are depending data source stream, thus should be nulled
			curBufferStart = 0;
			curBufferStop = 0;
			reachedEnd = false;

			// Id didn't finish reading 'postFilter' results earlier
			blocks.Clear();
			block = new Block();
		}

		//---------------------

		public int Read(byte[] buffer, int offset, int count)
		{
			int totalRead = 0;
			while (count != 0)
			{
				// if zero-size block or count still greater that size of the block
				if (block.Start == block.Stop)
				{
					// Parses one more field per step. It stops only when blocks are queued or the
					// input is exhausted.
					while (blocks.Count == 0)
					{
						if (!Read())
							break;
					}

					if (blocks.Count == 0)
						return totalRead;

					block = blocks.Dequeue();
					continue;
				}

				// pick needed portion of data
				int curRead = Math.Min(block.Stop - block.Start, count);

				// results will be written to 'buffer' starting from 'offset'
				Buffer.BlockCopy(block.Buffer, block.Start, buffer, offset, curRead);
				position += curRead;
				offset += curRead;
				block.Start += curRead;
				totalRead += curRead;
				count -= curRead;
			}

			return totalRead;
		}

		/// <summary>
		/// Queues the blocks for one field. For "a=1&amp;", with the field starting at 0,
		/// equalOffset is 2 and start is 3. The blocks are "a=" [0,2), the value [2,3) and "&amp;"
		/// [3,4).
		/// </summary>
		private bool Read()
		{
			// It reaches end of input
			if (reachedEnd)
				return false;

			int equalOffset = -1;
			CompactBuffer();

			// Used to determine what to do when buffer stream reaches to end
			int fieldStart = curBufferStart;

			// Searches the buffer for '=' and '&' signs
			int start = -1;
			while (true)
			{
				if (curBufferStart == curBufferStop)
				{
					// Grows the buffer so that a full BufSize read always fits after
					// curBufferStop.
					if (buffer.Capacity < curBufferStop + BufSize)
						buffer.Capacity += BufSize;
					int newRead = stream.Read(buffer.Buffer, curBufferStop, BufSize);
					if (newRead == 0)
					{
						reachedEnd = true;
						start = curBufferStart;
						break;
					}
					curBufferStop += newRead;
				}

				byte c = buffer.Buffer[curBufferStart++];
				if (c == EqualsSign)
				{
					// Only the first '=' splits the field. Later ones belong to the value.
					if (equalOffset < 0)
						equalOffset = curBufferStart;
				}
				else if (c == Ampersand)
				{
					start = curBufferStart - 1;
					break;
				}
			}

			if (equalOffset != -1)
			{
				// Enqueue the block
				Block block;

				block = new Block();
				block.Buffer = buffer.Buffer;
				block.Start = fieldStart;
				block.Stop = equalOffset;
				blocks.Enqueue(block);

				// An empty value (the '&' right after '=') queues no value block.
				if(equalOffset != start)
				{
					// Get Key=Value
					// Decoded from the field's own text: Mono's UrlDecode(byte[], offset, count, ...)
					// leaves the %XX escapes that lie past index count undecoded.
					string mkey = HttpUtility.UrlDecode(this.encoding.GetString(buffer.Buffer, fieldStart, equalOffset - 1 - fieldStart), this.encoding);
					string mvalue = HttpUtility.UrlDecode(this.encoding.GetString(buffer.Buffer, equalOffset, start - equalOffset), this.encoding);

					if(postFilter(mkey, mvalue, out string result))
					{
						// Resave
						byte[] newContent = HttpUtility.UrlEncodeToBytes(result, this.encoding);

						block = new Block();
						block.Buffer = newContent;
						block.Start = 0;
						block.Stop = newContent.Length;
						blocks.Enqueue(block);
					}else{
						// Raw Data
						block = new Block();
						block.Buffer = buffer.Buffer;
						block.Start = equalOffset;
						block.Stop = start;
						blocks.Enqueue(block);
					}
				}
			}
			// not found '=', it should to be ancestor field
			else if (fieldStart != start)
			{
				// Get KEY
				string value = HttpUtility.UrlDecode(this.encoding.GetString(buffer.Buffer, fieldStart, start - fieldStart), this.encoding);

				// A field without '=' is filtered as a whole with a null key.
				if(postFilter(null, value, out string result))
				{
					// Resave
					byte[] newContent = HttpUtility.UrlEncodeToBytes(result, this.encoding);

					Block block = new Block();
					block.Buffer = newContent;
					block.Start = 0;
					block.Stop = newContent.Length;
					blocks.Enqueue(block);
				}else{
					// Raw data
					Block block = new Block();
					block.Buffer = buffer.Buffer;
					block.Start = fieldStart;
					block.Stop = start;
					blocks.Enqueue(block);
				}
			}

			// Queues the '&' separator. At the end of input, start equals curBufferStart and
			// nothing is added.
			if (start != curBufferStart)
			{
				Block block = new Block();
				block.Buffer = buffer.Buffer;
				block.Start = start;
				block.Stop = curBufferStart;
				blocks.Enqueue(block);
			}

			return true;
		}

		private void CompactBuffer()
		{
			if (curBufferStart == curBufferStop)
			{
				curBufferStart = curBufferStop = 0;
				return;
			}

			// Remaining bytes are moved to the front only past half capacity, which limits how
			// much is copied on each field.
			if (curBufferStart > buffer.Capacity / 2)
			{
				Buffer.BlockCopy(buffer.Buffer, curBufferStart, buffer.Buffer, 0,
						   curBufferStop - curBufferStart);
				curBufferStop -= curBufferStart;
				curBufferStart = 0;
			}
		}
	}
	#endregion
}
