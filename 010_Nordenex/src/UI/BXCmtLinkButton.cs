/*
 * Renders an anchor whose href and onclick are built by the control itself. Render wraps the
 * writer in a BXHtmlTextWriterAttributeFilter, and AddAttributesToRender, reached through the base
 * render, casts the writer back to that type, so it only works under Render. The onclick chains
 * the client click script, any onclick attribute and, when a postback container is set, its
 * postback script plus "return false;".
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	[ToolboxItem(false)]
	public class BXCmtLinkButton : LinkButton
	{
		private IPostBackContainer _container;
		private object _associatedCommand;
		/// <summary>
		/// Allow to use ClientScript only.
		/// </summary>
		public bool UserScriptOnly;

		private string href = string.Empty;

		private bool mForceSimpleRenderingOfClientID;

		/// <summary>
		/// Brings back simple ClientID.
		/// </summary>
		/// <value>The force simple rendering of client ID.</value>
		public bool ForceSimpleRenderingOfClientID
		{
			get { return mForceSimpleRenderingOfClientID; }
			set { mForceSimpleRenderingOfClientID = value; }
		}

		public override string ClientID
		{
			get
			{
				if (mForceSimpleRenderingOfClientID)
					return this.ID;
				else
					return base.ClientID;
			}
		}

		[DefaultValue("")]
		public string Href
		{
			get
			{
				return (this.href);
			}
			set
			{
				this.href = value;
			}
		}

		/// <summary>
		/// Возвращает ассоциированную с счлыкой команду
		/// </summary>
		public object AssociatedCommand
		{
			get
			{
				return this._associatedCommand;
			}
			private set
			{
				this._associatedCommand = value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXCmtLinkButton"/> class.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="command">The command.</param>
		public BXCmtLinkButton(IPostBackContainer container, object command)
		{
			// View state is off, so properties set on the button are not kept across postbacks.
			this._container = container;
			this.AssociatedCommand = command;
			this.UserScriptOnly = false;
			this.EnableViewState = false;
		}

		public override bool CausesValidation
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Appends ';' to non-empty text that lacks one, so scripts can be chained. Null and ""
		/// come back unchanged; "a()" becomes "a();" and "a();" stays as it is.
		/// </summary>
		internal static string EnsureEndWithSemiColon(string value)
		{
			if (value != null)
			{
				int length = value.Length;
				if ((length > 0) && (value[length - 1] != ';'))
				{
					return (value + ";");
				}
			}
			return value;
		}

		protected override void Render(HtmlTextWriter writer)
		{
			using (BXHtmlTextWriterAttributeFilter filterWriter = new BXHtmlTextWriterAttributeFilter(writer, new System.Web.UI.HtmlTextWriterAttribute[0]))
			{
				base.Render(filterWriter);
			}
		}

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			if (this.Page != null)
			{
				this.Page.VerifyRenderingInServerForm(this);
			}

			StringBuilder attributeValue = new StringBuilder();

			// собираем обработчик onclick
			String customClientEvent = this.OnClientClick;

			// сбросим событие клиента
			this.OnClientClick = null; 

			// OnClientClick was cleared just above so that the base LinkButton does not write it a
			// second time; its text leads the combined handler.
			if (!string.IsNullOrEmpty(customClientEvent))
			{
				attributeValue.Append(EnsureEndWithSemiColon(customClientEvent));
			}
			string onclickAttribute;
			if (this.HasAttributes)
			{
				onclickAttribute = this.Attributes["onclick"];
				if (onclickAttribute != null)
				{
					attributeValue.Append(EnsureEndWithSemiColon(onclickAttribute));
					this.Attributes.Remove("onclick");
				}
			}

			// собираем обработчик href
			string hrefValue;
			// An explicit Href wins and the href attribute is then removed. Otherwise the
			// attribute's value is used, and with neither the anchor gets "#".
			hrefValue = !string.IsNullOrEmpty(this.href) ? this.href : null;

			string hrefAttribute;
			if (this.HasAttributes)
			{
				hrefAttribute = this.Attributes["href"];
				if (hrefValue != null)
				{
					this.Attributes.Remove("href");
				}
				hrefValue = hrefValue ?? hrefAttribute;
			}

			bool isEnabled = this.IsEnabled;
			// For example, OnClientClick "a()", onclick "b()" and postback script "S" give
			// "a();b();S;return false;". The return false keeps the browser from following href.
			if (isEnabled && (this.Page != null) && ((this._container != null) && !this.UserScriptOnly))
			{
				PostBackOptions options;
				options = this._container.GetPostBackOptions(this);
				// The reference goes into onclick, not href, so it needs no "javascript:" prefix.
				options.RequiresJavaScriptProtocol = false;
				string script = null;
				if (options != null)
				{
					script = this.Page.ClientScript.GetPostBackEventReference(options, false);
				}

				if (!string.IsNullOrEmpty(script))
				{
					attributeValue.Append(EnsureEndWithSemiColon(script));
					attributeValue.Append("return false;");
				}
			}

			// показываем только то, что нужно нам
			BXHtmlTextWriterAttributeFilter filterWriter = (BXHtmlTextWriterAttributeFilter)writer;
			// Base attributes are written with the filter set to Href and Onclick. The filter is
			// then reset to an empty set before this method adds its own href and onclick.
			filterWriter.SetFilter(new System.Web.UI.HtmlTextWriterAttribute[] { 
                System.Web.UI.HtmlTextWriterAttribute.Href, 
                System.Web.UI.HtmlTextWriterAttribute.Onclick });

			base.AddAttributesToRender(writer);

			// убираем фильтрацию
			filterWriter.SetFilter(new System.Web.UI.HtmlTextWriterAttribute[] { });

			writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Href, (hrefValue == null) ? "#" : hrefValue);
			if (attributeValue.Length > 0)
			{
				writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Onclick, attributeValue.ToString());
			}
			attributeValue.Length = 0;
		}
	}
}
