/*
 * Keeps an ordered list of wizard navigation steps that are found by id and share one selected
 * marker. The main collection rejects null steps, so its lookups read each step unchecked. Each
 * step carries text fields and three flags. It supports binary serialization through named
 * SerializationInfo values and XML serialization as a flat run of <f name="..."> elements. A
 * second collection type holds steps with no extra checks and can be created only inside the
 * assembly.
 */
namespace Nordenex.UI.Wizards
{
    using System;
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [Serializable]
    public class BXWizardNavigation : Collection<BXWizardNavigationStep>
    {
        /// <summary>
        /// A linear search in list order using ordinal equality that returns the first match or
        /// null. A null id matches a step whose Id is null.
        /// </summary>
        public BXWizardNavigationStep this[string id]
        {
            get
            {
                foreach (var step in this)
                {
                    if (string.Equals(id, step.Id))
                    {
                        return step;
                    }
                }

                return null;
            }
        }

        protected override void InsertItem(int index, BXWizardNavigationStep item)
        {
            // Null steps are rejected on insert and on replace, so the indexer and Selected never
            // meet one.
            if (item == null) throw new ArgumentNullException("item");

            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, BXWizardNavigationStep item)
        {
            if (item == null) throw new ArgumentNullException("item");

            base.SetItem(index, item);
        }

        /// <summary>
        /// The getter returns the Id of the first selected step, or null. The setter rewrites every
        /// flag, so steps sharing the id all become selected. Example: for steps a, b, a, setting
        /// "a" selects the first and third. An id that no step has clears all flags.
        /// </summary>
        public String Selected
        {
            get
            {
                foreach (var step in this)
                {
                    if (step.Selected)
                    {
                        return step.Id;
                    }
                }

                return null;
            }
            set
            {
                foreach (var step in this)
                {
                    step.Selected = step.Id == value;
                }
            }
        }
    }

    [Serializable]
    public class BXWizardNavigationStep : ISerializable, IXmlSerializable
    {
        /// <summary>
        /// Visible starts true, the other flags false and the text fields null.
        /// </summary>
        public BXWizardNavigationStep(String id)
        {
            Id = id;
            Visible = true;
        }

        /// <summary>
        /// Reads the same seven names that GetObjectData writes. A missing name makes
        /// SerializationInfo throw.
        /// </summary>
        protected BXWizardNavigationStep(System.Runtime.Serialization.SerializationInfo information, StreamingContext context)
        {
            Id = information.GetString("Id");
            TitleHtml = information.GetString("TitleHtml");
            Step = information.GetString("Step");
            Action = information.GetString("Action");
            AllowActionTransfer = information.GetBoolean("AllowActionTransfer");
            Selected = information.GetBoolean("Selected");
            Visible = information.GetBoolean("Visible");
        }

        /// <summary>
        /// Unlike the public constructor, this one leaves Visible false until ReadXml sets it.
        /// </summary>
        private BXWizardNavigationStep() { }

        /// <summary>
        /// Set only by the constructors and by ReadXml.
        /// </summary>
        public String Id { get; private set; }
        public String TitleHtml { get; set; }
        public String Step { get; set; }
        public String Action { get; set; }
        public Boolean AllowActionTransfer { get; set; }
        public Boolean Selected { get; set; }
        public Boolean Visible { get; set; }

        void ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Id", Id);
            info.AddValue("TitleHtml", TitleHtml);
            info.AddValue("Step", Step);
            info.AddValue("Action", Action);
            info.AddValue("AllowActionTransfer", AllowActionTransfer);
            info.AddValue("Selected", Selected);
            info.AddValue("Visible", Visible);
        }

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Steps past the wrapper start tag and any whitespace, then consumes each &lt;f&gt; child
        /// according to its name attribute, and finally the wrapper's end tag. Fields missing from
        /// the XML keep their current values.
        /// </summary>
        void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
        {
            do
            {
                reader.Read();
            }
            while (reader.NodeType == System.Xml.XmlNodeType.Whitespace);

            while (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == "f")
            {
                String fieldName = reader.GetAttribute("name");
                reader.ReadStartElement("f");
                switch (fieldName)
                {
                    case "Id": Id = reader.ReadContentAsString(); break;
                    case "TitleHtml": TitleHtml = reader.ReadContentAsString(); break;
                    case "Step": Step = reader.ReadContentAsString(); break;
                    case "Action": Action = reader.ReadContentAsString(); break;
                    case "AllowActionTransfer": AllowActionTransfer = reader.ReadContentAsBoolean(); break;
                    case "Selected": Selected = reader.ReadContentAsBoolean(); break;
                    case "Visible": Visible = reader.ReadContentAsBoolean(); break;
                    // Unknown field names have their content skipped up to the element's end tag.
                    default: while (reader.NodeType != System.Xml.XmlNodeType.EndElement && !reader.EOF) reader.Skip(); break;
                }
                reader.ReadEndElement();
                while (reader.NodeType == System.Xml.XmlNodeType.Whitespace)
                {
                    reader.Read();
                }
            }

            reader.ReadEndElement();
        }

        /// <summary>
        /// Text fields are written only when non-null, so a null one is absent in the output and
        /// keeps the reader's default. The three booleans are always written. Example: a step with
        /// only Id "s1" set writes four f elements.
        /// </summary>
        void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
        {
            if (Id != null)
            {
                writer.WriteStartElement("f");
                writer.WriteAttributeString("name", "Id");
                writer.WriteValue(Id);
                writer.WriteEndElement();
            }
            if (TitleHtml != null)
            {
                writer.WriteStartElement("f");
                writer.WriteAttributeString("name", "TitleHtml");
                writer.WriteValue(TitleHtml);
                writer.WriteEndElement();
            }
            if (Step != null)
            {
                writer.WriteStartElement("f");
                writer.WriteAttributeString("name", "Step");
                writer.WriteValue(Step);
                writer.WriteEndElement();
            }
            if (Action != null)
            {
                writer.WriteStartElement("f");
                writer.WriteAttributeString("name", "Action");
                writer.WriteValue(Action);
                writer.WriteEndElement();
            }
            {
                writer.WriteStartElement("f");
                writer.WriteAttributeString("name", "AllowActionTransfer");
                writer.WriteValue(AllowActionTransfer);
                writer.WriteEndElement();
            }
            {
                writer.WriteStartElement("f");
                writer.WriteAttributeString("name", "Selected");
                writer.WriteValue(Selected);
                writer.WriteEndElement();
            }
            {
                writer.WriteStartElement("f");
                writer.WriteAttributeString("name", "Visible");
                writer.WriteValue(Visible);
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// Adds no checks, so unlike BXWizardNavigation it accepts null steps. The internal constructor
    /// limits creation to this assembly.
    /// </summary>
    public class BXWizardNavigationStepCollection : Collection<BXWizardNavigationStep>
    {
        internal BXWizardNavigationStepCollection()
            : base()
        {
        }
    }
}
