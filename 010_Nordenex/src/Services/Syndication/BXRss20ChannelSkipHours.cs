using System;
using System.Collections.Generic;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	public class BXRss20ChannelSkipHours: BXRss20Element
	{
		List<int> _hours;
		static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("skipHours");

		public BXRss20ChannelSkipHours() { }

		public BXRss20ChannelSkipHours(IBXSyndicationElementFactory producer)
			: base(producer) { }

		public BXRss20ChannelSkipHours(XmlReader reader) { this.ReadFromXml(reader); }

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

		/// <summary>
		/// Read-only view of the hours (0 to 23); they change only through AddHour and RemoveHour.
		/// </summary>
		public IList<int> Hours
		{
			get
			{
				return new System.Collections.ObjectModel.ReadOnlyCollection<int>(this.InternalHours);
			}
		}

		IList<int> InternalHours
		{
			get
			{
				return this._hours ?? (this._hours = new List<int>());
			}
		}

		public void AddHour(int hour)
		{
			if (hour < 0 || hour > 23)
				throw new ArgumentOutOfRangeException("hour");
			if (!this.InternalHours.Contains(hour))
				this.InternalHours.Add(hour);
		}

		public void RemoveHour(int hour)
		{
			this.InternalHours.Remove(hour);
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
			this.InternalHours.Clear();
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
