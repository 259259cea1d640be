// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;

namespace Microsoft.TeamFoundation
{
  /// <summary>
  /// The server refused the current user: the stand-in server's folder cannot be read or written.
  /// </summary>
  public class TeamFoundationServerUnauthorizedException : TeamFoundationServerException
  {
    public TeamFoundationServerUnauthorizedException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
