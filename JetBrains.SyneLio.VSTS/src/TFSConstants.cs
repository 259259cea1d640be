/*
 * Holds string constants for Team Foundation Server support: a version-control identifier, a
 * display name, and two messages shown to the user.
 */
namespace JetBrains.SyneLio.VSTS
{
  internal static class TFSConstants
  {
    public const string TFS_VCS_NAME = "tfs";
    public const string TFS_PRESENTABLE_NAME = "TFS";
    public const string DISABLE_TFS_QUESTION = "Press Ok if you whould you like to disable Team Foundation Server support, or Cancel to change current settings.";
    public const string TFS_WORKSPACE_NOT_FOUND_MESSAGE = "Couldn't locate current Team Foundation Server workspace.";
  }
}
