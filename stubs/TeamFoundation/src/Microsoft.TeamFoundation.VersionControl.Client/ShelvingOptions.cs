// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  [Flags]
  public enum ShelvingOptions
  {
    None = 0,
    Replace = 1
  }
}
