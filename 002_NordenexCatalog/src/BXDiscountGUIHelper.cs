/*
 * Converts discount rules between a stored XML form and a JavaScript object-literal form for a
 * rule editor, and turns the tree the editor posts back into stored XML. Stored XML is loaded by
 * DiscountTreeToJSON or DiscountTreeToJSON2. It is then walked by RuleNodeToJSON, or by
 * ParseTypeEntity and ParseDoubleOperator recursing into each other, and every literal is built
 * with ValuesToJSON and EncodeJsString. Posted XML goes through ParseRuleFromClient into a tree of
 * DiscountGUITreeElement, which GUITreeToDiscountTree writes back out through WriteNode. The value
 * keys the parsers emit (All, True, NumberOperators, LogicalIs, Input_decimal, the id type names
 * and their "Name" variants) are the keys WriteNode reads, so both sides must change together.
 */
namespace Nordenex.Catalog
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;

    public static class BXDiscountGUIHelper
    {
        /// <summary>
        /// Maps an operator tag or condition word to the value key it is stored under. All and Any
        /// share the key All, True and False share the key True, and every comparison operator
        /// shares Input_decimal. ParseTypeEntity and ParseDoubleOperator use it both as a
        /// membership test and as a key lookup.
        /// </summary>
        private static Dictionary<string, string> OperatorsToType = new Dictionary<string, string>() {
            { 
                "All",
                "All"
            },
            { 
                "Any",
                "All"
            },
            { 
                "Equal",
                "Input_decimal"
            },
            { 
                "True",
                "True"
            },
            { 
                "False",
                "True"
            },
            { 
                "NotEqual",
                "Input_decimal"
            },
            { 
                "GreaterThan",
                "Input_decimal"
            },
            { 
                "LessThan",
                "Input_decimal"
            },
            { 
                "LessThanOrEqual",
                "Input_decimal"
            },
            { 
                "GreaterThanOrEqual",
                "Input_decimal"
            }
        };
        /// <summary>
        /// Maps XML tag names, and the text of parameter entities, to editor typeIds.
        /// ParseTypeEntity treats a typeId ending in "Group" as a container whose element children
        /// are parsed recursively.
        /// </summary>
        private static Dictionary<string, string> TagToTypeId = new Dictionary<string, string>() {
            { 
                "All",
                "ConditionGroup"
            },
            { 
                "Any",
                "ConditionGroup"
            },
            { 
                "TotalSum",
                "SumGroup"
            },
            { 
                "ProductElementId",
                "ProductElementId"
            },
            { 
                "ProductSectionId",
                "ProductSectionId"
            },
            { 
                "TotalQuantity",
                "QuantityGroup"
            },
            { 
                "ProductCatalogId",
                "ProductCatalogId"
            }
        };

        public static string DefaultRuleJSON(bool isCatalog)
        {
            return DefaultRuleJSON(isCatalog, false);
        }

        /// <summary>
        /// Builds an empty root condition group whose first value is Any or All and whose second is
        /// True. It has no delete button, so the editor cannot remove the root.
        /// </summary>
        public static string DefaultRuleJSON(bool isCatalog, bool isAny)
        {
            return string.Format("{{ typeId: 'ConditionGroup', values : {{All:'{0}', True :'True'}}, children:[], showDeleteButton:false }}", isAny ? "Any" : "All");
        }

        /// <summary>
        /// Converts stored rule XML with the older RuleNodeToJSON walk. XML that does not parse is
        /// logged and replaced by the default empty rule, so callers always receive a literal.
        /// </summary>
        public static string DiscountTreeToJSON(string ruleXml, bool isCatalog)
        {
            XmlDocument document = new XmlDocument();
            // A null resolver stops LoadXml from fetching external DTDs or entities named in the
            // rule text.
            document.XmlResolver = null;
            try
            {
                document.LoadXml(ruleXml);
            }
            catch (Exception exception)
            {
                Nordenex.Services.BXLogService.LogAll(new Nordenex.Services.BXLogMessage(BXCatalogModule.GetMessage("Error.DiscountRuleXmlParsing"), exception.Message, Nordenex.Services.BXLogMessageType.Error));
                return DefaultRuleJSON(isCatalog);
            }
            return RuleNodeToJSON(document.DocumentElement, true, null);
        }

        /// <summary>
        /// Same load-and-fallback steps as DiscountTreeToJSON, but the tree is walked by
        /// ParseTypeEntity. That walk produces the value keys WriteNode reads back.
        /// </summary>
        public static string DiscountTreeToJSON2(string ruleXml, bool isCatalog)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            try
            {
                document.LoadXml(ruleXml);
            }
            catch (Exception exception)
            {
                Nordenex.Services.BXLogService.LogAll(new Nordenex.Services.BXLogMessage(BXCatalogModule.GetMessage("Error.DiscountRuleXmlParsing"), exception.Message, Nordenex.Services.BXLogMessageType.Error));
                return DefaultRuleJSON(isCatalog);
            }
            return RuleNodeToJSON2(document.DocumentElement, true, null);
        }

        /// <summary>
        /// Serializes an editor tree to rule XML by recursing from the root through WriteNode.
        /// </summary>
        public static string GUITreeToDiscountTree(DiscountGUITreeElement root)
        {
            StringBuilder output = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(output);
            WriteNode(writer, root, false);
            // XmlWriter buffers its output, so it must be flushed before the StringBuilder holds
            // the full document.
            writer.Flush();
            return output.ToString();
        }

        /// <summary>
        /// Rebuilds a tree from the editor's XML fragment of flat op elements, each naming its own
        /// id and its parent's id. Elements are linked as they close, then pruned from the deepest
        /// level up. Returns null when langId has no configured condition variants or when nothing
        /// survives.
        /// </summary>
        public static DiscountGUITreeElement ParseRuleFromClient(string rule, string langId, bool isCatalogRule)
        {
            DiscountGUITreeElement element;
            Dictionary<string, List<BXDicountConditionVariant>> conditionVariants;
            List<BXDicountConditionVariant> variants;
            DiscountGUITreeElement firstElement;
            List<DiscountGUITreeElement> elements;
            int maxLevel;
            XmlReaderSettings settings;
            int intValue;
            decimal decimalValue;
            XmlReader reader;
            string valueType;
            string valueText;
            string groupText;
            List<DiscountGUITreeElement> levelElements;
            BXDicountConditionVariant variant;
            int requiredValueCount;
            Predicate<DiscountGUITreeElement> parentMatch = null;
            Predicate<DiscountGUITreeElement> levelMatch = null;
            if (isCatalogRule)
            {
                conditionVariants = BXDiscountConfiguration.CatalogConditionVariants;
            }
            else
            {
                conditionVariants = BXDiscountConfiguration.SaleConditionVariants;
            }
            // No variant list for this language means controls cannot be checked, so the whole
            // rule is rejected.
            if (!conditionVariants.ContainsKey(langId))
            {
                return null;
            }
            variants = conditionVariants[langId];
            firstElement = null;
            element = null;
            elements = new List<DiscountGUITreeElement>();
            maxLevel = 0;
            // Fragment conformance lets the posted text hold several top-level op elements instead
            // of one document root.
            settings = new XmlReaderSettings {
                ConformanceLevel = ConformanceLevel.Fragment,
                ValidationType = ValidationType.None,
                ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None,
                IgnoreWhitespace = true
            };
            using (reader = XmlReader.Create(new StringReader(rule), settings))
            {
                reader.MoveToContent();
                do
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string elementName = reader.Name;
                        // Each op starts a new current element; later value and values nodes apply
                        // to it until the next op.
                        if (elementName == "op")
                        {
                            element = new DiscountGUITreeElement();
                            if (reader.MoveToAttribute("typeId"))
                            {
                                element.TypeId = reader.Value;
                                reader.MoveToElement();
                            }
                            if (firstElement == null)
                            {
                                firstElement = element;
                            }
                            // Each op must carry parentId and id attributes, because GetAttribute
                            // returns null for a missing one and the ToString call then throws.
                            element.ParentId = reader.GetAttribute("parentId").ToString();
                            element.Id = reader.GetAttribute("id").ToString();
                            groupText = reader.GetAttribute("group");
                            // A missing group attribute counts as "false", and any casing of
                            // "true" marks a group.
                            element.IsGroup = string.Equals(groupText ?? "false", "true", StringComparison.OrdinalIgnoreCase);
                        }
                        else if (elementName == "value")
                        {
                            valueType = reader.GetAttribute("type").ToString();
                            // ReadString collects the value's text and leaves the reader on its
                            // end tag, so the next Read moves past it.
                            valueText = reader.ReadString();
                            // The three id types must hold an int, and Input_decimal must hold a
                            // decimal parsed with the current culture's number format. Any other
                            // type is stored without a check.
                            if ((valueType == "ProductElementId") || (valueType == "ProductSectionId") || (valueType == "ProductCatalogId"))
                            {
                                if (!int.TryParse(valueText, out intValue))
                                {
                                    // Inside the do-while, continue jumps to reader.Read(), so an
                                    // unparsable value is dropped and reading goes on.
                                    continue;
                                }
                            }
                            else if (valueType == "Input_decimal")
                            {
                                if (!decimal.TryParse(valueText, out decimalValue))
                                {
                                    continue;
                                }
                            }
                            // Dictionary.Add throws on a second value of the same type within one
                            // op.
                            element.Values.Add(valueType, valueText);
                        }
                    }
                    // An element joins the tree only when its values block closes with at least
                    // one accepted value. An op with no values, or with only rejected ones, is
                    // left out along with any children that point to it.
                    if (((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "values")) && (element.Values.Count > 0))
                    {
                        // The cached predicate captures the variable element, not its value, so on
                        // each use it compares against the current op. A parent is found only if
                        // it was registered earlier, so parents must come before their children in
                        // the fragment.
                        DiscountGUITreeElement parent = elements.Find(parentMatch ?? (parentMatch = x => x.Id == element.ParentId));
                        element.Parent = parent;
                        if (parent != null)
                        {
                            parent.Children.Add(element);
                        }
                        if (element.Level > maxLevel)
                        {
                            maxLevel = element.Level;
                        }
                        elements.Add(element);
                    }
                } while (reader.Read());
            }
            // Walking from the deepest level upward lets a group emptied by pruning its children
            // be removed itself when its own level is reached.
            for (int i = maxLevel; i >= 0; i--)
            {
                // The for variable i is a single variable shared by the whole loop, so the cached
                // predicate always tests the current level. FindAll returns a separate list, which
                // lets the body remove items from elements while iterating it.
                levelElements = elements.FindAll(levelMatch ?? (levelMatch = x => x.Level == i));
                foreach (DiscountGUITreeElement levelElement in levelElements)
                {
                    // A group left with no children is detached from its parent and dropped. For
                    // example, a level-1 group whose only level-2 child was removed above goes
                    // away here.
                    if (levelElement.IsGroup && (levelElement.Children.Count == 0))
                    {
                        if (levelElement.Parent != null)
                        {
                            levelElement.Parent.Children.Remove(levelElement);
                        }
                        elements.Remove(levelElement);
                    }
                    // Variants are matched by TypeId ignoring case; a leaf with no matching
                    // variant is kept as is.
                    variant = variants.Find(x => x.TypeId.Equals(levelElement.TypeId, StringComparison.OrdinalIgnoreCase));
                    requiredValueCount = 0;
                    if ((variant != null) && !levelElement.IsGroup)
                    {
                        // Every control whose TypeId is not "String" needs a value. For example,
                        // controls String, select and input require two values, so a leaf holding
                        // one value is removed.
                        foreach (BXDiscountControl control in variant.Control)
                        {
                            if (!control.TypeId.Equals("String", StringComparison.OrdinalIgnoreCase))
                            {
                                requiredValueCount++;
                            }
                        }
                        if (requiredValueCount > levelElement.Values.Count)
                        {
                            if (levelElement.Parent != null)
                            {
                                levelElement.Parent.Children.Remove(levelElement);
                            }
                            elements.Remove(levelElement);
                        }
                    }
                }
            }
            if (elements.Count == 0)
            {
                return null;
            }
            // The first surviving element in document order is returned, which is the root when
            // the root survives.
            return elements[0];
        }

        /// <summary>
        /// Turns a binary operator element into a literal. Child 0 is the left operand entity and
        /// child 1 is the constant. The operator name goes under LogicalIs or NumberOperators, and
        /// the constant goes under valueKey before ParseTypeEntity builds the literal for the left
        /// operand.
        /// </summary>
        private static string ParseDoubleOperator(XmlNode node)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string children;
            XmlNode leftOperand = node.ChildNodes[0];
            string valueKey = "";
            string operatorKey = "";
            XmlAttribute kindAttribute = leftOperand.Attributes["kind"];
            // A left operand of kind paramProp or paramGroupProp stores its operator under
            // LogicalIs; all others use NumberOperators. These are the keys WriteNode reads.
            if ((kindAttribute != null) && ((kindAttribute.Value == "paramProp") || (kindAttribute.Value == "paramGroupProp")))
            {
                operatorKey = "LogicalIs";
            }
            if (string.IsNullOrEmpty(operatorKey))
            {
                operatorKey = "NumberOperators";
            }
            values.Add(operatorKey, node.Name);
            // The constant's key is the id type when the left operand is a product or section id.
            // Otherwise it comes from the operator, so GreaterThan gives Input_decimal. Failing
            // both, it comes from the operand text, and if nothing matches it stays empty.
            if (leftOperand.InnerText == "ProductElementId" || leftOperand.InnerText == "ProductSectionId" || leftOperand.InnerText == "ProductCatalogId")
                valueKey = leftOperand.InnerText;
            else if (OperatorsToType.ContainsKey(node.Name))
                valueKey = OperatorsToType[node.Name];
            else if (OperatorsToType.ContainsKey(leftOperand.InnerText))
                valueKey = OperatorsToType[leftOperand.InnerText];
            ParseConstantEntity(node.ChildNodes[1], values, valueKey);
            return ParseTypeEntity(node.ChildNodes[0], false, values, valueKey, out children);
        }

        /// <summary>
        /// Builds one literal for node and recurses into group children. For a sum rule the values
        /// end up as NumberOperators:'GreaterThan', Input_decimal:'100' and All:'All', with typeId
        /// SumGroup taken from the TotalSum tag.
        /// </summary>
        private static string ParseTypeEntity(XmlNode node, bool isRoot, Dictionary<string, string> values, string key, out string children)
        {
            StringBuilder builder = new StringBuilder();
            bool isGroup = false;
            // A parameter entity counts here because its text node is a child, but it is not a
            // group and has no element children, so builder stays empty.
            if (node.ChildNodes.Count > 0)
            {
                if (TagToTypeId.TryGetValue(node.Name, out children))
                {
                    // children is borrowed to hold the node's typeId until it is overwritten with
                    // the child list at the end; TryGetValue sets it to null when the tag is
                    // unmapped.
                    isGroup = children.EndsWith("Group");
                }
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        string childTypeId;
                        if (TagToTypeId.TryGetValue(childNode.Name, out childTypeId))
                        {
                            // Inside a group, a mapped child tag such as a nested All or Any is
                            // parsed as a fresh entity with its own values. Every other element
                            // child is treated as a binary operator.
                            builder.Append(isGroup ? ParseTypeEntity(childNode, false, new Dictionary<string, string>(), "", out children) : ParseDoubleOperator(childNode)).Append(",");
                        }
                        else
                        {
                            builder.Append(ParseDoubleOperator(childNode)).Append(",");
                        }
                    }
                }
                // Drops the trailing comma left after the last child.
                if (builder.Length > 0)
                {
                    builder.Remove(builder.Length - 1, 1);
                }
            }
            XmlAttribute nameAttribute = node.Attributes["name"];
            if (nameAttribute != null)
            {
                // A name attribute is stored under the key plus "Name", giving
                // ProductSectionIdName for a section id. WriteNode writes these keys back as the
                // entity's name attribute.
                values.Add(key + "Name", nameAttribute.Value);
            }
            XmlAttribute conditionAttribute = node.Attributes["condition"];
            if (conditionAttribute != null)
            {
                // A condition attribute must be a key of OperatorsToType, so "All" is stored as
                // All:'All' and "True" as True:'True'.
                values.Add(OperatorsToType[conditionAttribute.Value], conditionAttribute.Value);
            }
            // For a group tag such as All the tag name itself is stored, so a root All gets
            // All:'All' beside its True value.
            if (OperatorsToType.ContainsKey(node.Name))
            {
                if (isGroup)
                {
                    values.Add(OperatorsToType[node.Name], node.Name);
                }
                else
                {
                    values.Add(OperatorsToType[node.Name], node.InnerText);
                }
            }
            children = builder.ToString();
            // A group takes its typeId from its tag and a leaf entity from its text, such as
            // ProductSectionId. An unmapped name throws KeyNotFoundException. Only the root gets
            // showDeleteButton false.
            return string.Format("{{ typeId:'{0}', values:{1}, children:[{2}], showDeleteButton:{3}}}", new object[] { TagToTypeId[isGroup ? node.Name : node.InnerText], ValuesToJSON(values), children, isRoot ? "false" : "true" });
        }

        /// <summary>
        /// Stores the constant operand's text under the chosen key; Dictionary.Add throws if that
        /// key is already present.
        /// </summary>
        private static void ParseConstantEntity(XmlNode node, Dictionary<string, string> values, string key)
        {
            values.Add(key, node.InnerText);
        }

        /// <summary>
        /// Older conversion that handles only All/Any groups and four binary operators; any other
        /// tag yields an empty string.
        /// </summary>
        private static string RuleNodeToJSON(XmlNode node, bool isRoot, Dictionary<string, string> values)
        {
            if (node == null)
            {
                return string.Empty;
            }
            StringBuilder builder = new StringBuilder();
            StringBuilder childrenBuilder = new StringBuilder();
            string name = node.Name;
            switch (name)
            {
                case "All":
                case "Any":
                    // Each child is appended with a trailing comma, and the last comma is removed
                    // below.
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        childrenBuilder.Append(RuleNodeToJSON(childNode, false, null)).Append(",");
                    }
                    if (childrenBuilder.Length > 0)
                    {
                        childrenBuilder.Remove(childrenBuilder.Length - 1, 1);
                    }
                    // The group element must have at least one attribute, and the value of the
                    // first one becomes the True entry.
                    builder.AppendFormat("{{ typeId:'ConditionGroup', values:{0}, children:[{1}], showDeleteButton:{2}}}", string.Format("{{All:'{0}', True:'{2}'}}", EncodeJsString(node.Name), node.Attributes[0].Name, EncodeJsString(node.Attributes[0].Value)), childrenBuilder.ToString(), isRoot ? "false" : "true");
                    break;
                case "Equal":
                case "NotEqual":
                case "IsInSection":
                case "IsNotInSection":
                    values = values ?? new Dictionary<string, string>();
                    values.Add("LogicalInt", node.Name);
                    XmlNode propertyNode = node.ChildNodes[0];
                    XmlNode nameAttribute = propertyNode.Attributes.GetNamedItem("name");
                    XmlNode constantNode = node.ChildNodes[1];
                    // The left operand's text becomes both the typeId and the key of the constant,
                    // for example typeId 'ProductSectionId' with 'ProductSectionId':'5'. The name
                    // entry is added only when the operand has a name attribute.
                    builder.AppendFormat("{{ typeId:'{0}', values: {{{1}}}, children:[] }}", EncodeJsString(propertyNode.InnerText), string.Format("LogicalIs:'{0}', '{1}':'{2}' {3}", new object[] { EncodeJsString(node.Name), EncodeJsString(propertyNode.InnerText), EncodeJsString(constantNode.InnerText), (nameAttribute != null) ? (",'" + EncodeJsString(propertyNode.InnerText) + "Name':'" + EncodeJsString(nameAttribute.InnerText) + "'") : "" }));
                    break;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Uses the ParseTypeEntity walk from the root with fresh values; the isRoot and values
        /// arguments are not read.
        /// </summary>
        private static string RuleNodeToJSON2(XmlNode node, bool isRoot, Dictionary<string, string> values)
        {
            if (node == null)
            {
                return string.Empty;
            }
            string children;
            return ParseTypeEntity(node, true, new Dictionary<string, string>(), "", out children);
        }

        /// <summary>
        /// Writes keys bare and values single-quoted after escaping. For example, a single entry a
        /// = x gives {a:'x'}, an empty map gives {}, and null gives an empty string.
        /// </summary>
        private static string ValuesToJSON(Dictionary<string, string> values)
        {
            if (values == null)
            {
                return string.Empty;
            }
            StringBuilder builder = new StringBuilder();
            builder.Append("{");
            foreach (string key in values.Keys)
            {
                builder.AppendFormat("{0}:'{1}',", key, EncodeJsString(values[key]));
            }
            // A length of 1 means only "{" was written, so there is no trailing comma to remove.
            if (builder.Length > 1)
            {
                builder.Remove(builder.Length - 1, 1);
            }
            builder.Append("}");
            return builder.ToString();
        }

        /// <summary>
        /// Escapes a value for a single-quoted JavaScript string; null becomes an empty string.
        /// </summary>
        private static string EncodeJsString(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Backslash and both quote characters get a backslash so they cannot end the
                // literal.
                if (c == '\\' || c == '\'' || c == '"')
                {
                    builder.Append('\\').Append(c);
                }
                else if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                {
                    builder.AppendFormat("\\u{0:x4}", (int)c);
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes one editor node as XML according to its TypeId, and writes nothing for an unknown
        /// TypeId. Each case reads fixed Values keys, so a missing key throws KeyNotFoundException.
        /// </summary>
        private static void WriteNode(XmlWriter writer, DiscountGUITreeElement node, bool isInGroup)
        {
            string typeId = node.TypeId;
            switch (typeId)
            {
                // The element is named All or Any from the All value. Children are written with
                // isInGroup false, even when this group sits inside a sum or quantity group.
                case "ConditionGroup":
                    writer.WriteStartElement(node.Values["All"]);
                    writer.WriteAttributeString("condition", node.Values["True"]);
                    foreach (DiscountGUITreeElement child in node.Children)
                    {
                        WriteNode(writer, child, false);
                    }
                    writer.WriteEndElement();
                    break;
                // Writes a comparison wrapping TotalSum and a decimal constant, such as
                // GreaterThan around TotalSum and 100. Its direct children are marked as in a
                // group.
                case "SumGroup":
                    writer.WriteStartElement(node.Values["NumberOperators"]);
                    writer.WriteStartElement("TotalSum");
                    writer.WriteAttributeString("condition", node.Values["All"]);
                    foreach (DiscountGUITreeElement child in node.Children)
                    {
                        WriteNode(writer, child, true);
                    }
                    writer.WriteEndElement();
                    writer.WriteStartElement("Entity");
                    writer.WriteAttributeString("kind", "constant");
                    writer.WriteAttributeString("type", "decimal");
                    writer.WriteString(node.Values["Input_decimal"]);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    break;
                // Same shape as the sum group, but the constant is typed int while still taken
                // from the Input_decimal value.
                case "QuantityGroup":
                    writer.WriteStartElement(node.Values["NumberOperators"]);
                    writer.WriteStartElement("TotalQuantity");
                    writer.WriteAttributeString("condition", node.Values["All"]);
                    foreach (DiscountGUITreeElement child in node.Children)
                        WriteNode(writer, child, true);
                    writer.WriteEndElement();
                    writer.WriteStartElement("Entity");
                    writer.WriteAttributeString("kind", "constant");
                    writer.WriteAttributeString("type", "int");
                    writer.WriteString(node.Values["Input_decimal"]);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    break;
                // Writes a LogicalIs operator whose left entity is the parameter with its display
                // name and whose right entity is the int constant.
                case "ProductSectionId":
                    writer.WriteStartElement(node.Values["LogicalIs"]);
                    writer.WriteStartElement("Entity");
                    // Inside a sum or quantity group the parameter kind is paramGroupProp;
                    // ParseDoubleOperator reads either kind back under LogicalIs.
                    writer.WriteAttributeString("kind", isInGroup ? "paramGroupProp" : "paramProp");
                    writer.WriteAttributeString("type", "int");
                    writer.WriteAttributeString("name", node.Values["ProductSectionIdName"]);
                    writer.WriteString("ProductSectionId");
                    writer.WriteEndElement();
                    writer.WriteStartElement("Entity");
                    writer.WriteAttributeString("kind", "constant");
                    writer.WriteAttributeString("type", "int");
                    writer.WriteString(node.Values["ProductSectionId"]);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    break;
                case "ProductElementId":
                    writer.WriteStartElement(node.Values["LogicalIs"]);
                    writer.WriteStartElement("Entity");
                    writer.WriteAttributeString("kind", isInGroup ? "paramGroupProp" : "paramProp");
                    writer.WriteAttributeString("type", "int");
                    writer.WriteAttributeString("name", node.Values["ProductElementIdName"]);
                    writer.WriteString("ProductElementId");
                    writer.WriteEndElement();
                    writer.WriteStartElement("Entity");
                    writer.WriteAttributeString("kind", "constant");
                    writer.WriteAttributeString("type", "int");
                    writer.WriteString(node.Values["ProductElementId"]);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    break;
                case "ProductCatalogId":
                    writer.WriteStartElement(node.Values["LogicalIs"]);
                    writer.WriteStartElement("Entity");
                    writer.WriteAttributeString("kind", isInGroup ? "paramGroupProp" : "paramProp");
                    writer.WriteAttributeString("type", "int");
                    writer.WriteAttributeString("name", node.Values["ProductCatalogIdName"]);
                    writer.WriteString("ProductCatalogId");
                    writer.WriteEndElement();
                    writer.WriteStartElement("Entity");
                    writer.WriteAttributeString("kind", "constant");
                    writer.WriteAttributeString("type", "int");
                    writer.WriteString(node.Values["ProductCatalogId"]);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    break;
            }
        }
    }
}

 



namespace Nordenex.Catalog
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Node of the editor's rule tree: an id, a parent id, a typeId, string values keyed as in
    /// BXDiscountGUIHelper, and child links. The list and dictionary are created on first use, so
    /// they are never null.
    /// </summary>
    public class DiscountGUITreeElement
    {
        /// <summary>
        /// -1 marks the level as not yet computed.
        /// </summary>
        private int level = -1;
        private Dictionary<string, string> values;
        private List<DiscountGUITreeElement> children;

        public List<DiscountGUITreeElement> Children
        {
            get
            {
                return (this.children ?? (this.children = new List<DiscountGUITreeElement>()));
            }
        }

        public string Id { get; set; }

        public bool IsGroup { get; set; }

        /// <summary>
        /// The depth is the number of underscores in ParentId, so "0_1_3" gives level 2. It is
        /// cached on first read, so ParentId must be set before then and later changes to it are
        /// not reflected.
        /// </summary>
        public int Level
        {
            get
            {
                if (this.level != -1)
                {
                    return this.level;
                }
                return (this.level = this.ParentId.Length - this.ParentId.Replace("_", "").Length);
            }
        }

        public DiscountGUITreeElement Parent { get; set; }

        public string ParentId { get; set; }

        public string TypeId { get; set; }

        public Dictionary<string, string> Values
        {
            get
            {
                return (this.values ?? (this.values = new Dictionary<string, string>()));
            }
        }
    }
}
