// ReSharper disable once CheckNamespace
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using JetBrains.Annotations;
using JetBrains.Util;

// ReSharper disable once CheckNamespace
namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  [VsPackageAssemblyEmitterComponent]
  public class VsPackageLoadKeyEmitter : IEmitResXDataNodes
  {
    /// <summary>
    /// Instance field: each instance holds its own node.
    /// </summary>
    private readonly ResXDataNode myPlkResX;

    /// <summary>
    /// Reading PackageLoadKey throws InvalidOperationException when the defined load key is empty
    /// or malformed, so construction fails rather than emitting a resource without a key.
    /// </summary>
    public VsPackageLoadKeyEmitter([NotNull] VsPackageClassEmitter.PackageInfo packageinfo)
    {
      Logger.LogMessage("Writing Package Load Key to the ResX package resource.");
      // Only the fifth part of the parsed key, the PLK itself, is stored, named by the
      // invariant-culture text of the resource id.
      myPlkResX = new ResXDataNode(
        VsPackageAssemblyConstants.PackageLoadKeyResourceId.ToString(CultureInfo.InvariantCulture),
        packageinfo.PackageLoadKey.PLK);
    }

    IEnumerable<ResXDataNode> IEmitResXDataNodes.CommitToResX()
    {
      // Each call returns a new array holding the same node built in the constructor.
      return new[] { myPlkResX };
    }
  }
}
