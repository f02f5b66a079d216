using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.CommunicationUtility {
	public sealed class BXBBCodeProcessor : BXMessageProcessor {
		private BXBBCodeSet bbCodeSet;

		public BXBBCodeProcessor()
			: this(null) {
		}

		/// <summary>
		/// A null set falls back to the standard tag set.
		/// </summary>
		public BXBBCodeProcessor(BXBBCodeSet bbCodeSet) {
			this.bbCodeSet = bbCodeSet == null
				? new BXStandardBBCodeSet()
				: bbCodeSet;
		}

		public BXBBCodeSet BBCodeSet {
			get { return this.bbCodeSet; }
		}

		/// <summary>
		/// Rebuilds the markup with every unclosed tag given its closing tag, and writes no
		/// rendered output. Throws on null input.
		/// </summary>
		public string Correct(string bbCode) {
			TagCorrector w = new TagCorrector();
			Parser parser = new Parser(this.bbCodeSet, w);
			parser.Process(bbCode, 0, bbCode.Length);
			return w.ToString();
		}

		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes) {
			this.DoProcess(input, start, length, 0, writer, attributes);
		}

		private void DoProcess(string input, int start, int length, int startLevel, TextWriter writer, BXMessageProcessorAttributes attributes) {
			TagProcessor w = new TagProcessor(this, writer, attributes, startLevel);
			Parser parser = new Parser(this.bbCodeSet, w);
			parser.Process(input, start, length);
		}

		#region class Tag

		internal class Tag {
			public int Start;
			public int Stop;
			public string Name;
			public bool Open;
			public string Option;
			public BXBBCodeContentMode Mode;
			public BXBBCodeTagProcessor Processor;
		}

		#endregion

		#region class TagWriter

		/// <summary>
		/// Receives parser events. One subclass renders output and another rebuilds corrected
		/// markup.
		/// </summary>
		private abstract class TagWriter : IBXBBCodeTagWriter {
			private BXMessageProcessorAttributes attributes;

			/// <summary>
			/// Created lazily so processors always receive a non-null attributes object.
			/// </summary>
			public BXMessageProcessorAttributes ProcessorAttributes {
				get {
					if(this.attributes == null)
						this.attributes = new BXMessageProcessorAttributes();
					return this.attributes;
				}
			}

			public TagWriter(BXMessageProcessorAttributes attributes) {
				this.attributes = attributes;
			}

			public abstract TextWriter Writer {
				get;
			}

			public abstract void Transfer(string input, int start, int length);

			public abstract void Process(string input, int start, int length, IBXBBCodeTagFilter filter);

			public abstract BXBBCodeContentMode Open(Tag t);

			public abstract void Close(Tag t, Tag closing, string content, int start, int length);

			public abstract void TransferContent(string input, int start, int length);
		}

		#endregion

		#region class TagProcessor

		private class TagProcessor : TagWriter {
			private BXBBCodeProcessor processor;
			private TextWriter writer;
			/// <summary>
			/// Nesting depth of block and special tags; it is passed on to nested processing so
			/// inner tags see the outer depth.
			/// </summary>
			private int level;

			public override TextWriter Writer {
				get { return this.writer; }
			}

			public TagProcessor(
				BXBBCodeProcessor processor,
				TextWriter writer,
				BXMessageProcessorAttributes attributes,
				int startLevel
				)
				: base(attributes) {
				this.processor = processor;
				this.writer = writer;
				this.level = startLevel;
			}

			public override void Transfer(string input, int start, int length) {
				this.processor.Transfer(input, start, length, this.writer, this.ProcessorAttributes);
			}

			/// <summary>
			/// The filter is only active while the nested content is processed; it is removed again
			/// afterwards. An exception in between leaves it in the shared set.
			/// </summary>
			public override void Process(string input, int start, int length, IBXBBCodeTagFilter filter) {
				if(filter != null)
					this.processor.bbCodeSet.Filters.Add(filter);
				this.processor.DoProcess(input, start, length, this.level, this.writer, this.ProcessorAttributes);
				if(filter != null)
					this.processor.bbCodeSet.Filters.Remove(filter);
			}

			public override BXBBCodeContentMode Open(Tag t) {
				BXBBCodeContentMode mode = t.Processor.Open(t.Name, this.level, t.Option);
				if(mode == BXBBCodeContentMode.PassthroughBlock || mode == BXBBCodeContentMode.Special)
					this.level++;
				return mode;
			}

			/// <summary>
			/// Depth is decremented before Close so the processor sees the same level it received
			/// in Open.
			/// </summary>
			public override void Close(Tag t, Tag closing, string content, int start, int length) {
				if(t.Mode == BXBBCodeContentMode.PassthroughBlock || t.Mode == BXBBCodeContentMode.Special)
					this.level--;
				t.Processor.Close(closing != null ? closing.Name : null, this.level, content, start, length);
			}

			public override void TransferContent(string input, int start, int length) {
				this.processor.Transfer(input, start, length, this.writer, this.ProcessorAttributes);
			}
		}

		#endregion

		#region class TagCorrector

		/// <summary>
		/// Only the tags and the content between them are recorded; Transfer and Process are
		/// ignored, so nothing is rendered.
		/// </summary>
		private class TagCorrector : TagWriter {
			private int level;

			public override TextWriter Writer {
				get { return TextWriter.Null; }
			}

			public TagCorrector()
				: base(null) {
			}

			private StringBuilder sb = new StringBuilder();

			public override void Transfer(string input, int start, int length) {
			}

			public override void Process(string input, int start, int length, IBXBBCodeTagFilter filter) {
			}

			public override BXBBCodeContentMode Open(Tag t) {
				sb.Append('[');
				sb.Append(t.Name);
				if(t.Option != null) {
					sb.Append('=');
					sb.Append(t.Option);
				}
				sb.Append(']');
				BXBBCodeContentMode mode = t.Processor.Open(t.Name, this.level, t.Option);
				if(mode == BXBBCodeContentMode.PassthroughBlock || mode == BXBBCodeContentMode.Special)
					this.level++;
				return mode;
			}

			public override void Close(Tag t, Tag closing, string content, int start, int length) {
				if(t.Mode == BXBBCodeContentMode.PassthroughBlock || t.Mode == BXBBCodeContentMode.Special)
					this.level--;
				t.Processor.Close(closing != null ? closing.Name : null, this.level, content, start, length);
				if(content != null && length > 0)
					sb.Append(content, start, length);
				sb.Append("[/");
				// A tag closed implicitly, with no closing tag, is written with its own name.
				sb.Append((closing ?? t).Name);
				sb.Append(']');
			}

			public override void TransferContent(string input, int start, int length) {
				sb.Append(input, start, length);
			}

			public override string ToString() {
				return sb.ToString();
			}
		}

		#endregion

		#region class Parser

		private class Parser {
			private const BXBBCodeContentMode DefaultMode = BXBBCodeContentMode.PassthroughBlock;

			private TagWriter writer;
			private BXBBCodeSet bbCodeSet;
			private Stack<Tag> tags = new Stack<Tag>();
			private BXBBCodeContentMode mode = DefaultMode;
			private Tag openedTag;
			private Stack<Tag> tempStack = new Stack<Tag>();
			private BXBBCodeTagProcessor processor;

			public Parser(BXBBCodeSet bbCodeSet, TagWriter writer) {
				this.bbCodeSet = bbCodeSet;
				this.writer = writer;
			}

			/// <summary>
			/// In Special mode, only the exact closing tag of the open tag is searched for,
			/// ignoring case, so the content is taken verbatim.
			/// </summary>
			private Tag Next(string input, int start, int length) {
				if(this.mode == BXBBCodeContentMode.Special) {
					string spec = "[/" + this.openedTag.Name + "]";
					int pos = input.IndexOf(spec, start, length, StringComparison.InvariantCultureIgnoreCase);
					if(pos == -1) {
						return null; // Don't search for tags;
					}
					else {
						return new Tag() {
							Open = false,
							Start = pos,
							Stop = pos + spec.Length,
							Name = this.openedTag.Name
						};
					}
				}
				else {
					int fence = start + length;
					for(int p = start; p < fence; ) {
						int x = input.IndexOf('[', p, fence - p);
						if(x == -1)
							return null;
						// x now points just past the '[', and tag positions below subtract 1 to
						// include it.
						x++;
						// Looking for a closing bracket.
						int y = input.IndexOf(']', x, fence - x);
						if(y == -1)
							return null;

						// Scanning resumes after this '[' rather than after the ']', so in "[x[b]"
						// the tag [b] is still found.
						p = x;
						// If the closing bracket is located right after the opening one,
						// then this is definitely not a tag.
						if(y == x)
							continue;

						if(input[x] != '/') { // Looking for an opening tag, e.g. [b]
							Match m = bbOpenTag.Match(input, x, y - x);
							if(m.Success) {
								string name = m.Groups["name"].Value.ToLowerInvariant();
								// The tag is detected, but we need to know whether we support it.
								if(this.bbCodeSet.AcceptsTag(name)) {
									Tag t = new Tag();
									t.Open = true;
									t.Start = x - 1;
									t.Stop = y + 1;
									t.Name = name;
									if(m.Groups["option"].Success)
										t.Option = m.Groups["option"].Value;
									return t;
								}
							}
						}
						else { // Looking for a closing tag, e.g. [/b]
							Match m = bbCloseTag.Match(input, x, y - x);
							if(m.Success) {
								string name = m.Groups["name"].Value.ToLowerInvariant();
								// The tag is detected, but we need to know whether we support it.
								if(this.bbCodeSet.AcceptsTag(name)) {
									Tag t = new Tag();
									t.Open = false;
									t.Start = x - 1;
									t.Stop = y + 1;
									t.Name = name;
									return t;
								}
							}
						}
					}
					return null;
				}
			}

			private void Store(Tag tag) {
				// Push the tag on the stack...
				this.tags.Push(tag);
				// and make it the currently opened tag.
				this.openedTag = tag;
				this.processor = tag.Processor;
				// Based on the rules of the tag processing, change the current processing mode.
				this.mode = tag.Mode;
			}

			private void Revert() {
				// Don't revert if the tag stack is empty.
				if(this.tags.Count == 0)
					return;
				// Pop the topmost element from the tag stack.
				this.tags.Pop();
				// Get the tag that is currently on the top of the tag stack.
				this.openedTag = this.tags.Count != 0 ? this.tags.Peek() : null;
				this.processor = this.openedTag != null ? this.openedTag.Processor : null;
				// Based on this tag we can determine the current processing mode.
				this.mode = this.openedTag != null ? this.openedTag.Mode : DefaultMode;
			}

			/// <summary>
			/// Searches from the innermost tag outward, but never past a block or special tag, so
			/// an inline closing tag cannot close a tag outside its block.
			/// </summary>
			private Tag MatchClosing(string tagLowerName) {
				foreach(Tag t in this.tags) {
					if(t.Processor.AcceptsTag(tagLowerName, null, false)) {
						// Tag is found.
						return t;
					}
					else if(t.Mode == BXBBCodeContentMode.PassthroughBlock || t.Mode == BXBBCodeContentMode.Special) {
						// Block stoppers are encountered.
						break;
					}
				}
				return null;
			}

			/// <summary>
			/// Removes one tag from the middle of the stack and keeps the order of the tags above
			/// it. This is used for inline tags, which may overlap.
			/// </summary>
			private void Extract(Tag tag) {
				// Note that all tags on the stack must be closed
				// before the only tag will be closed.
				while(this.tags.Count != 0) {
					Tag t = this.tags.Pop();
					if(t == tag)
						// Tag was the only one requested.
						break;
					this.tempStack.Push(t);
				}
				while(this.tempStack.Count != 0)
					this.tags.Push(this.tempStack.Pop());
				this.openedTag = this.tags.Count != 0 ? this.tags.Peek() : null;
				this.processor = this.openedTag != null ? this.openedTag.Processor : null;
				this.mode = this.openedTag != null ? this.openedTag.Mode : DefaultMode;
			}

			/// <summary>
			/// Text between recognised tags goes to TransferContent, and pos tracks the first
			/// character not yet written.
			/// </summary>
			public void Process(string input, int start, int length) {
				int fence = start + length;
				int pos = start;

				Tag t = this.Next(input, start, length);
				while(t != null) {

					switch(this.mode) {
						case BXBBCodeContentMode.PassthroughBlock:
						case BXBBCodeContentMode.PassthroughInline:
							if(t.Open) {
								// Discover the processor.
								t.Processor = this.bbCodeSet.GetProcessor(t.Name);
								// A tag its processor rejects stays in the output as plain text,
								// because pos is not advanced.
								if(!t.Processor.AcceptsTag(t.Name, t.Option, true))
									// We don't need this tag: just check the others.
									break;

								t.Processor.Init(this.writer);

								// Otherwise we can process the tag.
								if(t.Start > pos) {
									this.writer.TransferContent(input, pos, t.Start - pos);
								}
								pos = t.Stop;

								// Open the tag.
								t.Mode = this.writer.Open(t);
								if(t.Mode == BXBBCodeContentMode.Single) {
									// We don't need this tag: just check the others.
									break;
								}
								// Push the tag processor on the stack & change the state.
								Store(t);
							}
							else {
								Tag tag = this.MatchClosing(t.Name);
								if(tag != null) {
									if(t.Start > pos) {
										this.writer.TransferContent(input, pos, t.Start - pos);
									}
									pos = t.Stop;

									// Closing a block tag first closes every tag opened inside it,
									// so the output stays well nested.
									if(tag.Mode == BXBBCodeContentMode.PassthroughBlock) {
										// Make sure that all tags that depend upon this one will be closed first.
										while(this.openedTag != tag) {
											this.writer.Close(this.openedTag, null, null, 0, 0);
											Revert();
										}
										// Well, now tag is on the top -- we can close it.
										this.writer.Close(tag, t, null, 0, 0);
										Revert();
									}
									else {
										this.Extract(tag);
										this.writer.Close(tag, t, null, 0, 0);
									}
								}
							}
							break;
						case BXBBCodeContentMode.Special:
							if(!t.Open) {
								// Special mode is stopped by closing tag.
								if(this.processor.AcceptsTag(t.Name, null, false)) {
									this.writer.Close(this.openedTag, t, input, pos, t.Start - pos);
									pos = t.Stop;
									this.Revert();
								}
							}
							break;
					}

					// Searches from the end of the current tag, including tags that were skipped,
					// so the same position is never matched twice.
					t = this.Next(input, t.Stop, fence - t.Stop);
				}

				// Note: mode might be changed by the preceding processor calls.
				if(this.mode == BXBBCodeContentMode.Special) {
					// If everything is okay then this tag is a special one (e.g. [code])
					// and the processor is the topmost on the tag stack.
					this.writer.Close(this.openedTag, null, input, pos, fence - pos);
					this.tags.Pop();
				}
				else {
					if(fence > pos)
						this.writer.TransferContent(input, pos, fence - pos);
					if(this.processor != null) {
						// Close the last tag.
						this.writer.Close(this.openedTag, null, null, 0, 0);
						this.tags.Pop();
					}
				}
				// Any tags still open at the end are closed implicitly, innermost first.
				while(this.tags.Count != 0)
					this.writer.Close(this.tags.Pop(), null, null, 0, 0);
			}

			/// <summary>
			/// The name is letters only; the option runs up to the ']' and may be empty, as in
			/// "[url=]".
			/// </summary>
			private static Regex bbOpenTag = new Regex(@"^(?<name>[a-z]+)(?:=(?<option>[^\]]*))?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
			private static Regex bbCloseTag = new Regex(@"^/(?<name>[a-z]+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		}

		#endregion
	}
}
