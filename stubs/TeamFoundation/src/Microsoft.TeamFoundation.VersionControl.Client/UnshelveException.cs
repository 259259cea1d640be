// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  public class UnshelveException : TeamFoundationServerException
  {
    internal UnshelveException(string message) : base(message)
    {
    }
  }
}
