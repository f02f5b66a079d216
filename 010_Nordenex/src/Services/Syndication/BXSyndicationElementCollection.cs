using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// Represents collection of Syndication Elements.
	/// </summary>
	public class BXSyndicationElementCollection : Collection<IBXSyndicationElement>
	{
		/// <summary>
		/// Finds the element by name.
		/// </summary>
		/// <param name="name">The name of the element.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">Thrown when the <paramref name="name"/> is <see langword="null"/> or empty string.</exception>
		public IBXSyndicationElement[] FindByName(string name)
		{
			// The parameter name in the exception is "name", and an empty string is rejected the
			// same way as null.
			if (String.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");

			// The list is created only on the first match, so a search with no match allocates
			// just the empty result array.
			List<IBXSyndicationElement> l = null;

			for (int i = 0; i < Count; i++)
			{
				IBXSyndicationElement elem = this[i];

				// The match is case-sensitive ordinal, and null entries are skipped.
				if (elem != null && String.Equals(elem.XmlName, name, StringComparison.Ordinal))
					(l ?? (l = new List<IBXSyndicationElement>())).Add(elem);
			}

			if (l == null)
				return new IBXSyndicationElement[] { };

			return l.ToArray();
		}

		/// <summary>
		/// Finds the first element by name.
		/// </summary>
		/// <param name="name">The name of the element.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">Thrown when the <paramref name="name"/> is <see langword="null"/> or empty string.</exception>
		public IBXSyndicationElement FindFirstByName(string name)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined", "name");

			for (int i = 0; i < Count; i++)
			{
				IBXSyndicationElement elem = this[i];

				if (elem != null && String.Equals(elem.XmlName, name, StringComparison.Ordinal))
					return elem;
			}

			return null;
		}

		/// <summary>
		/// Finds the first element by universal name.
		/// </summary>
		/// <param name="universalName">The universal name of the element.</param>
		/// <returns></returns>
		public IBXSyndicationElement FindFirstByIniversalName(BXXmlUniversalName universalName)
		{
			// The name reported in the exception is "name", not the parameter's own name.
			if (universalName == null)
				throw new ArgumentNullException("name");

			for (int i = 0; i < Count; i++)
			{
				IBXSyndicationElement elem = this[i];

				// Compared with ==, so the result depends on whether BXXmlUniversalName overloads
				// equality; if not, this is a reference comparison.
				if (elem != null && elem.XmlUniversalName == universalName)
					return elem;
			}

			return null;
		}
	}
}
