/*
 * Holds the Russian Post delivery settings on top of the common delivery config fields: a service
 * URL, one posting type and a list of delivery types. It moves them between three forms. The XML
 * form is what the base class keeps in its entity: Read passes the stored string to
 * ReadSettingsXml, and Save stores what WriteSettingsXml returns. The JSON form goes to and from
 * the client through BXRussianPostDeliveryServiceConfigJsonConv, whose Deserialize builds a fresh
 * config that Assign then copies into this instance. Posting and delivery types are kept as
 * strings, and their properties fall back to "0" and {"1"} while the fields are null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

using Nordenex.DataTypes;

namespace Nordenex.Sale
{
    public class BXRussianPostDeliveryServiceConfig : BXSaleDeliveryServiceConfig
    {
        #region ConfigProperties
        /// <summary>
        /// Starts empty, and the setter turns null into empty, so WriteSettingsXml can write it
        /// without a null check.
        /// </summary>
        private string serviceUrl = string.Empty;
        /// <summary>
        /// Null until something sets it; the PostingType getter replaces null with "0" and stores
        /// that value.
        /// </summary>
        private string postingType;//0
        private String[] deliveryTypes; //1 поверхнстная 2 авиа 3 и такая и такая
        #endregion


        /// <summary>
        /// Returns one converter, and that converter lists only this exact config type as
        /// supported.
        /// </summary>
        public override JavaScriptConverter[] CreateJsonConverters()
        {
            return new JavaScriptConverter[1] { new BXRussianPostDeliveryServiceConfigJsonConv() };
        }

        /// <summary>
        /// Сохранение параметров в строку для передачи на клиент.
        /// </summary>
        public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
        {
            // Besides the three stored values, the converter adds postingTypeOptions and
            // deliveryTypeOptions, so the client gets the labelled choices together with the
            // current settings.
            return new BXRussianPostDeliveryServiceConfigJsonConv().Serialize(this, serializer);
        }

        /// <summary>
        /// Читает параметры в данный конфиг из строки.
        /// </summary>
        public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
        {
            // The converter returns a new config holding only the client values plus a new
            // instance's defaults (empty SiteId, Active true, Sort 100, Name equal to the display
            // name). Assign then overwrites all fields of this config with it, and the held entity
            // is kept. For a subclass instance, the converter's exact-type check returns null and
            // Assign throws ArgumentNullException.
            this.Assign((BXRussianPostDeliveryServiceConfig)new BXRussianPostDeliveryServiceConfigJsonConv().Deserialize(dictionary, this.GetType(), serializer));
            return;
        }

        #region Editor

        /// <summary>
        /// Поставщик страницы конфиг
        /// </summary>
        public override BXSaleDeliveryServiceConfigEditor CreateConfigEditor()
        {
            return new BXRussianPostDeliveryServiceConfigEditor(this);
        }

        #endregion

        #region Info

        /// <summary>
        /// These three forward to static members of BXRussianPostDeliveryService. The base class
        /// also uses ServiceName for the name hash in its entity lookup and for the check in
        /// SetEntity.
        /// </summary>
        public override string ServiceName
        {
            get { return BXRussianPostDeliveryService.GetName(); }
        }

        public override string ServiceDescriptionHtml
        {
            get
            {
                return BXRussianPostDeliveryService.GetDescriptionHtml();
            }
        }

        public override string ServiceDisplayName
        {
            get { return BXRussianPostDeliveryService.GetDisplayName(); }
        }

        #endregion
        /// <summary>
        /// Copies the common fields through BaseAssign, then the three Russian Post fields. The
        /// delivery types array is shared by reference with source, not duplicated.
        /// </summary>
        public void Assign(BXRussianPostDeliveryServiceConfig source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            this.BaseAssign(source);
            this.serviceUrl = source.serviceUrl;
            this.postingType = source.postingType;
            this.deliveryTypes = source.deliveryTypes;
        }

        #region Client/Server properties

        public string ServiceUrl
        {
            get { return this.serviceUrl; }
            set { this.serviceUrl = value ?? string.Empty; }
        }

        public String PostingType
        {
            // Reading the property on an unset config stores "0" in the field, so the field is no
            // longer null afterwards.
            get { return this.postingType ?? (this.postingType = "0"); }
            // An empty string counts as unset: assigning "" stores "0".
            set { this.postingType = (!String.IsNullOrEmpty(value)) ? value : "0"; }
        }

        public String[] DeliveryTypes
        {
            // Example: a config that was never read or deserialized returns {"1"} and keeps that
            // array in the field.
            get { return this.deliveryTypes ?? (this.deliveryTypes = new String[] { "1" }); }
            set { this.deliveryTypes = value ?? (this.deliveryTypes = new String[] { "1" }); }
        }
        #endregion

        #region Interactions with entity
        //Чтение и запись Xml
        protected override void ReadSettingsXml(string xml)
        {
            // A null or empty string leaves every field as it was, so a stored entity with no
            // settings keeps the property defaults.
            if (string.IsNullOrEmpty(xml))
                return;

            // инициализация. Устанавливаются значения по умолчанию.
            this.serviceUrl = this.postingType = string.Empty;
            // Fields missing from the XML keep these values, not the property defaults. Because
            // postingType becomes "" rather than null, PostingType returns "" when the stored XML
            // has no postingType attribute.
            this.deliveryTypes = new String[] { "0" };


            using (StringReader stringReader = new StringReader(xml))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // Fragment conformance accepts a bare element with no XML declaration, which is
                // the form WriteSettingsXml produces.
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;
                settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
                // CloseInput false leaves the StringReader to be disposed by its own using block.
                settings.CloseInput = false;

                using (XmlReader reader = XmlReader.Create(stringReader, settings))
                {
                    while (reader.Read())
                    {
                        if ((reader.NodeType == XmlNodeType.Element) || string.Equals(reader.Name, "russianPost", StringComparison.Ordinal))
                        {
                            if (reader.MoveToAttribute("serviceUrl"))
                            {
                                this.serviceUrl = reader.Value;
                                // MoveToElement takes the reader back from the attribute to its
                                // element, so the next MoveToAttribute searches that element's
                                // attributes.
                                reader.MoveToElement();
                            }

                            if (reader.MoveToAttribute("postingType"))
                            {
                                this.postingType = reader.Value;
                                reader.MoveToElement();
                            }

                            if (reader.MoveToAttribute("deliveryTypes"))
                            {
                                // Empty entries are dropped: "1,,3" gives {"1","3"}. An empty
                                // attribute gives an empty array, and the {"1"} default does not
                                // replace it because the array is not null.
                                this.deliveryTypes = reader.Value.Split(new Char [] {','}, StringSplitOptions.RemoveEmptyEntries);
                                reader.MoveToElement();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a single russianPost element with three attributes and no declaration, which is
        /// the fragment form ReadSettingsXml parses.
        /// </summary>
        protected override string WriteSettingsXml()
        {
            StringBuilder builder = new StringBuilder();

            using (StringWriter stringWriter = new StringWriter(builder))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.CloseOutput = false;
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.Indent = false;

                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
                {
                    xmlWriter.WriteStartElement("russianPost");
                    xmlWriter.WriteAttributeString("serviceUrl", this.serviceUrl);
                    // The posting type and delivery types go through their properties and get
                    // their defaults.
                    xmlWriter.WriteAttributeString("postingType", this.PostingType);
                    // Example: DeliveryTypes {"1","2"} is written as deliveryTypes="1,2", and
                    // ReadSettingsXml splits it back on the comma.
                    xmlWriter.WriteAttributeString("deliveryTypes", String.Join(",", this.DeliveryTypes));
                    xmlWriter.WriteEndElement();
                }
            }

            // Read only after the XmlWriter's using block has ended, because disposing the writer
            // flushes its output into the builder.
            return builder.ToString();
        }
        #endregion
    }
}
