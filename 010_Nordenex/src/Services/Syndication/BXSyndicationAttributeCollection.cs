/*
 * List of syndication attributes with lookup by XML name.
 */
using System;
using System.Collections.ObjectModel;

namespace Nordenex.Services.Syndication
{
	public class BXSyndicationAttributeCollection : Collection<IBXSyndicationElementAttribute>
	{
		public int FindIndexByName(string name)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");

			// A linear, ordinal, case-sensitive search that skips null entries and returns the
			// first match, or -1 if none; an empty name throws just as a null one does.
			for (int i = 0; i < Count; ++i)
			{
				IBXSyndicationElementAttribute attribute = this[i];
				if (null != attribute && String.Equals(attribute.XmlName, name, StringComparison.Ordinal))
					return i;
			}

			return -1;
		}

		public IBXSyndicationElementAttribute FindByName(string name)
		{
			int index = this.FindIndexByName(name);
			if (index < 0)
				return null;

			return this[index];
		}
	}
}
