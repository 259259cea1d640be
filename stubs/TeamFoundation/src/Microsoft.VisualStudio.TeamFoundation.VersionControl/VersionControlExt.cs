// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001): the
// IDE's version control extension object, which the add-in gets from the IDE by its type name (DTE.GetObject).
using EnvDTE;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.VisualStudio.TeamFoundation.VersionControl
{
  public class VersionControlExt
  {
    private readonly DTE myDte;

    /// <param name="dte">The IDE's object model, which gives the open solution.</param>
    public VersionControlExt(DTE dte)
    {
      myDte = dte;
    }

    /// <summary>
    /// The workspace that maps the open solution's file, found through this computer's workspace cache; null when no
    /// solution is open or no workspace maps it.
    /// </summary>
    public Workspace SolutionWorkspace
    {
      get
      {
        string solutionFile = myDte.Solution.FullName;
        WorkspaceInfo info = string.IsNullOrEmpty(solutionFile) ? null : Workstation.Current.GetLocalWorkspaceInfo(solutionFile);
        return info == null ? null : info.GetWorkspace(new TeamFoundationServer(info.ServerUri.AbsoluteUri));
      }
    }
  }
}
