using System;
using System.IO;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// HtmlTextWriter that lets the page hook into its output: HeaderReady is raised once, right
	/// before the closing head tag; FormAttributeWriting is raised for every attribute of a form
	/// tag and may replace its value; RawScriptWriting is raised for raw text that holds script
	/// blocks and may replace that text.
	/// </summary>
	public class BXTextWriter : HtmlTextWriter
	{
		/// <summary>
		/// One attribute of a form tag. A handler sets Value to write another value; IsSet tells
		/// whether a handler has already done so.
		/// </summary>
		public class FormRenderingEventArgs : EventArgs
		{
			private string attribute;
			private string value;
			private bool isSet;

			public FormRenderingEventArgs(string attribute, string value)
			{
				this.attribute = attribute;
				this.value = value;
			}

			public string Attribute
			{
				get { return this.attribute; }
			}

			public string Value
			{
				get { return this.value; }
				set
				{
					this.value = value;
					this.isSet = true;
				}
			}

			public bool IsSet
			{
				get { return this.isSet; }
			}
		}

		/// <summary>
		/// Raw text with script blocks; a handler may replace Script.
		/// </summary>
		public class RawScriptWritingEventArgs : EventArgs
		{
			private string script;

			public RawScriptWritingEventArgs(string script)
			{
				this.script = script;
			}

			public string Script
			{
				get { return this.script; }
				set { this.script = value; }
			}
		}

		private bool headerReadyRaised;
		private bool insideFormTag;
		private System.Collections.Generic.Stack<string> openTags = new System.Collections.Generic.Stack<string>();
		private bool tagPushed;

		public event EventHandler HeaderReady;
		public event EventHandler FormAttributeWriting;
		public event EventHandler RawScriptWriting;

		public BXTextWriter(TextWriter writer)
			: base(writer)
		{
		}

		protected virtual void OnHeaderReady()
		{
			if (this.headerReadyRaised)
				return;
			this.headerReadyRaised = true;
			if (this.HeaderReady != null)
				this.HeaderReady(this, EventArgs.Empty);
		}

		public override void WriteBeginTag(string tagName)
		{
			this.insideFormTag = string.Equals(tagName, "form", StringComparison.OrdinalIgnoreCase);
			base.WriteBeginTag(tagName);
		}

		public override void WriteEndTag(string tagName)
		{
			if (string.Equals(tagName, "head", StringComparison.OrdinalIgnoreCase))
				this.OnHeaderReady();
			base.WriteEndTag(tagName);
		}

		public override void RenderBeginTag(string tagName)
		{
			// The base may pass the call on to the HtmlTextWriterTag overload; the tag is
			// counted once.
			this.openTags.Push(tagName ?? string.Empty);
			this.tagPushed = true;
			try
			{
				base.RenderBeginTag(tagName);
			}
			finally
			{
				this.tagPushed = false;
			}
		}

		public override void RenderBeginTag(HtmlTextWriterTag tagKey)
		{
			if (!this.tagPushed)
				this.openTags.Push(tagKey.ToString());
			this.tagPushed = false;
			base.RenderBeginTag(tagKey);
		}

		public override void RenderEndTag()
		{
			if (this.openTags.Count > 0 && string.Equals(this.openTags.Pop(), "head", StringComparison.OrdinalIgnoreCase))
				this.OnHeaderReady();
			base.RenderEndTag();
		}

		public override void WriteAttribute(string name, string value, bool fEncode)
		{
			if (this.insideFormTag && this.FormAttributeWriting != null)
			{
				FormRenderingEventArgs args = new FormRenderingEventArgs(name, value);
				this.FormAttributeWriting(this, args);
				if (args.IsSet)
					value = args.Value;
			}
			base.WriteAttribute(name, value, fEncode);
		}

		public override void Write(char value)
		{
			if (value == '>')
				this.insideFormTag = false;
			base.Write(value);
		}

		/// <summary>
		/// Static markup writes the head and scripts as plain text, so the text is searched for the
		/// closing head tag and for script blocks.
		/// </summary>
		public override void Write(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				base.Write(s);
				return;
			}

			if (this.insideFormTag && s.IndexOf('>') >= 0)
				this.insideFormTag = false;

			if (this.RawScriptWriting != null && s.IndexOf("<script", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				RawScriptWritingEventArgs args = new RawScriptWritingEventArgs(s);
				this.RawScriptWriting(this, args);
				s = args.Script ?? string.Empty;
			}

			if (!this.headerReadyRaised)
			{
				int index = s.IndexOf("</head", StringComparison.OrdinalIgnoreCase);
				if (index >= 0)
				{
					base.Write(s.Substring(0, index));
					this.OnHeaderReady();
					base.Write(s.Substring(index));
					return;
				}
			}

			base.Write(s);
		}

		/// <summary>
		/// The nested writer belongs to the caller, so closing only flushes it.
		/// </summary>
		public override void Close()
		{
			this.Flush();
		}
	}
}
