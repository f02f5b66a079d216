/*
 * Holds the weekdays of an RSS 2.0 channel's skipDays element and reads and writes them as XML.
 * The day list is created on first use, AddDay keeps it free of duplicates, and Days hands out
 * only a read-only wrapper. SaveToXml writes nothing for an empty list. ReadFromXml clears the
 * list and then adds each day child that parses, dropping names that don't.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	public class BXRss20ChannelSkipDays: BXRss20Element
	{
		List<DayOfWeek> _days;
		static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("skipDays");

		public BXRss20ChannelSkipDays() { }

		public BXRss20ChannelSkipDays(IBXSyndicationElementFactory producer)
			: base(producer) { }

		public BXRss20ChannelSkipDays(XmlReader reader) { this.ReadFromXml(reader); }

		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get { return BXRss20ChannelSkipDays._universalName; }
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return BXRss20ChannelSkipDays._universalName;
			}
			set
			{
				// The element name is fixed to skipDays, so any attempt to assign another name
				// throws.
				throw new NotSupportedException();
			}
		}

		public IList<DayOfWeek> Days
		{
			get
			{
				return new System.Collections.ObjectModel.ReadOnlyCollection<DayOfWeek>(this.InrernalDays);
			}
		}

		IList<DayOfWeek> InrernalDays
		{
			get
			{
				return this._days ?? (this._days = new List<DayOfWeek>());
			}
		}

		public void AddDay(DayOfWeek day)
		{
			if (!this.InrernalDays.Contains(day))
				this.InrernalDays.Add(day);
		}

		public void RemoveDay(DayOfWeek day)
		{
			this.InrernalDays.Remove(day);
		}
		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			IList<DayOfWeek> days = this.InrernalDays;

			if (days.Count == 0)
				return;

			writer.WriteStartElement("skipDays");

			// Days are written in list order as enum names such as Sunday.
			foreach (DayOfWeek day in days)
				writer.WriteElementString("day", day.ToString("G"));

			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Returns false and leaves the current days untouched when the reader is not on a
			// skipDays element.
			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return false;
			this.InrernalDays.Clear();
			// An empty <skipDays/> leaves the day list empty but keeps the existing extensions,
			// which are cleared only further down.
			if (reader.IsEmptyElement)
				return true;

			this.ElementExtensions.Clear();
			this.AttributeExtensions.Clear();

			using (XmlReader subReader = reader.ReadSubtree())
			{
				subReader.MoveToContent();
				subReader.ReadStartElement();

				do
				{
					if (subReader.NodeType == XmlNodeType.Element && String.Equals(subReader.Name, "day", StringComparison.Ordinal))
					{
						String dayString = this.ReadXmlElementString(subReader, null);
						if (!String.IsNullOrEmpty(dayString))
						{
							try
							{
								// Parsing ignores case, so "monday" becomes Monday. Any name that
								// Enum.Parse rejects is skipped without error.
								this.InrernalDays.Add((DayOfWeek)Enum.Parse(typeof(DayOfWeek), dayString, true));
							}
							catch (ArgumentException) { /*IGNORE*/ }
						}
					}
				} while (subReader.Read());
			}

			return true;
		}
	}
}
