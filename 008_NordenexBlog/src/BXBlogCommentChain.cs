/*
 * Turns blog comment text into HTML through a chain of five processors linked in the constructor:
 * BBCode first, then the text URL, word breaking (max length 15), HTML encoding and line breaking
 * stages. Callers only reach the head of the chain. The properties change single links in place,
 * so a setting holds for every later call on the same instance. The same tag set is used to repair
 * or strip tags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

using Nordenex.CommunicationUtility;

namespace Nordenex.Blog
{
	public class BXBlogCommentChain
	{
		BXBBCodeProcessor bbCode;
		BXStandardBBCodeSet bbCodeSet;
		BXTextUrlProcessor textUrl;
		BXWordBreakingProcessor wordBreaking;
		BXHtmlEncodingProcessor htmlEncoding;
		BXLineBreakingProcessor lineBreaking;
		Regex codeStripper;
		private bool enableImages = true;
		IBXBBCodeTagFilter imgFilter = null;

		public BXBlogCommentChain()
		{
			bbCodeSet = new BXStandardBBCodeSet();
			bbCodeSet.AddProcessor( "quote", new BXBBCodeSimpleTagProcessor( "quote", true, "<table class=\"blog-quote\" cellspacing=\"0\"><tr><th>" + BXBlogModule.GetMessage( "BBCode", "Header.Quote" ) + "</th></tr><tr><td>", "</td></tr></table>", false, false ) );
			// The {0} in the opening tag is filled for each tag by codeProcessor_ProcessOption, so
			// a language option can add a class attribute to the pre element.
			BXBBCodeSimpleTagProcessor codeProcessor = new BXBBCodeSimpleTagProcessor( "code", true, "<div class=\"blog-code-box\"><pre{0}>", "</pre></div>", true, true );
			bbCodeSet.AddProcessor( "code", codeProcessor );
			codeProcessor.ProcessOption += new EventHandler<BXBBCodeTagProcessOptionEventArgs>(codeProcessor_ProcessOption);

			bbCode = new BXBBCodeProcessor( bbCodeSet );
			textUrl = new BXTextUrlProcessor();
			wordBreaking = new BXWordBreakingProcessor(15);
			htmlEncoding = new BXHtmlEncodingProcessor();
			lineBreaking = new BXLineBreakingProcessor();

			// Each Next link passes output on to the following stage. Both Process overloads call
			// only bbCode, so a stage left out of these links never runs.
			bbCode.Next = textUrl;
			textUrl.Next = wordBreaking;
			wordBreaking.Next = htmlEncoding;
			htmlEncoding.Next = lineBreaking;
		}

		public BXBlogCommentChain(BXBlog settings) : this()
		{
		}

		public void Process( string input, TextWriter writer )
		{
			bbCode.Process( input, writer );
		}


		public string Process( string input )
		{
			using ( StringWriter writer = new StringWriter() )
			{
				bbCode.Process( input, writer );
				return writer.ToString();
			}
		}

		public string CorrectBBCode( string input )
		{
			// With BBCode switched off, the input comes back unchanged instead of repaired.
			if ( !EnableBBCode )
			{
				return input;
			}

			return bbCode.Correct( input );
		}

		public string StripBBCode( string input )
		{
			if ( string.IsNullOrEmpty( input ) )
			{
				return input;
			}

			// The pattern is built from the tag set on first use and then cached. Example with
			// tags b and url: "[url=x]hi[/url] [B]" becomes "hi ". The conditional lets an opening
			// tag carry an =value, but a closing tag may not, so "[/b=1]" is left as it is.
			if ( codeStripper == null )
			{
				StringBuilder pattern = new StringBuilder();
				pattern.Append( @"\[(/)?(?:" );
				pattern.Append( Regex.Escape( "*" ) );
				foreach ( string tagName in this.bbCode.BBCodeSet.GetTagNames() )
				{
					pattern.Append( '|' );
					pattern.Append( Regex.Escape( tagName ) );
				}
				pattern.Append( @")(?(1)|(?:=[^\]]+)?)\]" );

				codeStripper = new Regex( pattern.ToString(), RegexOptions.IgnoreCase );
			}

			return codeStripper.Replace( input, string.Empty );
		}


		#region Properties

		
		
		public bool EnableBBCode
		{
			get
			{
				return this.bbCode.Enabled;
			}
			set
			{
				this.bbCode.Enabled = value;
			}
		}
		
		public bool EnableEmoticons
		{
			get
			{
				return false;
			}
			set
			{
				
			}
		}
		
		
		
		public bool EnableImages
		{
			get { return this.enableImages; }
			set
			{
				// Acting only on a real toggle keeps the single deny filter from being added
				// twice. The filter is created once and reused.
				if ( this.enableImages != value )
				{
					if ( value )
					{
						this.bbCodeSet.Filters.Remove( this.imgFilter );
					}
					else
					{
						this.bbCodeSet.Filters.Add( this.imgFilter ?? ( this.imgFilter = new BXBBCodeTagDenyFilter( "img" ) ) );
					}

					this.enableImages = value;
				}
			}
		}

		public int MaxWordLength
		{
			get
			{
				return this.wordBreaking.MaxLength;
			}
			set
			{
				this.wordBreaking.MaxLength = value;
			}
		}

		#endregion

		private void codeProcessor_ProcessOption( object sender, BXBBCodeTagProcessOptionEventArgs e )
		{
			string language = BXBBCodeCodeBlockTagProcessor.ResolveLanguageAlias(e.Option);

			// An alias that does not resolve gives a null parameter instead of a class attribute.
			// Otherwise the language is HTML-encoded before it goes into the attribute.
			e.FormatParameters = new object[] { language != null ? " class=\"" + HttpUtility.HtmlEncode(language) + "\"" : null };
		}
	}
}
