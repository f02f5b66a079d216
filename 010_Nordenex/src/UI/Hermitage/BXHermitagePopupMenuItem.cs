/*
 * Wraps one entry of a popup menu as a set of null-safe string fields plus a default flag. The
 * entry is filled from a BXPopupMenuItem, from a standard component operation, or through its
 * setters. ToJson turns it into a JavaScript object literal for the client-side menu, and Clone
 * copies the fields declared here into a new instance.
 */
using System;
using System.Text;
using System.Web.UI;

using Nordenex;
using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Modules;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.UI;

namespace Nordenex.UI.Hermitage
{
	public class BXHermitagePopupMenuItem : BXHermitagePopupMenuBaseItem
	{
		private bool isDefault;
		private string title;
		private string text;
		private string iconclass;
		private string script;
		private string actionUrl;

		/// <summary>
		/// Initializes a new instance of the BXHermitagePopupMenuItem class.
		/// </summary>
		public BXHermitagePopupMenuItem()
		{
			this.title = string.Empty;
			this.text = string.Empty;
			this.iconclass = string.Empty;
			this.script = string.Empty;
			this.actionUrl = string.Empty;
		}

		/// <summary>
		/// Copies the source entry through the setters, so null strings from it become empty. A
		/// null source throws before any field is touched.
		/// </summary>
		public BXHermitagePopupMenuItem(BXPopupMenuItem item)
			: this()
		{
			if (item == null)
				throw new ArgumentNullException("item");
			this.Id = item.ID;
			this.Title = item.Title;
			this.Text = item.Text;
			this.IconCssClass = item.IconCssClass;
			this.IsDefault = item.IsDefault;
			this.ClientClickScript = item.ClientClickScript;
			this.ActionUrl = item.ActionUrl;
		}

		/// <summary>
		/// Only the icon class and text come from the operation. Title, script and URL stay empty,
		/// and IsDefault stays false.
		/// </summary>
		public BXHermitagePopupMenuItem(BXComponentPopupMenuStandardOperation operation)
			: this()
		{
			this.SetupByOperation(operation);
		}

		public override string Title
		{
			get { return this.title; }
			// Each string setter here maps null to string.Empty, so ToJson and Clone never see a
			// null field.
			set { this.title = (value ?? string.Empty); }
		}

		public override string Text
		{
			get { return this.text; }
			set { this.text = (value ?? string.Empty); }
		}

		public string IconCssClass
		{
			get { return this.iconclass; }
			set { this.iconclass = (value ?? string.Empty); }
		}

		/// <summary>
		/// Gets or sets a value that indicates whether a menu item is the default.
		/// </summary>
		public bool IsDefault
		{
			get { return this.isDefault; }
			set { this.isDefault = value; }
		}

		public string ClientClickScript
		{
			get { return this.script; }
			set { this.script = (value ?? string.Empty); }
		}
		
		public string ActionUrl
		{
			get { return this.actionUrl; }
			set { this.actionUrl = (value ?? string.Empty); }
		}

		public void SetupByOperation(BXComponentPopupMenuStandardOperation operation)
		{
			this.IconCssClass = BXComponentPopupMenuInfo.StandardOperationIconCssClass(operation);
			this.Text = BXComponentPopupMenuInfo.StandardOperationName(operation);
		}

		/// <summary>
		/// Builds a single-quoted object literal rather than strict JSON, and leaves out ICON and
		/// ACTION when they are empty. Example, with encoded values shown as plain text: title A,
		/// text B, no icon, script go() and default true give {'TITLE':'A', 'TEXT':'B',
		/// 'ACTION':'go()', 'DEFAULT':true}.
		/// </summary>
		public override string ToJson()
		{
			var sb = new StringBuilder();
			sb.Append("'TITLE':'").Append(BXJSUtility.Encode(this.title)).Append("'");
			sb.Append(", 'TEXT':'").Append(BXJSUtility.Encode(this.text)).Append("'");
			if (!string.IsNullOrEmpty(this.IconCssClass))
				sb.Append(", 'ICON':'").Append(BXJSUtility.Encode(this.IconCssClass)).Append("'");
			if (!string.IsNullOrEmpty(this.ClientClickScript))
				sb.Append(", 'ACTION':'").Append(BXJSUtility.Encode(this.ClientClickScript)).Append("'");
			// bool.ToString yields True or False, and lowering it gives the JavaScript literals
			// true and false, written without quotes.
			sb.Append(", 'DEFAULT':").Append(this.isDefault.ToString().ToLowerInvariant());
			// The opening brace is inserted at position 0 only after every pair has been appended,
			// so it wraps the whole list.
			return sb.Insert(0, "{").Append("}").ToString();
		}

		/// <summary>
		/// Assigns the backing fields directly and skips the setters, because those fields already
		/// hold non-null values.
		/// </summary>
		public override object Clone()
		{
			var item = new BXHermitagePopupMenuItem();
			item.title = this.title;
			item.text = this.text;
			item.iconclass = this.iconclass;
			item.isDefault = this.isDefault;
			item.script = this.script;
			item.actionUrl = this.actionUrl;
			return item;
		}
	}
}
