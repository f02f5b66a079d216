/*
 * Describes one tab of a tab control, declared in markup with attributes for text, title, icon and
 * select script. It is held in a BXTabControlTabCollection, which it notifies when its Selected
 * flag changes. As a naming container, it gives the controls declared inside it IDs that are
 * unique to the tab.
 */
using System;
using System.Web;
using System.Web.UI;
using System.ComponentModel;
using System.Security.Permissions;
using Nordenex.Services.Js;
using Nordenex.Security;
using System.Resources;

namespace Nordenex.UI
{
	[ToolboxItem(false)]
	[ParseChildren(false)]
	[PersistChildren(true)]
	public class BXTabControlTab : Control, INamingContainer
	{
		/// <summary>
		/// Set by the owning collection. It is null while the tab is not in a collection, and then
		/// Selected only stores the flag.
		/// </summary>
		internal BXTabControlTabCollection owner;

		string text;
		[DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Category("Appearance"),
		PersistenceMode(PersistenceMode.Attribute),
		NotifyParentProperty(true)]
		public string Text
		{
			get
			{
				return this.text;
			}
			set
			{
				// Null is stored as empty. The getter still returns null until the first
				// assignment, whereas IconId and OnSelectScript map null to empty when read.
				this.text = (value ?? "");
			}
		}

		string title;
		[DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Category("Appearance"),
		PersistenceMode(PersistenceMode.Attribute),
		NotifyParentProperty(true)]
		public string Title
		{
			get
			{
				return this.title;
			}
			set
			{
				this.title = (value ?? "");
			}
		}

		string iconId;
		[DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Category("Appearance"),
		PersistenceMode(PersistenceMode.Attribute),
		NotifyParentProperty(true)]
		public string IconId
		{
			get
			{
				return this.iconId ?? "";
			}
			set
			{
				this.iconId = value;
			}
		}

		string onSelectScript;
		public string OnSelectScript
		{
			get
			{
				return this.onSelectScript ?? "";
			}
			set
			{
				this.onSelectScript = value;
			}
		}

		bool selected;
		[DefaultValue(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Category("Behavior"),
		PersistenceMode(PersistenceMode.Attribute),
		NotifyParentProperty(true)]
		public bool Selected
		{
			get
			{
				return this.selected;
			}
			set
			{
				// The flag is stored first so the collection's ValidateSelected sees the new
				// value.
				this.selected = value;
				if (this.owner != null) this.owner.ValidateSelected(this);
			}
		}

		[DefaultValue(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Category("Behavior"),
		PersistenceMode(PersistenceMode.Attribute),
		NotifyParentProperty(true)]
		[Obsolete()]
		public bool Disabled { get; set; }

		public bool ShowTitle { get; set; }

		public BXTabControlTab()
		{
			// Titles are shown unless a caller turns them off.
			this.ShowTitle = true;
		}
	}
}
