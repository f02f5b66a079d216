/*
 * Holds six weights for a blogging activity rating component: today, week and month coefficients
 * for posts and for comments. It moves them between JSON dictionaries, XML and other instances.
 * JSON goes through BXBloggingActivityConfigJsonConv, whose fresh config Deserialize copies in
 * through Assign. SaveToXml writes one bloggingActivityConfig element with six invariant-culture
 * attributes. ReadFromXml reads them back, substituting the field defaults for any attribute that
 * is missing or unparsable.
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
	public class BXBloggingActivityConfig : BXRatingComponentConfig
	{
		#region Constants
		/// <summary>
		/// ReadFromXml returns without changes for any element not named exactly this, compared
		/// ordinally, so XML saved under another name would be ignored.
		/// </summary>
		public static string GetXmlTagName()
		{
			return "bloggingActivityConfig";
		}
		#endregion

		#region Properties
		public double TodayPostCoef { get { return this.todayPostCoef; } set { this.todayPostCoef = value; } }
		public double WeekPostCoef { get { return this.weekPostCoef; } set { this.weekPostCoef = value; } }
		public double MonthPostCoef { get { return this.monthPostCoef; } set { this.monthPostCoef = value; } }

		/// <summary>
		/// Comment weights are kept apart from the post weights and default far lower: 0.4, 0.2 and
		/// 0.1 against 20, 10 and 5.
		/// </summary>
		public double TodayCommentCoef { get { return this.todayCommentCoef; } set { this.todayCommentCoef = value; } }
		public double WeekCommentCoef { get { return this.weekCommentCoef; } set { this.weekCommentCoef = value; } }
		public double MonthCommentCoef { get { return this.monthCommentCoef; } set { this.monthCommentCoef = value; } }
		#endregion

		#region Methods
		#region BXRatingComponentConfig Members
		public override Type Type { get { return typeof(BXBloggingActivityComponent); } }

		public override JavaScriptConverter[] CreateJsonConverters()
		{
			return new JavaScriptConverter[] { new BXBloggingActivityConfigJsonConv() };
		}
		
		public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
		{
			// Both directions use the same converter, so the JSON keys match on the way out and on
			// the way in.
			BXBloggingActivityConfigJsonConv tempConverter = new BXBloggingActivityConfigJsonConv();
			return tempConverter.Serialize(this, serializer);
		}

		public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
		{
			// The converter returns a new config with defaults for absent keys, so Deserialize
			// resets those weights instead of keeping the current ones; Assign then copies all
			// six.
			this.Assign((BXBloggingActivityConfig)new BXBloggingActivityConfigJsonConv().Deserialize(dictionary, this.GetType(), serializer));
		}

		public override bool Equals(BXRatingComponentConfig item)
		{
			// All six weights must be exactly equal; null or another config type is unequal.
			if (item == null)
				return false;

			BXBloggingActivityConfig tempItem = item as BXBloggingActivityConfig;
			if (tempItem == null)
				return false;

			return this.todayPostCoef == tempItem.todayPostCoef
				&& this.weekPostCoef == tempItem.weekPostCoef
				&& this.monthPostCoef == tempItem.monthPostCoef
				&& this.todayCommentCoef == tempItem.todayCommentCoef
				&& this.weekCommentCoef == tempItem.weekCommentCoef
				&& this.monthCommentCoef == tempItem.monthCommentCoef;
		}

		public override void Assign(BXRatingComponentConfig source)
		{
			// Null throws ArgumentNullException and other types throw ArgumentException, so
			// nothing is partly copied.
			if (source == null)
				throw new ArgumentNullException("source");

			BXBloggingActivityConfig tempSource = source as BXBloggingActivityConfig;
			if (tempSource == null)
				throw new ArgumentException(String.Format("Must be '{0}'.", typeof(BXBloggingActivityConfig).FullName));

			this.todayPostCoef = tempSource.todayPostCoef;
			this.weekPostCoef = tempSource.weekPostCoef;
			this.monthPostCoef = tempSource.monthPostCoef;
			this.todayCommentCoef = tempSource.todayCommentCoef;
			this.weekCommentCoef = tempSource.weekCommentCoef;
			this.monthCommentCoef = tempSource.monthCommentCoef;
		}

		public override void SaveToXml(XmlWriter writer, BXXmlExternalizationContext context)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(GetXmlTagName());
			// Invariant culture writes '.' as the decimal separator, e.g. 0.4 as "0.4" under any
			// current culture, matching the parse in ReadFromXml.
			writer.WriteAttributeString("todayPostCoef", todayPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteAttributeString("weekPostCoef", weekPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteAttributeString("monthPostCoef", monthPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteAttributeString("todayCommentCoef", todayCommentCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteAttributeString("weekCommentCoef", weekCommentCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteAttributeString("monthCommentCoef", monthCommentCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteEndElement();
		}

		public override void ReadFromXml(XmlReader reader, BXXmlExternalizationContext context)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// MoveToContent skips whitespace, comments and processing instructions before the name
			// check.
			if (reader.MoveToContent() != XmlNodeType.Element || !String.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal))
				return;

			double tempVal;
			// Each attribute falls back on its own: a missing or unparsable value, e.g.
			// todayPostCoef="x", gives 20.0, and "2e1" parses as 20 because Float allows
			// exponents.
			this.todayPostCoef = (reader.MoveToAttribute("todayPostCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 20.0;
			this.weekPostCoef = (reader.MoveToAttribute("weekPostCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 10.0;
			this.monthPostCoef = (reader.MoveToAttribute("monthPostCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 5.0;

			// Comment weights fall back to 0.4, 0.2 and 0.1, the same values as their field
			// initializers.
			this.todayCommentCoef = (reader.MoveToAttribute("todayCommentCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 0.4;
			this.weekCommentCoef = (reader.MoveToAttribute("weekCommentCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 0.2;
			this.monthCommentCoef = (reader.MoveToAttribute("monthCommentCoef")
				&& Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out tempVal))
				? tempVal : 0.1;

			// Returns the reader from the last attribute it moved to onto the owning element,
			// without reading past it.
			reader.MoveToContent();
		}
		#endregion
		#endregion

		#region Fields
		/// <summary>
		/// Defaults here mirror the ReadFromXml fallbacks, so a new config equals one read from an
		/// element with no attributes.
		/// </summary>
		private double todayPostCoef = 20.0;
		private double weekPostCoef = 10.0;
		private double monthPostCoef = 5.0;
		private double todayCommentCoef = 0.4;
		private double weekCommentCoef = 0.2;
		private double monthCommentCoef = 0.1;
		#endregion
	}
}
