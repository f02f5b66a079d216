using System;
using System.IO;
using System.Web;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Handles closing and opening tags.
	/// </summary>
	public class BXBBCodeSimpleTagProcessor : BXBBCodeTagProcessor
	{
		/// <summary>
		/// Configuration shared by every instance that Produce creates, so ProcessOption handlers
		/// added to one instance apply to all of them.
		/// </summary>
		private class Data
		{
			public string TagName;
			public string OpenHtml;
			public string CloseHtml;
			public bool Block;
			public bool PreformatedContent;
			public bool AllowOption;

			public event EventHandler<BXBBCodeTagProcessOptionEventArgs> ProcessOption;

			public object[] DoProcessOption(BXBBCodeSimpleTagProcessor sender, string option)
			{
				if (ProcessOption == null)
				{
					// A null return makes WriteFormat fall back to the HTML-encoded option.
					return null;
				}
				BXBBCodeTagProcessOptionEventArgs e = new BXBBCodeTagProcessOptionEventArgs(option);
				ProcessOption(sender, e);
				return e.FormatParameters;
			}
		}

		private Data data;
		private bool formatParametersLoaded;
		private object[] formatParameters;
		private string option;

		/// <summary>
		/// Cached handler-generated formatting parameters.
		/// </summary>
		private object[] FormatParameters
		{
			get
			{
				if (!this.formatParametersLoaded)
				{
					this.formatParameters = this.data.DoProcessOption(this, this.option);
					this.formatParametersLoaded = true;
				}
				return this.formatParameters;
			}
		}

		public event EventHandler<BXBBCodeTagProcessOptionEventArgs> ProcessOption
		{
			add
			{
				this.data.ProcessOption += value;
			}
			remove
			{
				this.data.ProcessOption -= value;
			}
		}

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		/// <param name="tagName">Tag name.</param>
		/// <param name="block">True for block content.</param>
		/// <param name="openHtml">Html to write for the opening tag.</param>
		/// <param name="closeHtml">Html to write for the closing tag.</param>
		/// <param name="preformatedContent">True to write the content as encoded text.</param>
		/// <param name="allowOption">True to allow a tag option.</param>
		public BXBBCodeSimpleTagProcessor(string tagName, bool block, string openHtml, string closeHtml, bool preformatedContent, bool allowOption)
		{
			data = new Data();
			data.TagName = tagName.ToLowerInvariant();
			data.OpenHtml = openHtml;
			data.CloseHtml = closeHtml;
			data.Block = block;
			data.PreformatedContent = preformatedContent;
			data.AllowOption = allowOption;
		}

		private BXBBCodeSimpleTagProcessor(Data data)
			: base()
		{
			this.data = data;
		}

		private void WriteFormat(string input, TextWriter writer)
		{
			// A null or empty template, or a tag that allows no option, is written as is and never
			// passed to string formatting.
			if (string.IsNullOrEmpty(input) || !data.AllowOption)
			{
				writer.Write(input);
				return;
			}
			object[] parameters = this.FormatParameters;
			if (parameters != null)
			{
				writer.Write(input, parameters);
				return;
			}
			// The option is HTML-encoded before it goes into the template as {0}; a null option
			// leaves {0} empty.
			writer.Write(input, this.option != null ? HttpUtility.HtmlEncode(this.option) : null);
		}

		/// <summary>
		/// Accepts closing tag, or opening tag when no any option specified.
		/// </summary>
		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
		{
			// Closing tags always match by name; an opening tag that carries an option is refused
			// unless options are allowed.
			return tagNameLowerCase == data.TagName && (!opening || this.data.AllowOption || option == null);
		}

		/// <summary>
		/// Writes specified tags and opens content for subsequent commands as Special or PassthroughBlock.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="option"></param>
		/// <returns></returns>
		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			this.option = option;
			this.WriteFormat(data.OpenHtml, this.TagWriter.Writer);
			// Preformatted content is not parsed; Close writes it HTML-encoded.
			if (data.PreformatedContent)
			{
				return BXBBCodeContentMode.Special;
			}
			return data.Block ? BXBBCodeContentMode.PassthroughBlock : BXBBCodeContentMode.PassthroughInline;
		}

		/// <summary>
		/// Writes specified closing tag. Writes text content if open was specified as preformated.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			if (data.PreformatedContent)
			{
				// Encoding is done before the closing HTML is written, so the content sits between
				// the open and close markup.
				HttpUtility.HtmlEncode(content.Substring(start, length), this.TagWriter.Writer);
			}
			this.WriteFormat(data.CloseHtml, this.TagWriter.Writer);
		}

		/// <summary>
		/// Produces a new processor instance.
		/// </summary>
		/// <returns>Processor instance.</returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXBBCodeSimpleTagProcessor(data);
		}
	}
}
