// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;

namespace Microsoft.TeamFoundation
{
  /// <summary>
  /// An error the (stand-in) server reports.
  /// </summary>
  public class TeamFoundationServerException : Exception
  {
    public TeamFoundationServerException(string message) : base(message)
    {
    }

    public TeamFoundationServerException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
