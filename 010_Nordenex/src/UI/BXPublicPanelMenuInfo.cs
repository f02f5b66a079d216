/*
 * Holds the read-only description of one panel menu button. The three shorter constructors forward
 * to the nine-argument one and fill in the missing values: order 0, influencing panel visibility
 * true, and an empty no-action hint. The full constructor turns a null caption, hint, no-action
 * hint or icon class into an empty string, and keeps the ID, section and show mode as passed.
 * Nothing changes after construction, because every property only reads its field.
 */
using System;
using Nordenex.Configuration;

namespace Nordenex.UI
{
	/// <summary>
	/// Description of a public panel menu (button): texts, icon, sort order, the section it
	/// belongs to and the show modes it is rendered in.
	/// </summary>
	public class BXPublicPanelMenuInfo
	{
		private string mID;
		private string mCaption;
		private string mHint;
		private string mNoActionHint;
		private string mIconCssClass;
		private int mOrder;
		private BXPublicPanelMenuSectionInfo mSectionInfo;
		private BXShowMode mShowMode;
		private bool mInfluencePublicPanelVisibility = true;

		/// <summary>
		/// Works like passing order 0 to the next overload.
		/// </summary>
		public BXPublicPanelMenuInfo(string id, string caption, string hint, string iconCssClass, BXPublicPanelMenuSectionInfo sectionInfo, BXShowMode showMode)
			: this(id, caption, hint, iconCssClass, 0, sectionInfo, showMode)
		{
		}

		/// <summary>
		/// Works like the next overload with influencePublicPanelVisibility set to true.
		/// </summary>
		public BXPublicPanelMenuInfo(string id, string caption, string hint, string iconCssClass, int order, BXPublicPanelMenuSectionInfo sectionInfo, BXShowMode showMode)
			: this(id, caption, hint, iconCssClass, order, sectionInfo, showMode, true)
		{
		}

		public BXPublicPanelMenuInfo(string id, string caption, string hint, string iconCssClass, int order, BXPublicPanelMenuSectionInfo sectionInfo, BXShowMode showMode, bool influencePublicPanelVisibility)
			: this(id, caption, hint, string.Empty, iconCssClass, order, sectionInfo, showMode, influencePublicPanelVisibility)
		{
		}

		/// <summary>
		/// Every other constructor ends up here, so this is the only place that assigns the fields.
		/// </summary>
		public BXPublicPanelMenuInfo(string id, string caption, string hint, string noActionHint, string iconCssClass, int order, BXPublicPanelMenuSectionInfo sectionInfo, BXShowMode showMode, bool influencePublicPanelVisibility)
		{
			mID = id;
			// Null texts are stored as empty strings, so these getters never return null; the ID
			// is stored as given and may be null.
			mCaption = caption ?? string.Empty;
			mHint = hint ?? string.Empty;
			mNoActionHint = noActionHint ?? string.Empty;
			mIconCssClass = iconCssClass ?? string.Empty;
			mOrder = order;
			mSectionInfo = sectionInfo;
			mShowMode = showMode;
			mInfluencePublicPanelVisibility = influencePublicPanelVisibility;
		}

		public string ID
		{
			get { return mID; }
		}

		public string Caption
		{
			get { return mCaption; }
		}

		public string Hint
		{
			get { return mHint; }
		}

		/// <summary>
		/// Hint shown when the menu has no action.
		/// </summary>
		public string NoActionHint
		{
			get { return mNoActionHint; }
		}

		public string IconCssClass
		{
			get { return mIconCssClass; }
		}

		public int Order
		{
			get { return mOrder; }
		}

		public BXPublicPanelMenuSectionInfo SectionInfo
		{
			get { return mSectionInfo; }
		}

		public BXShowMode ShowMode
		{
			get { return mShowMode; }
		}

		public bool InfluencePublicPanelVisibility
		{
			get { return mInfluencePublicPanelVisibility; }
		}
	}
}
