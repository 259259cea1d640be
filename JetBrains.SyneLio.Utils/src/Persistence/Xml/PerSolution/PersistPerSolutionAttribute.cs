using System;

namespace JetBrains.SyneLio.Utils.Persistence.Xml.PerSolution
{
  /// <summary>
  /// A persistable kept for the user for each solution, as an XML document under the given name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class PersistPerSolutionAttribute : Attribute
  {
    public PersistPerSolutionAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; private set; }
  }
}
