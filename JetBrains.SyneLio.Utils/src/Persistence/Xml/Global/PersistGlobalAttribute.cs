using System;

namespace JetBrains.SyneLio.Utils.Persistence.Xml.Global
{
  /// <summary>
  /// A persistable kept for the user across all solutions, as an XML document under the given name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class PersistGlobalAttribute : Attribute
  {
    public PersistGlobalAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; private set; }
  }
}
