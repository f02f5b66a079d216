/*
 * Holds the hour list of an RSS 2.0 skipHours element and moves it to and from XML. The list is
 * created on first use through the private InternalHours, and within this class only ReadFromXml
 * adds to it. Reading clears the list and then collects each valid hour child. Saving writes the
 * hours back in the stored order as invariant-culture numbers.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	public class BXRss20ChannelSkipHours: BXRss20Element
	{
		List<int> _hours;
		static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("skipHours");

		public BXRss20ChannelSkipHours(IBXSyndicationElementFactory producer)
			: base(producer) { }

		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get { return BXRss20ChannelSkipHours._universalName; }
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return BXRss20ChannelSkipHours._universalName;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		IList<int> InternalHours
		{
			get
			{
				// ?? creates and stores the list on first access, so SaveToXml on a new instance
				// sees an empty list and writes nothing.
				return this._hours ?? (this._hours = new List<int>());
			}
		}

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			IList<int> hours = this.InternalHours;

			// An empty list writes no skipHours element at all.
			if (hours.Count == 0)
				return;

			writer.WriteStartElement("skipHours");

			foreach (int hour in hours)
				writer.WriteElementString("hour", hour.ToString(System.Globalization.CultureInfo.InvariantCulture));

			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return false;
			// The list is cleared before the empty-element check, so a self-closing skipHours
			// leaves no hours from an earlier read.
			this.InternalHours.Clear();
			if (reader.IsEmptyElement)
				return true;

			// These clears run only for a non-empty element, since they come after the early
			// return above.
			this.ElementExtensions.Clear();
			this.AttributeExtensions.Clear();

			using (XmlReader subReader = reader.ReadSubtree())
			{
				subReader.MoveToContent();
				subReader.ReadStartElement();

				do
				{
					if (subReader.NodeType == XmlNodeType.Element && String.Equals(subReader.Name, "hour", StringComparison.Ordinal))
					{
						// Hours out of the 0..23 range and bad numbers are skipped.
						int hour = this.ReadXmlElementInt32(subReader, -1);
						if (hour >= 0 && hour <= 23)
							this.InternalHours.Add(hour);
					}
				} while (subReader.Read());
			}

			return true;
		}
	}
}
