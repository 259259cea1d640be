/*
 * Adds GetWorkspaceSafe, which turns a null from GetWorkspace into a VcsException, so callers get
 * either a workspace or an error.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.RemoteRun;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace JetBrains.SyneLio.VSTS
{
  public static class TfsWorkspaceLocatorEx
  {
    [NotNull]
    public static Workspace GetWorkspaceSafe([NotNull] this TfsWorkspaceLocator workspaceLocator)
    {
      var workspace = workspaceLocator.GetWorkspace();
      if (workspace == null) throw new VcsException("Couldn't locate current Team Foundation Server workspace.");
      return workspace;
    }
  }
}
