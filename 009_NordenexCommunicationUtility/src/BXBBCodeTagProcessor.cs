using System.Linq;
using Nordenex.Modules;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a tag processor to handle XML-style bbcode elements.
	/// </summary>
	public abstract class BXBBCodeTagProcessor : IBXBBCodeTagProcessorFactory
	{
		/// <summary>
		/// Stays null until Init runs, so every helper below needs Init to have been called first.
		/// </summary>
		private IBXBBCodeTagWriter writer;

		//IBXBBCodeTagProcessorFactory Members

		/// <summary>
		/// Produces a new processor object.
		/// </summary>
		/// <returns>Processor object.</returns>
		public abstract BXBBCodeTagProcessor Produce();

		/// <summary>
		/// Initializes a processor with object to write processed text content. Instances of this class has null value before IBXBBCodeTagProcessor.Open is first called.
		/// </summary>
		internal void Init(IBXBBCodeTagWriter writer)
		{
			this.writer = writer;
		}

		/// <summary>
		/// Gets object to write processed text content. Instances of this class has null value before IBXBBCodeTagProcessor.Open is first called.
		/// </summary>
		protected IBXBBCodeTagWriter TagWriter
		{
			get
			{
				return writer;
			}
		}

		/// <summary>
		/// Writes processed content to output. The content is not analysed, processed or transformed in any way.
		/// </summary>
		/// <param name="content">Content to write.</param>
		protected void Transfer(string content)
		{
			// A null content throws here, because Length is read before the writer is called.
			writer.Transfer(content, 0, content.Length);
		}

		/// <summary>
		/// Writes processed content to output. The content is not analysed, processed or transformed in any way.
		/// </summary>
		/// <param name="content">Content to write.</param>
		/// <param name="start">Content string index to start writing from.</param>
		/// <param name="length">Number of characters to write.</param>
		protected void Transfer(string content, int start, int length)
		{
			writer.Transfer(content, start, length);
		}

		/// <summary>
		/// Processes bbcode content by calling all applicable tag processors.
		/// </summary>
		/// <param name="content">Content to process.</param>
		protected void Process(string content)
		{
			writer.Process(content, 0, content.Length, null);
		}

		/// <summary>
		/// Processes bbcode content by calling all applicable tag processors.
		/// </summary>
		/// <param name="content">Content to process.</param>
		/// <param name="start">Content string index to start processing from.</param>
		/// <param name="length">Number of characters to process.</param>
		protected void Process(string content, int start, int length)
		{
			writer.Process(content, start, length, null);
		}

		/// <summary>
		/// Checks if this processor claims to process a specific tag.
		/// </summary>
		/// <param name="tagNameLowerCase">Tag name. Always lowercased.</param>
		/// <param name="option">Optional tag parameter. Available for opening tag only and can be null. Always lowercased.</param>
		/// <param name="opening">True for opening tags, false for closing tags</param>
		/// <returns>Returns true is the tag is one of the processors claims</returns>
		public virtual bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
		{
			return true;
		}

		/// <summary>
		/// Outputs html starting tag and, if required, alters contents processing.
		/// </summary>
		/// <param name="tagNameLowerCase">Tag name. Always lowercased.</param>
		/// <param name="level">Element level. Top-level element starts with 0.</param>
		/// <param name="option">Optional tag parameter. Can be null. Always lowercased.</param>
		/// <returns>Contents processing mode for this tag.</returns>
		public virtual BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			return BXBBCodeContentMode.PassthroughBlock;
		}

		/// <summary>
		/// Outputs html closing tag.
		/// </summary>
		/// <param name="tagNameLowerCase">Tag name. Always lowercased.</param>
		/// <param name="level">Element level. Top-level element starts with 0.</param>
		/// <param name="content">Tag contents</param>
		/// <param name="start">Content index to process processed tag content from.</param>
		/// <param name="length">Content length in characters.</param>
		public virtual void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
		}
	}
}
