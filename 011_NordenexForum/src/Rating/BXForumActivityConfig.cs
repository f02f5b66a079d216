/*
 * Holds six numeric coefficients for the forum activity component, three for topics and three for
 * posts, each with a built-in default. The values can be compared, copied from another instance,
 * and saved to or read from a single XML element or a JSON dictionary. JSON goes through the
 * paired converter, which builds a fresh default instance that this class then copies. XML is
 * parsed here directly and falls back to the defaults for missing or unparsable attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Nordenex.Services.Rating;
using System.Xml;
using Nordenex.Services.Xml;
using System.Web.Script.Serialization;

namespace Nordenex.Forum.Rating
{
    public class BXForumActivityConfig : BXRatingComponentConfig
    {
        /// <summary>
        /// These defaults are repeated as the fallbacks in ReadFromXml, so a change here must be
        /// made there too to keep the two in step.
        /// </summary>
        private double todayTopicCoef = 20;
        private double weekTopicCoef = 10;
        private double monthTopicCoef = 5;

        private double todayPostCoef = 0.4;
        private double weekPostCoef = 0.2;
        private double monthPostCoef = 0.1;

        /// <summary>
        /// Also used by BXForumActivityConfigInfo, so the writer, the reader and the registration
        /// all match on this one tag.
        /// </summary>
        public static string GetXmlTagName()
        {
            return "forumActivityConfig";
        }

        public double TodayTopicCoef
        {
            get
            {
                return todayTopicCoef;
            }
            set
            {
                todayTopicCoef = value;
            }
        }

        public double WeekTopicCoef
        {
            get
            {
                return weekTopicCoef;
            }
            set
            {
                weekTopicCoef = value;
            }
        }

        public double MonthTopicCoef
        {
            get
            {
                return monthTopicCoef;
            }
            set
            {
                monthTopicCoef = value;
            }
        }

        public double TodayPostCoef
        {
            get
            {
                return todayPostCoef;
            }
            set
            {
                todayPostCoef = value;
            }
        }

        public double WeekPostCoef
        {
            get
            {
                return weekPostCoef;
            }
            set
            {
                weekPostCoef = value;
            }
        }

        public double MonthPostCoef
        {
            get
            {
                return monthPostCoef;
            }
            set
            {
                monthPostCoef = value;
            }
        }

        /// <summary>
        /// Links this config to the component class that consumes it.
        /// </summary>
        public override Type Type
        {
            get
            {
                return typeof(BXForumActivityComponent);
            }
        }

        public override JavaScriptConverter[] CreateJsonConverters()
        {
            return new JavaScriptConverter[] { new BXForumActivityConfigJsonConv() };
        }

        /// <summary>
        /// Delegates to a new converter so this output matches what CreateJsonConverters registers.
        /// </summary>
        public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
        {
            return new BXForumActivityConfigJsonConv().Serialize(this, serializer);
        }

        public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
        {
            // The converter starts from a default instance, so a key absent from the dictionary
            // resets that coefficient. For example, a dictionary holding only todayTopicCoef 30
            // sets weekTopicCoef to 10 even if this instance had 15.
            Assign((BXForumActivityConfig)new BXForumActivityConfigJsonConv().Deserialize(dictionary, GetType(), serializer));
        }

        public override bool Equals(BXRatingComponentConfig item)
        {
            if (item == null)
                return false;

            BXForumActivityConfig other = item as BXForumActivityConfig;
            
            if (other == null)
                return false;

            // Exact double comparison, so 0.1 + 0.2 computed elsewhere does not equal a stored
            // 0.3; a config of another type is never equal.
            return todayTopicCoef == other.todayTopicCoef
                && weekTopicCoef == other.weekTopicCoef
                && monthTopicCoef == other.monthTopicCoef
                && todayPostCoef == other.todayPostCoef
                && weekPostCoef == other.weekPostCoef
                && monthPostCoef == other.monthPostCoef
                ;
        }

        public override void Assign(BXRatingComponentConfig source)
        {
            // Null and other config types throw instead of being ignored.
            if (source == null)
                throw new ArgumentNullException("source");

            BXForumActivityConfig other = source as BXForumActivityConfig;

            if (other == null)
                throw new ArgumentException(string.Format("Must be '{0}'.", typeof(BXForumActivityConfig).FullName));

            this.todayTopicCoef = other.todayTopicCoef;
            this.weekTopicCoef = other.weekTopicCoef;
            this.monthTopicCoef = other.monthTopicCoef;
            
            this.todayPostCoef = other.todayPostCoef;
            this.weekPostCoef = other.weekPostCoef;
            this.monthPostCoef = other.monthPostCoef;
        }

        public override void SaveToXml(XmlWriter writer, BXXmlExternalizationContext context)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            // Invariant formatting keeps the decimal point, so 0.4 is written as "0.4" whatever
            // the server culture.
            writer.WriteStartElement(GetXmlTagName());
            writer.WriteAttributeString("todayTopicCoef", todayTopicCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("weekTopicCoef", weekTopicCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("monthTopicCoef", monthTopicCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("todayPostCoef", todayPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("weekPostCoef", weekPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("monthPostCoef", monthPostCoef.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteEndElement();
        }

        public override void ReadFromXml(XmlReader reader, BXXmlExternalizationContext context)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // If the reader is not on an element with this tag, nothing is read and all six values
            // keep their current state.
            if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal))
                return;

            double value;
            // Each attribute that is missing or does not parse as an invariant-culture float takes
            // its default. For example, todayTopicCoef="abc" gives 20, while "1e2" gives 100
            // because NumberStyles.Float allows exponents.
            todayTopicCoef = reader.MoveToAttribute("todayTopicCoef") && Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out value) ? value : 20;
            weekTopicCoef = reader.MoveToAttribute("weekTopicCoef") && Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out value) ? value : 10;
            monthTopicCoef = reader.MoveToAttribute("monthTopicCoef") && Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out value) ? value : 5;

            todayPostCoef = reader.MoveToAttribute("todayPostCoef") && Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out value) ? value : 0.4;
            weekPostCoef = reader.MoveToAttribute("weekPostCoef") && Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out value) ? value : 0.2;
            monthPostCoef = reader.MoveToAttribute("monthPostCoef") && Double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out value) ? value : 0.1;
            // Moves the reader from the last attribute back to the owning element; the element
            // itself is left for the caller to consume.
            reader.MoveToContent();
        }
    }
}
