/*
 * Renders the button row of a page shown as a dialog. GetLayoutButtons turns the Layout value into
 * an ordered list of entries. Three dictionaries keyed by entry hold overrides for hidden,
 * disabled and custom text, and an entry with no stored value counts as visible, enabled and
 * default-labelled. Render walks the layout, skips hidden entries and writes each remaining one as
 * an input. Its id comes from GetButtonId, its caption from GetButtonText, and its onclick from
 * the adapter's GetClientScript. Overrides may be set before or after Layout changes, and an entry
 * outside the current layout keeps its settings but is not drawn.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using Nordenex.Services;

namespace Nordenex.UI
{
	/// <summary>
	/// Button bar of a page shown as a dialog. The layout decides which buttons exist; each button
	/// can be hidden, disabled or given its own text. Clicks run the adapter's client script.
	/// </summary>
	public class BXPageAsDialogButtonSet : Control
	{
		private BXPageAsDialogBaseAdapter adapter;
		private BXPageAsDialogButtonSetLayout layout;
		/// <summary>
		/// The stored flag means hidden, not visible, so an entry that was never set is shown;
		/// SetButtonVisible(e, false) stores true here.
		/// </summary>
		private Dictionary<BXPageAsDialogButtonEntry, bool> hidden = new Dictionary<BXPageAsDialogButtonEntry, bool>();
		private Dictionary<BXPageAsDialogButtonEntry, bool> disabled = new Dictionary<BXPageAsDialogButtonEntry, bool>();
		private Dictionary<BXPageAsDialogButtonEntry, string> texts = new Dictionary<BXPageAsDialogButtonEntry, string>();

		public BXPageAsDialogButtonSet(BXPageAsDialogBaseAdapter adapter, BXPageAsDialogButtonSetLayout layout)
		{
			// The adapter is required because Render asks it for every button's onclick script.
			// The layout is not checked here: a value GetLayoutButtons does not handle throws only
			// when the control renders.
			if (adapter == null)
				throw new ArgumentNullException("adapter");

			this.adapter = adapter;
			this.layout = layout;
		}

		public BXPageAsDialogButtonSetLayout Layout
		{
			get { return this.layout; }
			set { this.layout = value; }
		}

		/// <summary>
		/// Buttons of a layout in the order they are rendered.
		/// </summary>
		public static BXPageAsDialogButtonEntry[] GetLayoutButtons(BXPageAsDialogButtonSetLayout layout)
		{
			// Each call builds a new array, so callers may change it freely. The array order is
			// the render order; for example, PreviousNextDoneCancel gives Previous, Next, Done,
			// Cancel.
			switch (layout)
			{
				case BXPageAsDialogButtonSetLayout.None:
					return new BXPageAsDialogButtonEntry[0];
				case BXPageAsDialogButtonSetLayout.SaveCancel:
					return new BXPageAsDialogButtonEntry[] { BXPageAsDialogButtonEntry.Save, BXPageAsDialogButtonEntry.Cancel };
				case BXPageAsDialogButtonSetLayout.YesNo:
					return new BXPageAsDialogButtonEntry[] { BXPageAsDialogButtonEntry.Yes, BXPageAsDialogButtonEntry.No };
				case BXPageAsDialogButtonSetLayout.PreviousNextDoneCancel:
					return new BXPageAsDialogButtonEntry[] { BXPageAsDialogButtonEntry.Previous, BXPageAsDialogButtonEntry.Next, BXPageAsDialogButtonEntry.Done, BXPageAsDialogButtonEntry.Cancel };
				case BXPageAsDialogButtonSetLayout.Continue:
					return new BXPageAsDialogButtonEntry[] { BXPageAsDialogButtonEntry.Continue };
				default:
					throw new NotSupportedException(string.Format("'{0}' is not supported in current context!", Enum.GetName(typeof(BXPageAsDialogButtonSetLayout), layout)));
			}
		}

		/// <summary>
		/// Client id of a button, for example "bx_dialog_button_save".
		/// </summary>
		public static string GetButtonId(BXPageAsDialogButtonEntry buttonEntry)
		{
			// For example, Previous gives "bx_dialog_button_previous". The wizard's client object
			// finds its buttons by these ids, so renaming an enum member changes the markup both
			// sides rely on.
			return string.Format("bx_dialog_button_{0}", Enum.GetName(typeof(BXPageAsDialogButtonEntry), buttonEntry).ToLowerInvariant());
		}

		public bool IsButtonVisible(BXPageAsDialogButtonEntry buttonEntry)
		{
			bool value;
			// True when nothing is stored or the stored hidden flag is false.
			return !this.hidden.TryGetValue(buttonEntry, out value) || !value;
		}

		public void SetButtonVisible(BXPageAsDialogButtonEntry buttonEntry, bool visible)
		{
			this.hidden[buttonEntry] = !visible;
		}

		public bool IsButtonDisabled(BXPageAsDialogButtonEntry buttonEntry)
		{
			bool value;
			// True only when a stored flag exists and is true, so missing entries are enabled.
			return this.disabled.TryGetValue(buttonEntry, out value) && value;
		}

		public void SetButtonDisabled(BXPageAsDialogButtonEntry buttonEntry, bool disabled)
		{
			this.disabled[buttonEntry] = disabled;
		}

		public void SetAllButtonsDisabled(bool disabled)
		{
			// Every enum member gets a flag, including entries outside the current layout, so they
			// stay disabled if Layout is switched later. A following SetButtonDisabled call still
			// overrides a single entry.
			foreach (BXPageAsDialogButtonEntry entry in Enum.GetValues(typeof(BXPageAsDialogButtonEntry)))
				this.disabled[entry] = disabled;
		}

		/// <summary>
		/// A text set through SetButtonText, otherwise the localized default ("Kernel.Save", ...).
		/// </summary>
		public string GetButtonText(BXPageAsDialogButtonEntry buttonEntry)
		{
			string text;
			if (this.texts.TryGetValue(buttonEntry, out text) && text != null)
				return text;

			// The resource key is "Kernel." plus the enum name, for example "Kernel.Cancel" for
			// Cancel, looked up in module "main".
			return BXLoc.GetModuleMessage("main", "Kernel." + Enum.GetName(typeof(BXPageAsDialogButtonEntry), buttonEntry));
		}

		/// <summary>
		/// Null restores the default text.
		/// </summary>
		public void SetButtonText(BXPageAsDialogButtonEntry buttonEntry, string text)
		{
			// Removing the key rather than storing null makes GetButtonText fall back to the
			// localized default. An empty string is stored and gives an empty caption.
			if (text == null)
				this.texts.Remove(buttonEntry);
			else
				this.texts[buttonEntry] = text;
		}

		protected override void Render(HtmlTextWriter writer)
		{
			foreach (BXPageAsDialogButtonEntry entry in GetLayoutButtons(this.layout))
			{
				if (!this.IsButtonVisible(entry))
					continue;

				// Attributes queued with AddAttribute attach to the next RenderBeginTag, so all of
				// them must be added before the input tag is opened.
				writer.AddAttribute(HtmlTextWriterAttribute.Type, "button");
				writer.AddAttribute(HtmlTextWriterAttribute.Id, GetButtonId(entry));
				writer.AddAttribute(HtmlTextWriterAttribute.Value, this.GetButtonText(entry));
				writer.AddAttribute(HtmlTextWriterAttribute.Onclick, this.adapter.GetClientScript(entry));
				if (this.IsButtonDisabled(entry))
					writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
				writer.RenderBeginTag(HtmlTextWriterTag.Input);
				writer.RenderEndTag();
				// Separates adjacent inputs in the markup.
				writer.Write(" ");
			}
		}
	}
}
