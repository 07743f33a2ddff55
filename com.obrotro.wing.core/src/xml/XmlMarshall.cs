/*
 * Maps protocol message objects to XML and back by reflecting over their public instance fields.
 * marshall wraps each message in a root element that carries the version, and turns each message
 * into an element through ToElement. unmarshall parses the text and checks the root's name. It
 * then maps each child element to the class "T" plus the element name in the protocol type's
 * namespace and assembly, and fills an instance through FromElement. ToElement and FromElement
 * follow the same naming rules, so a message written by one is read back by the other. Text and
 * Parse convert scalar values with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace com.obrotro.xml.rt
{
    /// <summary>
    /// A message of an XML protocol.
    /// </summary>
    public interface XmlMessage
    {
        /// <summary>The message's field of that name, or null.</summary>
        object getObjectField(string name);
    }

    /// <summary>
    /// A message whose fields are its public fields.
    /// </summary>
    public abstract class XmlMessageBase : XmlMessage
    {
        /// <summary>
        /// GetField with no binding flags finds public fields of the runtime type and its bases; a
        /// name with no such field yields null rather than an exception.
        /// </summary>
        public object getObjectField(string name)
        {
            FieldInfo field = GetType().GetField(name);
            return field == null ? null : field.GetValue(this);
        }
    }

    /// <summary>
    /// Writes a protocol's messages as XML and reads them back, by the public fields of the protocol's classes:
    /// class TName is element Name; a field in lower case is an attribute, the field named like the element is its text,
    /// any other field a child element (for an array of protocol classes, one child per item, named by the item's class).
    /// </summary>
    public abstract class XmlMarshall
    {
        /// <summary>
        /// rootName is written on output and required on input; protocolType's assembly and
        /// namespace are where message classes are looked up.
        /// </summary>
        private readonly string rootName;
        private readonly string version;
        private readonly Type protocolType;

        /// <param name="rootName">the root element, holding the messages</param>
        /// <param name="version">the protocol version, the root's version attribute</param>
        /// <param name="protocolType">a class of the protocol: the others are found in its namespace</param>
        protected XmlMarshall(string rootName, string version, Type protocolType)
        {
            this.rootName = rootName;
            this.version = version;
            this.protocolType = protocolType;
        }

        /// <summary>The messages as an XML document.</summary>
        public string marshall(params XmlMessage[] messages)
        {
            var root = new XElement(rootName, new XAttribute("version", version));
            foreach (XmlMessage message in messages)
            {
                root.Add(ToElement(ElementName(message.GetType()), message));
            }
            // XElement.ToString omits the XML declaration, so it is prepended here;
            // DisableFormatting writes the document without indentation or line breaks.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>The messages of an XML document, followed by a null.</summary>
        /// <exception cref="XmlException">when the document is not one of the protocol's</exception>
        public XmlMessage[] unmarshall(string xml)
        {
            XElement root;
            // Ignore skips a DTD instead of failing on it.
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            {
                root = XDocument.Load(reader).Root;
            }
            // Only the local name is compared, so a root with the right name in any namespace is
            // accepted.
            if (root.Name.LocalName != rootName)
            {
                throw new XmlException("Not a " + rootName + " document: " + root.Name);
            }
            var messages = new List<XmlMessage>();
            foreach (XElement element in root.Elements())
            {
                // For example, an element named Foo resolves to the class TFoo in protocolType's
                // namespace; a class that does not implement XmlMessage is rejected.
                Type type = protocolType.Assembly.GetType(protocolType.Namespace + ".T" + element.Name.LocalName);
                if (type == null || !typeof(XmlMessage).IsAssignableFrom(type))
                {
                    throw new XmlException("Unknown message " + element.Name);
                }
                messages.Add((XmlMessage)FromElement(element, type));
            }
            // The trailing null follows the messages, so two messages come back as an array of
            // three.
            messages.Add(null);
            return messages.ToArray();
        }

        /// <summary>
        /// A type counts as a protocol class, written as nested elements rather than text, when it
        /// shares the protocol's namespace and its name starts with T.
        /// </summary>
        private bool IsProtocolClass(Type type)
        {
            return type.Namespace == protocolType.Namespace && type.Name.StartsWith("T");
        }

        /// <summary>
        /// Drops the leading T: TRequestCapabilities becomes RequestCapabilities.
        /// </summary>
        private static string ElementName(Type type)
        {
            return type.Name.Substring(1);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            if (type == null || type == typeof(object))
            {
                return Enumerable.Empty<FieldInfo>();
            }
            // Recursing into the base type first puts inherited fields before declared ones;
            // DeclaredOnly keeps each field from being listed twice.
            return Fields(type.BaseType).Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
        }

        private XElement ToElement(string name, object value)
        {
            var element = new XElement(name);
            foreach (FieldInfo field in Fields(value.GetType()))
            {
                object fieldValue = field.GetValue(value);
                var items = fieldValue as Array;
                // Null fields are not written, so on reading the missing attribute or element
                // leaves the field at its default.
                if (fieldValue == null)
                {
                    continue;
                }
                // A field whose name starts in lower case, such as type, becomes an attribute of
                // that name.
                if (char.IsLower(field.Name[0]))
                {
                    element.SetAttributeValue(field.Name, Text(fieldValue));
                }
                else if (field.Name == name)
                {
                    // A field named like its own element holds that element's text content.
                    element.Add(Text(fieldValue));
                }
                else if (items != null)
                {
                    foreach (object item in items)
                    {
                        // A protocol-class item becomes an element named by its class, so a
                        // TTicket item is written as Ticket; any other item repeats the field's
                        // name as its element.
                        element.Add(IsProtocolClass(item.GetType()) ? ToElement(ElementName(item.GetType()), item) : new XElement(field.Name, Text(item)));
                    }
                }
                else
                {
                    // A single protocol-class value is named by the field, not by its class,
                    // unlike array items.
                    element.Add(IsProtocolClass(fieldValue.GetType()) ? ToElement(field.Name, fieldValue) : new XElement(field.Name, Text(fieldValue)));
                }
            }
            return element;
        }

        private object FromElement(XElement element, Type type)
        {
            // CreateInstance needs a public parameterless constructor on each protocol class.
            object value = Activator.CreateInstance(type);
            foreach (FieldInfo field in Fields(type))
            {
                if (char.IsLower(field.Name[0]))
                {
                    XAttribute attribute = element.Attribute(field.Name);
                    if (attribute != null)
                    {
                        field.SetValue(value, Parse(attribute.Value, field.FieldType));
                    }
                }
                else if (field.Name == element.Name.LocalName)
                {
                    // Only the element's direct text nodes are joined, so text inside child
                    // elements is left out.
                    field.SetValue(value, Parse(string.Concat(element.Nodes().OfType<XText>().Select(text => text.Value)), field.FieldType));
                }
                else if (field.FieldType.IsArray)
                {
                    Type itemType = field.FieldType.GetElementType();
                    // Children are selected by the same names ToElement gave them: the item
                    // class's name, or the field's name for other items.
                    XElement[] children = element.Elements(IsProtocolClass(itemType) ? ElementName(itemType) : field.Name).ToArray();
                    // With no matching children the array stays null, so an empty array that was
                    // written reads back as null.
                    if (children.Length > 0)
                    {
                        Array items = Array.CreateInstance(itemType, children.Length);
                        for (int i = 0; i < children.Length; i++)
                        {
                            items.SetValue(Read(children[i], itemType), i);
                        }
                        field.SetValue(value, items);
                    }
                }
                else if (element.Element(field.Name) != null)
                {
                    // Only the first child element with the field's name is read.
                    field.SetValue(value, Read(element.Element(field.Name), field.FieldType));
                }
            }
            return value;
        }

        private object Read(XElement element, Type type)
        {
            // For scalars, Value joins the text of all descendants.
            return IsProtocolClass(type) ? FromElement(element, type) : Parse(element.Value, type);
        }

        private static object Parse(string text, Type type)
        {
            // A nullable type such as int? is parsed as its underlying int.
            Type valueType = Nullable.GetUnderlyingType(type) ?? type;
            if (valueType == typeof(bool))
            {
                // Trimming and lowering the text first lets " True " parse as true.
                return XmlConvert.ToBoolean(text.Trim().ToLowerInvariant());
            }
            // With the invariant culture, "1.5" parses the same whatever the thread's culture is.
            return Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
        }

        private static string Text(object value)
        {
            // Convert.ToString would give "True", so bools are written in lower case to match what
            // Parse reads.
            return value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
