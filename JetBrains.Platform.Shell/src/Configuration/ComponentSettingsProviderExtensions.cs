/*
 * Loads a legacy settings section by wrapping a callback as an XML reader, so the provider hands
 * the section's element straight to that callback.
 */
using System;
using System.Xml;

namespace JetBrains.Application.Configuration
{
    public static class ComponentSettingsProviderExtensions
    {
        public static void Upgrade(this IComponentSettingsProvider legacySettingsProvider,
            XmlExternalizationScope scope, string sectionName, Action<XmlElement> action)
        {
            IXmlReadable xmlReadable = action.CreateReadable();
            legacySettingsProvider.LoadSettings(xmlReadable, scope, sectionName);
        }
    }
}
