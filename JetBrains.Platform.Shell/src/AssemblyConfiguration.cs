using System.Collections.Generic;
using JetBrains.Build.AllAssemblies;

namespace JetBrains.Application
{
  /// <summary>
  /// Configuration names are checked against KnownConfigurations. The empty universal value is also
  /// accepted.
  /// </summary>
  public class AssemblyConfiguration : KnownValue
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyConfiguration"/> class.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="allassembliesxml">The host.</param>
    public AssemblyConfiguration(string value, AllAssembliesXml allassembliesxml)
      : base(value, allassembliesxml, true)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyConfiguration"/> class.
    /// </summary>
    internal AssemblyConfiguration(string value, AllAssembliesXml allassembliesxml, bool bValidate)
      : base(value, allassembliesxml, bValidate)
    {
    }

    public override bool IsUniversalAllowed
    {
      get { return true; }
    }

    /// <summary>
    /// Called from the base constructor, before this subclass's constructor body runs.
    /// </summary>
    protected override ICollection<KnownValueXml> GetKnownValuesCollection()
    {
      return myAllAssembliesXml.KnownConfigurations;
    }
  }
}
