// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// The reason given to check in although policies failed; the changeset records it with the failures.
  /// </summary>
  public class PolicyOverrideInfo
  {
    public PolicyOverrideInfo(string comment, PolicyFailure[] policyFailures)
    {
      Comment = comment;
      PolicyFailures = policyFailures;
    }

    public string Comment { get; private set; }

    public PolicyFailure[] PolicyFailures { get; private set; }
  }
}
