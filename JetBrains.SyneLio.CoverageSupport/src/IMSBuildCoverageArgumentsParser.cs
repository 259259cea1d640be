using System.Collections;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.CoverageSupport
{
  /// <summary>
  /// Turns the Coverage item of an MSBuild test task into the plug-in argument of a coverage tool.
  /// </summary>
  public interface IMSBuildCoverageArgumentsParser
  {
    /// <summary>
    /// Whether this parser handles the given Coverage item spec.
    /// </summary>
    bool Available(string value);

    /// <summary>
    /// Builds the plug-in argument from the item spec and the item's metadata.
    /// </summary>
    IPluginArgument Parse(string value, IDictionary metadata);
  }
}
