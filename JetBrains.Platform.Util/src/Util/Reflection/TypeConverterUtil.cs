/*
 * Round-trips values through XML text: the caller fills an element, which becomes its OuterXml
 * string, and later a string is loaded back as a document whose root element is handed to the
 * caller's reader.
 */
using System;
using System.IO;
using System.Xml;

namespace JetBrains.Util.Reflection
{
    public static class TypeConverterUtil
    {
        //---------------------------------------------------------------

        public static string ToStringThruXml(Action<XmlElement> fillXmlAction, string elmentName = "data")
        {
            var doc = new XmlDocument();
            // The element is created by the document but never appended to it, so only the
            // element's own markup is returned.
            var xml = doc.CreateElement(elmentName);
            fillXmlAction(xml);
            return xml.OuterXml;
        }

        public static T FromStringThruXml<T>(string value, Func<XmlElement, T> fromXmlFunc)
        {
            // The string must hold one well-formed XML document; otherwise Load throws
            // XmlException before fromXmlFunc is called.
            using (var reader = XmlReader.Create(new StringReader(value)))
            {
                var doc = new XmlDocument();
                doc.Load(reader);
                var xml = doc.DocumentElement;
                return fromXmlFunc(xml);
            }
        }
    }
}
