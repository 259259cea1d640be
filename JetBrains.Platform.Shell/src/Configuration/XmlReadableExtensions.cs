/*
 * Adapts a plain callback on an XML element to the reader interface, so code that expects a reader
 * object can be given a lambda instead.
 */
using System;
using System.Xml;
using JetBrains.Annotations;

namespace JetBrains.Application.Configuration
{
    public static class XmlReadableExtensions
    {
        public static IXmlReadable CreateReadable([NotNull] this Action<XmlElement> action)
        {
            return new XmlReadable(action);
        }

        private class XmlReadable : IXmlReadable
        {
            private readonly Action<XmlElement> myReadAction;

            public XmlReadable(Action<XmlElement> readAction)
            {
                myReadAction = readAction;
            }

            public void ReadFromXml(XmlElement element)
            {
                // Passes the element unchanged to the stored callback.
                myReadAction(element);
            }
        }
    }
}
