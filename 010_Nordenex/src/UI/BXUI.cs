/*
 * Holds two web controls. An adapter wraps the main content placeholder of a BXPublicPage in a div
 * with id "BXWrapper_" plus the client id, and the master page renders its toolbar inside that
 * div. BXManyTextBox renders same-named text inputs and a button whose script adds more inputs in
 * the browser. On postback it reads every posted value back into Values.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.Adapters;
using System.ComponentModel;
using System.Web;
using Nordenex.Configuration;
using Nordenex.Services.Js;
using System.Collections.Specialized;

namespace Nordenex.UI
{
	public class BXContentPlaceHolderAdapter : ControlAdapter
	{
		#region Properties

		BXPublicPage page = null;
		public BXPublicPage PublicPage
		{
			get
			{
				// Caches the cast result on first use. When the page is not a BXPublicPage the
				// cached value stays null, so the cast is repeated on each call.
				return this.page ?? (this.page = this.Control.Page as BXPublicPage);
			}
		}

		BXMasterPage master = null;
		public BXMasterPage Master
		{
			get
			{
				return this.master ?? (this.master = this.PublicPage == null ? null : this.PublicPage.Master as BXMasterPage);
			}
		}

		/// <summary>
		/// Wraps only when the page is a BXPublicPage with a BXMasterPage that enables the toolbar,
		/// and the control's ID matches the configured main content placeholder ID ignoring case.
		/// </summary>
		private bool IsWrapperRequired()
		{
			return this.PublicPage != null
				&& this.Master != null
				&& this.Master.EnableMainContentToolbar()
				&& String.Equals(this.Control.ID, BXConfigurationUtility.Options.MainContentPlaceholderID, StringComparison.OrdinalIgnoreCase);
		}

		#endregion
		#region BXPlaceHolderAdapter members

		protected override void BeginRender(HtmlTextWriter writer)
		{
			if (this.IsWrapperRequired())
			{
				string wrapperID = "BXWrapper_" + this.Control.ClientID;
				writer.WriteLine();
				writer.Write("<div id=\"");
				writer.Write(wrapperID);
				writer.WriteLine("\">");
				this.Master.RenderMainContentToolbar(writer, wrapperID);
			}
			base.BeginRender(writer);
		}

		protected override void EndRender(HtmlTextWriter writer)
		{
			base.EndRender(writer);
			// Must give the same answer as in BeginRender, or the opened div is left unclosed or
			// an extra closing tag is written.
			if (this.IsWrapperRequired())
				writer.Write("</div>");
		}

		#endregion
	}

	public class BXManyTextBox : Control, IPostBackDataHandler
	{
		#region Properties

		private bool processEmptyValues = false;
		private List<string> values = new List<string>();
		public List<string> Values
		{
			get
			{
				return this.values;
			}
		}

		[DefaultValue(false)]
		public bool ProcessEmptyValues
		{
            set { this.processEmptyValues = value; }
            get { return this.processEmptyValues; }
		}

		#endregion
		#region OverridablePart

		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);

			writer.WriteLine("<div id=\"{0}\" {1}>", 
				HttpUtility.HtmlAttributeEncode(this.ClientID), 
				this.Visible ? String.Empty : "style=\"display:none;\"");

			writer.Indent++;
			for (int i = 0; i < this.values.Count; i++)
			{
				string value = this.values[i];
				// Non-empty values always render. An empty value renders only when
				// ProcessEmptyValues is on and it is not the last one, since a blank input is
				// always written after the loop. For example, ["a", "", ""] with the flag on
				// renders "a", one empty input and then the blank one.
				if (!String.IsNullOrEmpty(value) || i < this.values.Count - 1 && this.processEmptyValues)
					writer.WriteLine("<input type=\"text\" name=\"{0}\" value=\"{1}\" /><br/>", HttpUtility.HtmlAttributeEncode(this.UniqueID), HttpUtility.HtmlAttributeEncode(value ?? string.Empty));
			}
			// Every input shares UniqueID as its name, so the browser posts them under one key
			// that LoadPostData reads.
			writer.Write("<input type=\"text\" name=\"{0}\" />", HttpUtility.HtmlAttributeEncode(this.UniqueID));
			// The script inserts a line break and a new input with the same name before the
			// button. The name is JS-encoded first, then the whole handler is
			// HTML-attribute-encoded.
			writer.WriteLine("<input type=\"button\" value=\"+\" onclick=\"{0}\" />", HttpUtility.HtmlAttributeEncode(
				string.Format("var inp = window.document.createElement('input'); inp.type = 'text'; inp.name = '{0}'; " +
				" this.parentNode.insertBefore(document.createElement('br'), this); this.parentNode.insertBefore(inp, this);", 
				BXJSUtility.Encode(this.UniqueID))));
			writer.Indent--;

			writer.WriteLine("</div>");
		}

		#endregion
		#region IPostBackDataHandler

		/// <summary>
		/// Replaces Values with the posted values in order, skipping empty ones unless
		/// ProcessEmptyValues is on. Returning false means RaisePostDataChangedEvent is not
		/// requested.
		/// </summary>
		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			this.Values.Clear();
			foreach (string value in postCollection.GetValues(postDataKey))
				if (this.processEmptyValues || !string.IsNullOrEmpty(value))
					this.Values.Add(value);
			return false;
		}

		public void RaisePostDataChangedEvent()
		{
		}

		#endregion
	}
}
