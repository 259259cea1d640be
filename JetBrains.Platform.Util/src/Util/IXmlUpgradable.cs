using System.Collections.Generic;
using System.Xml;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// This interface indicates that the component can upgrade its state from the old or none existing format.
  /// </summary>
  public interface IXmlUpgradable
  {
    /// <summary>
    /// Legacy tag names to look up. This value is used only if specific tag name is not found.
    /// An empty collection means that specific tag name value is used only. 
    /// </summary>
    [NotNull]
    IEnumerable<string> LegacyTagNames { get; }

    /// <summary>
    /// Should upgrade itself from the give xmlElement.
    /// </summary>
    bool UpgradeFromXml([NotNull] XmlElement element, [NotNull] System.Version version);
  }
}
