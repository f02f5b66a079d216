/*
 * Holds the EMS delivery settings and moves them through two channels: a dictionary exchanged with
 * the client-side editor (Serialize and Deserialize) and an XML fragment stored for the entity
 * (WriteSettingsXml and ReadSettingsXml). Both readers skip missing or unparseable values, so the
 * current or default values survive a partial input. Numbers use the invariant culture in both
 * directions, so writing and then reading gives the same settings back. The ServiceUrl setter
 * turns null into an empty string and the InsuranceRate setter turns a negative value into 0, and
 * the readers go through those setters for these two values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace Nordenex.Sale
{
    /// <summary>
    /// Settings for the EMS delivery service; serviceUrl, cargoType, international postage and
    /// insurance rate are stored as attributes of a single ems XML element.
    /// </summary>
    public class BXEmsDeliveryServiceConfig : BXSaleDeliveryServiceConfig
    {
        #region ConfigProperties
        private string serviceUrl = string.Empty;
        private BXSaleDeliveryCargoType cargoType = BXSaleDeliveryCargoType.Unknown;
        private bool enableInternationalPostage = false;
        private decimal insuranceRate = 0;
        #endregion

        public override JavaScriptConverter[] CreateJsonConverters()
        {
            // No custom converters are supplied, so the dictionary built by Serialize carries only
            // primitive values.
            return new JavaScriptConverter[0];
        }

        /// <summary>
        /// Сохранение параметров в строку для передачи на клиент.
        /// </summary>
        public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
        {
            // The rate is sent as an invariant string, so 2.5 becomes "2.5" and Deserialize parses
            // it back the same way on a server of any culture. The cargo type travels as its int
            // value.
            return new Dictionary<string, object>()
            {
                { "serviceUrl", this.ServiceUrl },
                { "cargoType", (int)this.CargoType },
                { "enableInternationalPostage", this.EnableInternationalPostage },
                { "insuranceRate", this.InsuranceRate.ToString(CultureInfo.InvariantCulture) }
            };
        }

        /// <summary>
        /// Читает параметры в данный конфиг из строки. Missing or unreadable values keep the current ones.
        /// </summary>
        public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
        {
            object value;
            if (dictionary.TryGetValue("serviceUrl", out value))
                this.ServiceUrl = value as string;
            // Only a boxed int is taken here; a value of another numeric type leaves the current
            // cargo type.
            if (dictionary.TryGetValue("cargoType", out value) && value is int)
                this.CargoType = (BXSaleDeliveryCargoType)(int)value;
            if (dictionary.TryGetValue("enableInternationalPostage", out value) && value is bool)
                this.EnableInternationalPostage = (bool)value;
            decimal rate;
            // Convert.ToString accepts both the string written by Serialize and a plain number, so
            // "12.5" becomes 12.5; the setter then stores a negative result as 0.
            if (dictionary.TryGetValue("insuranceRate", out value) && value != null
                && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out rate))
                this.InsuranceRate = rate;
        }

        #region Editor

        public override BXSaleDeliveryServiceConfigEditor CreateConfigEditor()
        {
            return new BXEmsDeliveryServiceConfigEditor(this);
        }

        #endregion

        #region Info

        public override string ServiceName
        {
            get { return BXEmsDeliveryService.ServiceName; }
        }

        public override string ServiceDescriptionHtml
        {
            get { return BXEmsDeliveryService.GetDescriptionHtml(); }
        }

        public override string ServiceDisplayName
        {
            get { return BXEmsDeliveryService.GetDisplayName(); }
        }

        #endregion

        #region Client/Server properties

        /// <summary>
        /// Address of the EMS REST service; empty means the default address.
        /// </summary>
        public string ServiceUrl
        {
            get { return this.serviceUrl; }
            // A null value is stored as an empty string, so the field never holds null.
            set { this.serviceUrl = value ?? string.Empty; }
        }

        /// <summary>
        /// Cargo type used when the request names none.
        /// </summary>
        public BXSaleDeliveryCargoType CargoType
        {
            get { return this.cargoType; }
            set { this.cargoType = value; }
        }

        public bool EnableInternationalPostage
        {
            get { return this.enableInternationalPostage; }
            set { this.enableInternationalPostage = value; }
        }

        /// <summary>
        /// Insurance in percent of the declared value, added to domestic prices; a negative value is stored as 0.
        /// </summary>
        public decimal InsuranceRate
        {
            get { return this.insuranceRate; }
            set { this.insuranceRate = value > 0 ? value : 0; }
        }
        #endregion

        #region Interactions with entity
        protected override void ReadSettingsXml(string xml)
        {
            // Empty XML keeps the current values.
            if (string.IsNullOrEmpty(xml))
                return;

            // Fragment conformance matches what WriteSettingsXml emits: a lone element with no XML
            // declaration.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            settings.CloseInput = false;

            using (StringReader stringReader = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(stringReader, settings))
            {
                while (reader.Read())
                {
                    // Each ems element that is met is applied in turn, so when there are several,
                    // the later ones overwrite the earlier values.
                    if (reader.NodeType != XmlNodeType.Element || !string.Equals(reader.Name, "ems", StringComparison.Ordinal))
                        continue;

                    // A missing attribute gives null, which the setter stores as an empty URL.
                    // Unlike the other values, the URL is therefore reset rather than kept.
                    this.ServiceUrl = reader.GetAttribute("serviceUrl");

                    int intValue;
                    // The field is set directly, so an integer with no matching enum member is
                    // still stored as that value.
                    if (int.TryParse(reader.GetAttribute("cargoType"), NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
                        this.cargoType = (BXSaleDeliveryCargoType)intValue;

                    bool boolValue;
                    // This accepts the "True" and "False" written by bool.ToString, in any letter
                    // case.
                    if (bool.TryParse(reader.GetAttribute("enableInternationalPostage"), out boolValue))
                        this.enableInternationalPostage = boolValue;

                    decimal decValue;
                    if (decimal.TryParse(reader.GetAttribute("insuranceRate"), NumberStyles.Number, CultureInfo.InvariantCulture, out decValue))
                        this.InsuranceRate = decValue;
                }
            }
        }

        protected override string WriteSettingsXml()
        {
            StringBuilder builder = new StringBuilder();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = false;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.Indent = false;

            using (StringWriter stringWriter = new StringWriter(builder))
            using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
            {
                xmlWriter.WriteStartElement("ems");
                xmlWriter.WriteAttributeString("serviceUrl", this.serviceUrl);
                xmlWriter.WriteAttributeString("cargoType", ((int)this.cargoType).ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteAttributeString("enableInternationalPostage", this.enableInternationalPostage.ToString());
                xmlWriter.WriteAttributeString("insuranceRate", this.insuranceRate.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteEndElement();
            }

            // The builder is read only after the using block has disposed the writer, which
            // flushes any buffered output into it.
            return builder.ToString();
        }
        #endregion
    }
}
