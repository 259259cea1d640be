// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// What keeps changes from being checked in; a part not asked for is empty.
  /// </summary>
  public class CheckinEvaluationResult
  {
    internal CheckinEvaluationResult(CheckinConflict[] conflicts, CheckinNoteFailure[] noteFailures, PolicyFailure[] policyFailures)
    {
      Conflicts = conflicts;
      NoteFailures = noteFailures;
      PolicyFailures = policyFailures;
    }

    public CheckinConflict[] Conflicts { get; private set; }

    public CheckinNoteFailure[] NoteFailures { get; private set; }

    public PolicyFailure[] PolicyFailures { get; private set; }

    /// <summary>
    /// The stand-in's policies are evaluated in the client itself and do not fail to run: always null.
    /// </summary>
    public Exception PolicyEvaluationException
    {
      get { return null; }
    }
  }
}
