/*
 * Declares a blog post text processor that returns output as a string, writes it to a TextWriter
 * or converts it to plain text, and raises events while rendering cut tags.
 */
using System;
using System.IO;
using Nordenex.Blog;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Diagnostics;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Services.Text;
using System.Web.UI;

namespace Nordenex.Blog
{
	public  interface IBXBlogPostProcessor
	{
		event EventHandler<BXBlogCutTagEventArgs> RenderBeginCut;

		event EventHandler<BXBlogCutTagEventArgs> RenderEndCut;

		event EventHandler<BXBlogCutTagEventArgs> RenderHideCut;

		string Process(string input);

		void Process(string input, TextWriter writer);

		string ConvertToText(string input);

		bool HideCut { set; get;}

		Uri ParentUrl { set; get; }
	}
}
