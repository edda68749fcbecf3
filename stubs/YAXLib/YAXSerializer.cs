// Stand-in for the YAXLib package, which is not served here: only the members that parts 008, 013
// and 026 call. The XML work is handed on to System.Xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace YAXLib
{
    public enum YAXExceptionHandlingPolicies { ThrowWarningsAndErrors, ThrowErrorsOnly, DoNotThrow }

    public enum YAXCollectionSerializationTypes { Recursive, RecursiveWithNoContainingElement }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class YAXSerializeAsAttribute : Attribute
    {
        public YAXSerializeAsAttribute(string serializeAs) { SerializeAs = serializeAs; }
        public string SerializeAs { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class YAXDontSerializeIfNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class YAXElementOrderAttribute : Attribute
    {
        public YAXElementOrderAttribute(int order) { Order = order; }
        public int Order { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class YAXCollectionAttribute : Attribute
    {
        public YAXCollectionAttribute(YAXCollectionSerializationTypes serializationType) { SerializationType = serializationType; }
        public YAXCollectionSerializationTypes SerializationType { get; }
        public string EachElementName { get; set; }
    }

    /// <summary>
    /// Public read/write properties become elements named by YAXSerializeAs or the property name;
    /// output is indented, without declaration or namespaces; a string value always gets an end tag
    /// (<c>&lt;a&gt;&lt;/a&gt;</c>), a null one without YAXDontSerializeIfNull an empty element.
    /// </summary>
    public class YAXSerializer
    {
        private readonly Type _type;
        private readonly YAXExceptionHandlingPolicies _policy;

        public YAXSerializer(Type type, YAXExceptionHandlingPolicies exceptionPolicy = YAXExceptionHandlingPolicies.ThrowErrorsOnly)
        {
            _type = type;
            _policy = exceptionPolicy;
        }

        public string Serialize(object obj)
        {
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, CheckCharacters = false };
            using (var writer = XmlWriter.Create(sb, settings))
            {
                WriteObject(writer, NameOf(_type.GetCustomAttribute<YAXSerializeAsAttribute>(), _type.Name), obj);
            }
            return sb.ToString();
        }

        /// <summary>With DoNotThrow, unreadable XML or values leave the members at their defaults.</summary>
        public object Deserialize(string input)
        {
            XElement root;
            try
            {
                root = XDocument.Parse(input).Root;
            }
            catch (XmlException)
            {
                if (_policy == YAXExceptionHandlingPolicies.DoNotThrow)
                    return Activator.CreateInstance(_type);
                // The stub rethrows the bare XmlException here and, under DoNotThrow, returns a
                // new default instance; YAXLib wraps unreadable XML in its YAXBadlyFormedXML
                // exception and, under DoNotThrow, returns null from Deserialize.
                throw;
            }
            return ReadObject(root, _type);
        }

        private static string NameOf(YAXSerializeAsAttribute attribute, string fallback) => attribute?.SerializeAs ?? fallback;

        private static IEnumerable<PropertyInfo> Members(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .OrderBy(p => p.GetCustomAttribute<YAXElementOrderAttribute>()?.Order ?? int.MaxValue)
                .ThenBy(p => p.MetadataToken);

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
        }

        private static Type ItemType(Type listType) =>
            listType.IsArray ? listType.GetElementType() : listType.GetGenericArguments().FirstOrDefault() ?? typeof(object);

        private void WriteObject(XmlWriter writer, string name, object obj)
        {
            writer.WriteStartElement(name);
            if (obj == null)
            {
                writer.WriteEndElement();
                return;
            }
            if (IsSimple(obj.GetType()))
            {
                writer.WriteString(Convert.ToString(obj, CultureInfo.InvariantCulture));
                writer.WriteFullEndElement();
                return;
            }
            foreach (var member in Members(obj.GetType()))
            {
                var value = member.GetValue(obj);
                if (value == null && member.GetCustomAttribute<YAXDontSerializeIfNullAttribute>() != null)
                    continue;
                var elementName = NameOf(member.GetCustomAttribute<YAXSerializeAsAttribute>(), member.Name);
                var collection = member.GetCustomAttribute<YAXCollectionAttribute>();
                if (value is IEnumerable items && !(value is string))
                {
                    var eachName = collection?.EachElementName ?? ItemType(member.PropertyType).Name;
                    var containing = collection?.SerializationType != YAXCollectionSerializationTypes.RecursiveWithNoContainingElement;
                    if (containing)
                        writer.WriteStartElement(elementName);
                    foreach (var item in items)
                        WriteObject(writer, eachName, item);
                    if (containing)
                        writer.WriteEndElement();
                }
                else
                {
                    WriteObject(writer, elementName, value);
                }
            }
            writer.WriteEndElement();
        }

        private object ReadObject(XElement element, Type type)
        {
            if (IsSimple(type))
                return ReadValue(element.Value, type);
            var obj = Activator.CreateInstance(type);
            foreach (var member in Members(type))
            {
                var elementName = NameOf(member.GetCustomAttribute<YAXSerializeAsAttribute>(), member.Name);
                var collection = member.GetCustomAttribute<YAXCollectionAttribute>();
                var isList = typeof(IEnumerable).IsAssignableFrom(member.PropertyType) && member.PropertyType != typeof(string);
                if (isList)
                {
                    var itemType = ItemType(member.PropertyType);
                    var eachName = collection?.EachElementName ?? itemType.Name;
                    IEnumerable<XElement> itemElements;
                    if (collection?.SerializationType == YAXCollectionSerializationTypes.RecursiveWithNoContainingElement)
                        itemElements = element.Elements(eachName);
                    else
                        itemElements = element.Element(elementName)?.Elements(eachName);
                    if (itemElements == null)
                        continue;
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                    foreach (var itemElement in itemElements)
                        list.Add(ReadObject(itemElement, itemType));
                    member.SetValue(obj, list);
                    continue;
                }
                var child = element.Element(elementName);
                if (child != null)
                    member.SetValue(obj, ReadObject(child, member.PropertyType));
            }
            return obj;
        }

        private object ReadValue(string text, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
                return text;
            try
            {
                if (string.IsNullOrEmpty(text) && target != type)
                    return null;
                if (target.IsEnum)
                    return Enum.Parse(target, text, true);
                if (target == typeof(Guid))
                    return Guid.Parse(text);
                return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
            }
            catch (Exception) when (_policy == YAXExceptionHandlingPolicies.DoNotThrow)
            {
                return target != type ? null : Activator.CreateInstance(target);
            }
        }
    }
}
