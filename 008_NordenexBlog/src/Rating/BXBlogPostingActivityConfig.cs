/*
 * Holds today, week and month post weights for a blog posting activity rating component, and moves
 * them between JSON dictionaries, XML and other instances. JSON goes through
 * BXBlogPostingActivityConfigJsonConv in both directions; Deserialize builds a fresh config there
 * and copies it in via Assign. SaveToXml writes one element with three invariant-culture
 * attributes. ReadFromXml reads it back, using the field defaults 20, 10 and 5 for any attribute
 * that is missing or unparsable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Collections;
using System.Web.SessionState;

using Nordenex;
using Nordenex.UI;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Rating;
using Nordenex.Services.Xml;

namespace Nordenex.Blog.Rating
{
	public class BXBlogPostingActivityConfig : BXRatingComponentConfig
	{
		#region Constants
		/// <summary>
		/// SaveToXml writes this element name, and ReadFromXml ignores any element with another
		/// name, leaving the current values in place.
		/// </summary>
		public static string GetXmlTagName()
		{
			return "blogPostingActivityConfig";
		}
		#endregion

		#region Properties
		public double TodayPostCoef { get { return this.todayPostCoef; } set { this.todayPostCoef = value; } }
		public double WeekPostCoef { get { return this.weekPostCoef; } set { this.weekPostCoef = value; } }
		public double MonthPostCoef { get { return this.monthPostCoef; } set { this.monthPostCoef = value; } }
		#endregion

		#region Methods
		#region BXRatingComponentConfig Members
		public override Type Type { get { return typeof(BXBlogPostingActivityComponent); } }

		public override JavaScriptConverter[] CreateJsonConverters()
		{
			return new JavaScriptConverter[] { new BXBlogPostingActivityConfigJsonConv() };
		}
		
		public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
		{
			BXBlogPostingActivityConfigJsonConv tempConverter = new BXBlogPostingActivityConfigJsonConv();
			return tempConverter.Serialize(this, serializer);
		}

		public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
		{
			// Because a fresh config is built first, keys absent from the dictionary reset to the
			// defaults rather than keeping this instance's values.
			this.Assign((BXBlogPostingActivityConfig)new BXBlogPostingActivityConfigJsonConv().Deserialize(dictionary, this.GetType(), serializer));
		}

		public override bool Equals(BXRatingComponentConfig item)
		{
			// Values must match exactly with ==; any other config type, or null, compares unequal.
			if (item == null)
				return false;

			BXBlogPostingActivityConfig tempItem = item as BXBlogPostingActivityConfig;
			if (tempItem == null)
				return false;

			return this.todayPostCoef == tempItem.todayPostCoef
				&& this.weekPostCoef == tempItem.weekPostCoef
				&& this.monthPostCoef == tempItem.monthPostCoef;
		}

		public override void Assign(BXRatingComponentConfig source)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			BXBlogPostingActivityConfig tempSource = source as BXBlogPostingActivityConfig;
			// A config of another type is rejected with ArgumentException rather than partly
			// copied.
			if (tempSource == null)
				throw new ArgumentException(String.Format("Must be '{0}'.", typeof(BXBlogPostingActivityConfig).FullName));

			this.todayPostCoef = tempSource.todayPostCoef;
			this.weekPostCoef = tempSource.weekPostCoef;
			this.monthPostCoef = tempSource.monthPostCoef;
		}

		public override void SaveToXml(XmlWriter writer, BXXmlExternalizationContext context)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(GetXmlTagName());
			// Invariant culture keeps '.' as the decimal separator, e.g. 2.5 is written as "2.5"
			// even where the current culture uses a comma.
			writer.WriteAttributeString("todayPostCoef", todayPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteAttributeString("weekPostCoef", weekPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteAttributeString("monthPostCoef", monthPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));

			writer.WriteEndElement();
		}

		public override void ReadFromXml(XmlReader reader, BXXmlExternalizationContext context)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (reader.MoveToContent() != XmlNodeType.Element || !String.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal))
				return;

			double tempVal;
			// NumberStyles.Float accepts signs, decimals and exponents, e.g. "1e2" reads as 100,
			// while "abc" or a missing attribute gives 20.0.
			this.todayPostCoef = (reader.MoveToAttribute("todayPostCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 20.0;
			this.weekPostCoef = (reader.MoveToAttribute("weekPostCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 10.0;
			this.monthPostCoef = (reader.MoveToAttribute("monthPostCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 5.0;

			// Moves the reader back from the last attribute to the element; the element is not
			// read past here.
			reader.MoveToContent();
		}
		#endregion
		#endregion

		#region Fields
		/// <summary>
		/// Initial values match the ReadFromXml fallbacks, so a new config and one read from an
		/// element with no attributes agree.
		/// </summary>
		private double todayPostCoef = 20.0;
		private double weekPostCoef = 10.0;
		private double monthPostCoef = 5.0;
		#endregion
	}
}
