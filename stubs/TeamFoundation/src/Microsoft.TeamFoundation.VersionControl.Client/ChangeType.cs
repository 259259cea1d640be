// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// The kinds a pending change can combine; the values are the real library's.
  /// </summary>
  [Flags]
  public enum ChangeType
  {
    Add = 2,
    Edit = 4,
    Rename = 16,
    Delete = 32,
    Undelete = 64,
    Branch = 128,
    Merge = 256
  }
}
