/*
 * Configures an IXmlConfigurable component from an XML resource embedded in an assembly, when the
 * component's type or a base type carries XmlConfigurableAttribute. The resource name comes from
 * the attribute, the stream is loaded into an XmlDocument, and its root element is passed to
 * ConfigureFromXml; each failure after the attribute is found is raised as
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.Application.Configuration
{
  public static class XmlConfigurableHelper
  {
    public static void InitializeComponent_XmlConfigurable([NotNull] IXmlConfigurable configurable)
    {
      if (configurable == null)
        throw new ArgumentNullException("configurable");

      var type_attribute = configurable.GetType().GetCustomAttributeFromHierarchy<XmlConfigurableAttribute>();
      // First is the attribute and Second the type in the hierarchy that carries it; without the
      // attribute the component is left unconfigured.
      var attribute = type_attribute.First;
      if (attribute == null)
        return;
      var resourceName = attribute.ConfigurationResourceName;
      if (StringUtil.IsEmpty(resourceName))
        throw new InvalidOperationException(string.Format("The XML Configurable Resource Name must be specified."));

      XmlDocument xmlConfiguration;
      // The resource is looked up in the assembly of the type carrying the attribute, which can
      // differ from the component's own assembly when the attribute sits on a base class.
      using (Stream configurationStream = type_attribute.Second.Assembly.GetManifestResourceStream(resourceName))
      {
        if (configurationStream == null)
          throw new InvalidOperationException(string.Format("The XML Configurable Resource Name {0} does not point to any valid resource in the {1} assembly.", StringUtil.QuoteIfNeeded(resourceName), StringUtil.QuoteIfNeeded(type_attribute.Second.Assembly.FullName)));

        xmlConfiguration = new XmlDocument();
        xmlConfiguration.Load(configurationStream);
      }

      if (xmlConfiguration.DocumentElement == null)
        throw new InvalidOperationException(string.Format("The XML Document has no document element."));

      try
      {
        configurable.ConfigureFromXml(xmlConfiguration.DocumentElement);
      }
      catch (Exception ex)
      {
        // Wraps any configuration failure, keeping the original as the inner exception, so callers
        // such as LoadSettings see one exception type.
        throw new InvalidOperationException(string.Format("Could not configure the component from XML. {0}", ex.Message), ex);
      }
    }
  }
}
