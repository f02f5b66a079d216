using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing.Design;
using System.ComponentModel;
using System.Security.Permissions;

using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// Represents a clickable icon, which raises an event on the server.
	/// </summary>
	/// <example>
	/// <code>
	/// void IconButton_Click(object sender, EventArgs e)
	/// {
	///  // click handling code here
	/// }
	/// </code>
	/// <code>
	/// &lt;bx:BXIconButton runat="server" ImageUrl="button.png" Text="Click Me" CssClass="pushButton" OnClick="IconButton_Click" /&gt;
	/// </code>
	/// </example>
	/// <seealso cref="System.Web.UI.WebControls.LinkButton" />
	public class BXIconButton : LinkButton
	{
		#region Properties

		private string confirmation = string.Empty;

		/// <summary>
		/// Gets or sets the confirmation prompt.
		/// </summary>
		/// <value>The confirmation.</value>
		[
		Category("Behavior"),
		PersistenceMode(PersistenceMode.Attribute),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		DefaultValue("")
		]
		public string Confirmation
		{
			get { return this.confirmation; }
			set { confirmation = value; }
		}

		private string disabledCssClass = string.Empty;

		/// <summary>
		/// Gets or sets the CSS style class that is applied to a disabled HTML element when iss rendered.
		/// </summary>
		/// <value>The disabled CSS class.</value>
		[
		Category("Appearance"),
		PersistenceMode(PersistenceMode.Attribute),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		DefaultValue("")
		]
		public string DisabledCssClass
		{
			get { return this.disabledCssClass; }
			set { this.disabledCssClass = value; }
		}

		#endregion

		/// <summary>
		/// Raises the <see cref="System.Web.UI.Control.PreRender"/> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			BXPage.RegisterThemeStyle("BXIconButton.css");
		}

		/// <summary>
		/// Adds the attributes of this <see cref="T:System.Web.UI.WebControls.WebControl"/> to the output stream for rendering on the client.
		/// </summary>
		/// <param name="writer">The <see cref="T:System.Web.UI.HtmlTextWriter"/> object that receives the control content.</param>
		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			if (this.Page != null)
			{
				// Throws when the control is rendered outside a server form, because the postback
				// reference below needs one.
				this.Page.VerifyRenderingInServerForm(this);
			}

			string fullCallback = string.Empty;

			// Add confirmation check.
			if (!string.IsNullOrEmpty(Confirmation))
			{
				// The confirmation goes first, so that cancelling it stops both OnClientClick and
				// any onclick attribute from running.
				fullCallback += string.Format("if (!confirm('{0}')) return false;", BXJSUtility.Encode(Confirmation));
			}

			// Add default OnClientClick content.
			fullCallback += BXJSUtility.EnsureEndWithSemiColon(OnClientClick);

			// Add onClick content from Attributes.
			if (HasAttributes)
			{
				// The onclick attribute is moved into the combined handler and removed, so the
				// base renderer does not write a second onclick.
				string onClick = Attributes["onclick"];
				if (onClick != null)
				{
					fullCallback += BXJSUtility.EnsureEndWithSemiColon(onClick);
					Attributes.Remove("onclick");
				}
			}

			// Create onclick attribute if we have any handler.
			if (fullCallback.Length > 0)
				writer.AddAttribute(HtmlTextWriterAttribute.Onclick, fullCallback);

			string cssClass;
			bool isEnabled = this.IsEnabled;
			// The disabled attribute is written only when the control itself is enabled but an
			// enclosing container disables it.
			if (this.Enabled && !isEnabled)
				writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");

			// Append css class of the control if we are not disabled or set DisabledCssClass differently.
			if (!isEnabled && !string.IsNullOrEmpty(this.DisabledCssClass))
				cssClass = " " + this.DisabledCssClass;
			else if (!string.IsNullOrEmpty(this.CssClass))
				cssClass = " " + this.CssClass;
			else
				cssClass = string.Empty;

			// The base classes are always present; DisabledCssClass replaces CssClass only while
			// the control is disabled.
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "context-button icon-button" + cssClass);

			// The base attributes are added after the class, disabled and onclick attributes built
			// above.
			base.AddAttributesToRender(writer);

			// Rewrite href if we are in onlick mode.
			if (isEnabled && this.Page != null)
			{
				// When enabled, href is set to the postback reference, with a no-op script as
				// fallback when none is produced.
				PostBackOptions postBackOptions = this.GetPostBackOptions();
				string hRef = null;
				if (postBackOptions != null)
					hRef = this.Page.ClientScript.GetPostBackEventReference(postBackOptions, true);

				if (string.IsNullOrEmpty(hRef))
					hRef = "javascript:void(0)";

				writer.AddAttribute(HtmlTextWriterAttribute.Href, hRef);
			}
		}

		/// <summary>
		/// Renders the <see cref="T:Nordenex.UI.BXIconButton"/> control to the specified <see cref="T:System.Web.UI.HtmlTextWriter"/> object.
		/// </summary>
		/// <param name="writer">The <see cref="T:System.Web.UI.HtmlTextWriter"/> object that receives the rendered content.</param>
		// Inline rendering
		protected override void Render(HtmlTextWriter writer)
		{
			// Wraps the link in a one-cell table with zero spacing, so the button lays out as a
			// block.
			writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "BXIconButton");
			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			base.Render(writer);
			writer.RenderEndTag(); // td
			writer.RenderEndTag(); // tr
			writer.RenderEndTag(); // table
		}
	}
}
