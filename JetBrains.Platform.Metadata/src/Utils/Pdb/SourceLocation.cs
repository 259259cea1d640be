/*
 * Holds a local path, a location kind and a function that builds the location from a cache
 * directory. GetLocation calls that function on every request and passes the directory through
 * unchanged. ToString formats the kind and the path for display.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class SourceLocation
  {
    private readonly string myLocalPath;
    private readonly SourceLocationKind myLocationKind;
    private readonly Func<string, string> myLocationGenerator;

    public SourceLocation([NotNull] string localPath, SourceLocationKind locationKind, [NotNull] Func<string, string> locationGenerator)
    {
      myLocalPath = localPath;
      myLocationKind = locationKind;
      myLocationGenerator = locationGenerator;
    }

    public string LocalPath
    {
      get { return myLocalPath; }
    }

    public SourceLocationKind LocationKind
    {
      get { return myLocationKind; }
    }

    public string GetLocation(string cacheDirectory)
    {
      return myLocationGenerator(cacheDirectory);
    }

    public override string ToString()
    {
      return "SourceLocation for " + myLocationKind + "::" + myLocalPath;
    }
  }
}
