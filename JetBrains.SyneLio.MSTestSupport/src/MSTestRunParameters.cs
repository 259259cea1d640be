/*
 * Value object for an in-process MSTest run, stored as XML elements: MSTest location, test
 * container, isolation flag and run configuration file. Equality compares all four fields, with
 * strings compared by value and null equal only to null. GetHashCode combines the same fields, so
 * equal objects hash alike.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using System.Xml.Serialization;

namespace JetBrains.SyneLio.MSTestSupport
{
  [Serializable]
  [XmlRoot("mstest-parameters")]
  public class MSTestRunParameters : IEquatable<MSTestRunParameters>
  {
    [XmlElement("mstest-location")] public string MSTestLocation;
    [XmlElement("assembly-location")] public string AssemblyLocation;
    [XmlElement("isolated-run")] public bool IsolateRun;
    [XmlElement("run-configuration")] public string RunConfigurationFilename;

    /// <summary>
    /// XmlSerializer needs this parameterless constructor. MSTestArgumentsParser also uses it and
    /// sets the fields one by one.
    /// </summary>
    public MSTestRunParameters()
    {
    }

    public MSTestRunParameters(string msTestLocation, string assemblyLocation, bool isolateRun, string runConfigurationFilename)
    {
      MSTestLocation = msTestLocation;
      AssemblyLocation = assemblyLocation;
      IsolateRun = isolateRun;
      RunConfigurationFilename = runConfigurationFilename;
    }

    #region Equality

    public bool Equals(MSTestRunParameters other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(other.MSTestLocation, MSTestLocation) &&
        Equals(other.AssemblyLocation, AssemblyLocation) && other.IsolateRun.Equals(IsolateRun) &&
          Equals(other.RunConfigurationFilename, RunConfigurationFilename);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Exact type check, so a subclass instance never equals a plain MSTestRunParameters.
      if (obj.GetType() != typeof(MSTestRunParameters)) return false;
      return Equals((MSTestRunParameters)obj);
    }

    public override int GetHashCode()
    {
      // Each step multiplies by 397 and XORs in the next field's hash, with null strings counting
      // as 0. Overflow wraps in the default unchecked context.
      int result = (MSTestLocation != null ? MSTestLocation.GetHashCode() : 0);
      result = (result * 397) ^ (AssemblyLocation != null ? AssemblyLocation.GetHashCode() : 0);
      result = (result * 397) ^ IsolateRun.GetHashCode();
      result = (result * 397) ^ (RunConfigurationFilename != null ? RunConfigurationFilename.GetHashCode() : 0);
      return result;
    }

    #endregion
  }
}
