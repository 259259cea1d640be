/*
 * Describes where a source file can be fetched from: a local path, a kind, and a delegate that
 * builds the final location from a cache directory given at call time. The location is therefore
 * computed on each GetLocation call rather than stored.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb.SrcSrv
{
  public class SourceLocation
  {
    private readonly string myLocalPath;
    private readonly SourceLocationKind myLocationKind;
    private readonly Func<string, string> myLocationGenerator;

    public SourceLocation(string localPath, SourceLocationKind locationKind, Func<string, string> locationGenerator)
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
