/*
 * Names the embedded resource that holds a component's XML configuration; XmlConfigurableHelper
 * reads it.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Application.Configuration
{
  [BaseTypeRequired(typeof(IXmlConfigurable))]
  public sealed class XmlConfigurableAttribute : Attribute
  {
    /// <summary>
    /// Leaves the name null, which XmlConfigurableHelper rejects when it finds this attribute.
    /// </summary>
    public XmlConfigurableAttribute()
    {}

    public XmlConfigurableAttribute(string configurationResourceName)
    {
      ConfigurationResourceName = configurationResourceName;
    }

    public string ConfigurationResourceName { get; set; }
  }
}
