/*
 * Attribute that marks one property or field for XML externalization. It holds an optional default
 * value, an optional setting name and a flag for the XML serializer, and it does no reading or
 * writing itself.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.Configuration
{
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
  [MeansImplicitUse]
  public class XmlExternalizableAttribute : Attribute
  {
    /// <summary>
    /// Null is accepted and stored unchanged as the default.
    /// </summary>
    public XmlExternalizableAttribute([CanBeNull] object defaultvalue)
    {
      DefaultValue = defaultvalue;
    }

    [CanBeNull] public object DefaultValue { get; set;}

    /// <summary>
    /// Stays null unless set as a named argument where the attribute is applied.
    /// </summary>
    [CanBeNull] public string SettingName { get; set; }


    public bool UseXmlSerializer { get; set;}
  }
}
