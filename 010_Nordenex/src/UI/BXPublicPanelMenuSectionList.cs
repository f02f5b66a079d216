using System;
using System.Collections.Generic;

namespace Nordenex.UI
{
	/// <summary>
	/// Sections of the public panel menu, filled by the modules while the panel is built.
	/// </summary>
	public class BXPublicPanelMenuSectionList : List<BXPublicPanelMenuSection>
	{
		/// <summary>
		/// First section with the given ID, or null.
		/// </summary>
		public BXPublicPanelMenuSection FindByID(string id)
		{
			if (String.IsNullOrEmpty(id))
				throw new ArgumentException("Is not specified!", "id");

			foreach (BXPublicPanelMenuSection section in this)
				if (section != null && section.ID == id)
					return section;

			return null;
		}

		/// <summary>
		/// Sorts the sections by SortOrder; equal orders keep their insertion order.
		/// </summary>
		public void SortByOrder()
		{
			List<KeyValuePair<int, BXPublicPanelMenuSection>> indexed = new List<KeyValuePair<int, BXPublicPanelMenuSection>>(Count);
			for (int i = 0; i < Count; i++)
				indexed.Add(new KeyValuePair<int, BXPublicPanelMenuSection>(i, this[i]));

			indexed.Sort(
				delegate(KeyValuePair<int, BXPublicPanelMenuSection> x, KeyValuePair<int, BXPublicPanelMenuSection> y)
				{
					int result = x.Value.SortOrder.CompareTo(y.Value.SortOrder);
					return result != 0 ? result : x.Key.CompareTo(y.Key);
				}
			);

			Clear();
			foreach (KeyValuePair<int, BXPublicPanelMenuSection> item in indexed)
				Add(item.Value);
		}
	}
}
