/*
 * Base type for an editor toolbar description that writes JavaScript definitions of buttons,
 * toolbars and default toolbar positions into an HtmlTextWriter. A per-request entry in
 * HttpContext.Items, keyed by Name, marks whether a bar's scripts were already emitted, so they go
 * onto a page once. RenderInitCode does nothing here and can be overridden.
 */
using System;
using System.Web;
using System.Web.UI;
using Nordenex;
using System.Resources;
using System.ComponentModel;

namespace Nordenex.UI
{
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class BXWebEditorBar
	{
		private string _name;
		protected BXWebEditor _web;

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool InitScriptOnPage
		{
			get
			{
				// Reads true only while the key for this Name is absent, and false when there is
				// no request context or no Name. The setter stores true or false, but the getter
				// checks only that the key exists, so after any assignment it reads false for the
				// rest of the request.
				HttpContext context = HttpContext.Current;
				if (context == null || String.IsNullOrEmpty(this.Name))
				{
					return false;
				}

				return !context.Items.Contains("BXWebEditorBar-scripts-" + this.Name + "-loaded");
			}
			set
			{
				HttpContext context = HttpContext.Current;
				if (context == null)
				{
					return;
				}

				if (String.IsNullOrEmpty(this.Name))
				{
					throw new InvalidOperationException("Invalid Name of Web editor reference has not been setuped.");
				}
				// Items.Add rejects a key that already exists, so a second assignment for the same
				// Name in one request throws.
				context.Items.Add("BXWebEditorBar-scripts-" + this.Name + "-loaded", value.ToString().ToLowerInvariant());
			}
		}

		[NotifyParentProperty(true)]
		[DefaultValue(null)]
		public string Name
		{
			get
			{
				return this._name;
			}
			set
			{
				this._name = value;
			}
		}

		public virtual void RenderInitCode(HtmlTextWriter writer)
		{
		}

		public void arButtonsCode(HtmlTextWriter writer, String id, String src, String name, String iconkit, bool codeEditorMode, String handler)
		{
			// Nothing is written for an empty id. Otherwise the output is an arButtons entry whose
			// object lists only the non-empty fields. For example, id b1 with no src gives id :
			// 'b1' and codeEditorMode : false.
			if (String.IsNullOrEmpty(id))
				return;

			writer.WriteLine(String.Format("arButtons['{0}'] =", id));
			writer.WriteLine("\t['BXButton',");
			writer.WriteLine("\t\t{");
			if (!String.IsNullOrEmpty(src))
			{
				// App-relative paths that start with ~ are turned into absolute ones for the
				// browser.
				if (src[0] == '~')
					src = VirtualPathUtility.ToAbsolute(src);
				writer.WriteLine(String.Format("\t\t\tsrc : '{0}',", src));
			}

			if (!String.IsNullOrEmpty(id)) writer.WriteLine(String.Format("\t\t\tid : '{0}',", id));
			if (!String.IsNullOrEmpty(iconkit)) writer.WriteLine(String.Format("\t\t\ticonkit : '{0}',", iconkit));
			writer.WriteLine(String.Format("\t\t\tcodeEditorMode : {0},", codeEditorMode.ToString().ToLowerInvariant()));
			if (!String.IsNullOrEmpty(name)) writer.WriteLine(String.Format("\t\t\tname : '{0}',", name));

			if (!String.IsNullOrEmpty(handler))
				writer.WriteLine(String.Format("\t\t\thandler : function () {{{0}}},", handler));

			// Closing the object with 'z':null lets every earlier property line end with a comma.
			writer.WriteLine("'z':null");
			writer.WriteLine("\t\t}");
			writer.WriteLine("\t];");
		}

		public void arToolbarsCode(HtmlTextWriter writer, String id, String name, String[] buttons)
		{
			writer.WriteLine(String.Format("arToolbars['{0}'] = [", id));
			writer.WriteLine(String.Format("\t'{0}',", name));
			writer.WriteLine("[");

			for (int i = 0; i < buttons.Length; i++)
			{
				// The word separator becomes a literal string, and anything else becomes a
				// reference to an arButtons entry. For example, {Bold, separator} gives
				// arButtons['Bold'], 'separator', with commas only between items.
				if (buttons[i] == "separator")
					writer.Write(" 'separator'");
				else
					writer.Write(String.Format(" arButtons['{0}']", buttons[i]));
				if (i < buttons.Length - 1)
					writer.Write(",");
			}

			writer.WriteLine("]");
			writer.WriteLine("];");
		}

		public void arToolbarDefPos(HtmlTextWriter writer, String id, String pos)
		{
			// pos is written unquoted, so it is emitted as a JavaScript expression.
			writer.WriteLine(String.Format("arDefaultTBPositions['{0}'] = {1};", id, pos));
		}
	}
}
