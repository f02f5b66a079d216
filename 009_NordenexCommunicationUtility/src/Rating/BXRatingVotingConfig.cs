/*
 * Settings for the voting component: one coefficient, 1 by default, that scales the voting total.
 * It is stored in XML as an attribute of a ratingVotingConfig element, written and parsed with the
 * invariant culture. For JSON, a converter maps it to and from a dictionary with a single key,
 * coefficient. Deserialize, Equals and Assign all work on that one field.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Web.Script.Serialization;
using System.Globalization;

using Nordenex.Services;
using Nordenex.Services.Rating;
using Nordenex.Services.Xml;

namespace Nordenex.CommunicationUtility.Rating
{
	public class BXRatingVotingConfig : BXRatingComponentConfig
	{
		private double coefficient = 1;

		public static string GetXmlTagName() { return "ratingVotingConfig"; }
		public virtual string XmlTagName { get { return GetXmlTagName(); } }

		public double Coefficient { get { return coefficient; } set { coefficient = value; } }

		public override Type Type
		{
			get { return typeof(BXRatingVotingComponent); }
		}

		public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
		{
			return new BXRatingVotingConfigJsonConv().Serialize(this, serializer);
		}

		public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
		{
			// The converter builds a fresh instance of this object's type, and Assign copies its
			// coefficient into this instance.
			Assign((BXRatingVotingConfig)new BXRatingVotingConfigJsonConv().Deserialize(dictionary, GetType(), serializer));
		}

		public override JavaScriptConverter[] CreateJsonConverters()
		{
			return new JavaScriptConverter[] { new BXRatingVotingConfigJsonConv() };
		}

		public override bool Equals(BXRatingComponentConfig item)
		{
			if (item == null)
				return false;
			BXRatingVotingConfig other = item as BXRatingVotingConfig;
			if (other == null)
				return false;
			// Exact double comparison. A config of another type is never equal.
			return (this.coefficient == other.coefficient);
		}

		public override void Assign(BXRatingComponentConfig source)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			BXRatingVotingConfig _source = source as BXRatingVotingConfig;
			// Rejects configs of other types instead of copying nothing.
			if (_source == null)
				throw new ArgumentException(String.Format("Must be '{0}'.", typeof(BXRatingVotingConfig).FullName));
			this.coefficient = _source.coefficient;
		}

		public override void SaveToXml(XmlWriter writer, BXXmlExternalizationContext context)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");
			writer.WriteStartElement(this.XmlTagName);
			// Invariant culture keeps a dot as the separator, so 0.5 is written as
			// coefficient="0.5" in any locale.
			writer.WriteAttributeString("coefficient", this.coefficient.ToString(CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteEndElement();
		}

		public override void ReadFromXml(XmlReader reader, BXXmlExternalizationContext context)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			// MoveToContent skips whitespace and comments. If the reader is not on this element,
			// the config and the reader position are left unchanged.
			if (reader.MoveToContent() != XmlNodeType.Element || !String.Equals(reader.Name, this.XmlTagName, StringComparison.Ordinal))
				return;
			double value;
			// A missing or unparsable attribute resets the coefficient to 1. Example: "2.5" gives
			// 2.5, but "2,5" fails, because Float style does not allow group separators, and gives
			// 1.
			if (reader.MoveToAttribute("coefficient") && double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out value))
				this.coefficient = value;
			else
				this.coefficient = 1;
			// Moves back from the attribute to the element; the reader is not advanced past it.
			reader.MoveToElement();
		}
	}

	public class BXRatingVotingConfigJsonConv : JavaScriptConverter
	{
		public override IEnumerable<Type> SupportedTypes
		{
			get { return new Type[] { typeof(BXRatingVotingConfig) }; }
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXRatingVotingConfig value = obj as BXRatingVotingConfig;
			// Objects that are not voting configs serialize to an empty dictionary.
			if (value == null)
				return new Dictionary<string, object>();
			return new Dictionary<string, object>
			{
				{ "coefficient", value.Coefficient }
			};
		}

		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			Type defType = typeof(BXRatingVotingConfig);
			// Unrelated types give null. Subclasses are created through Activator, so they need a
			// public parameterless constructor.
			if (type != defType && !type.IsSubclassOf(defType))
				return null;
			BXRatingVotingConfig ret = type == defType ? new BXRatingVotingConfig() : (BXRatingVotingConfig)Activator.CreateInstance(type);
			object value;
			// A missing key keeps the default of 1. Numbers or strings are converted with the
			// invariant culture.
			if (dictionary.TryGetValue("coefficient", out value))
				ret.Coefficient = Convert.ToDouble(value, CultureInfo.InvariantCulture.NumberFormat);
			return ret;
		}
	}
}
