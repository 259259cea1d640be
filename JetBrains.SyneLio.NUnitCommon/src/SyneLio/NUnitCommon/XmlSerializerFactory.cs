/*
 * Static helpers that serialize and deserialize objects with System.Xml.Serialization: to a
 * string, to an XmlElement, or back into a fresh copy. Every helper gets its serializer through
 * GetSerializer, which builds one XmlSerializer per runtime type and keeps it in a static table
 * for reuse.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.NUnitCommon
{
    public class XmlSerializerFactory
    {
        private static readonly Hashtable myTypeToSerializer = new Hashtable();

        public static String ToString(object args)
        {
            StringWriter sw = new StringWriter();
            // Uses the object's runtime type, so a subclass is written with all of its own
            // members.
            GetSerializer(args.GetType()).Serialize(sw, args);
            return sw.ToString();
        }

        public static XmlSerializer GetSerializer(Type t)
        {
            // Building an XmlSerializer is costly, so each type's instance is built once and then
            // reused.
            if (myTypeToSerializer.Contains(t))
                return (XmlSerializer) myTypeToSerializer[t];
            XmlSerializer result = new XmlSerializer(t);
            myTypeToSerializer[t] = result;
            return result;
        }

        public static object Clone(object o)
        {
            // Only state exposed through serialized public members survives; the result is a new,
            // independent object graph.
            XmlSerializer ser = GetSerializer(o.GetType());
            MemoryStream written = new MemoryStream();
            ser.Serialize(written, o);
            written.Close();
            // ToArray stays readable after Close and copies only the written length.
            using(MemoryStream ms = new MemoryStream(written.ToArray()))
            {
                return ser.Deserialize(ms);
            }
        }

        /// <summary>
        /// Deserialized object from the XML
        /// </summary>
        /// <param name="t">object type</param>
        /// <param name="element">element with serialized data</param>
        /// <returns>deserialized object</returns>
        public static object LoadXmlObject(Type t, XmlElement element)
        {
            XmlSerializer ser = GetSerializer(t);
            // Reads directly from the element's node tree, without converting it to text first.
            XmlReader reader = new XmlNodeReader(element);
            try
            {
                return ser.Deserialize(reader);
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Serializes object into XML element
        /// </summary>
        /// <param name="o">serialized object</param>
        /// <returns>XML element with serialized data</returns>
        public static XmlElement SaveXmlObject(object o)
        {
            XmlSerializer ser = GetSerializer(o.GetType());
            StringWriter sw = new StringWriter();
            ser.Serialize(sw, o);
            XmlDocument doc = new XmlDocument();
            // The returned element belongs to a new XmlDocument created here.
            doc.LoadXml(sw.ToString());
            return doc.DocumentElement;
        }
    }
}
