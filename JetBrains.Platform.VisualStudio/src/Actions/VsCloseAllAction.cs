/*
 * Action handler that runs Visual Studio's standard Close All Documents command. It shows the
 * action only on Visual Studio versions below 11.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.Interop;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.Shell.Interop;
using VsConstants = Microsoft.VisualStudio.VSConstants;
using VSStd97CmdID = Microsoft.VisualStudio.VSConstants.VSStd97CmdID;

namespace JetBrains.VsIntegration.Actions
{
  [ActionHandler]
  internal class VsCloseAllAction : IActionHandler
  {
    /// <summary>
    /// Computed once at construction from the host version, so Update never queries the environment
    /// again.
    /// </summary>
    private readonly bool myIsActive;

    public VsCloseAllAction()
    {
      // VS 11 has own Close All action implementation
      myIsActive = PlatformObsoleteStatics.Instance.GetComponent<IVsEnvironmentInformation>().VsVersion2.Major < 11;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      // The same null variable serves as both the input and the output argument of the command.
      object customIn = null;
      VsActionManagerEx.ExecuteVsCommand(
        PlatformObsoleteStatics.Instance.GetComponent<VsActionManager>(),
        VsConstants.GUID_VSStandardCommandSet97, VSStd97CmdID.CloseAllDocuments, ref customIn, ref customIn);
    }
    
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // The assignment doubles as the return value, so the action is available exactly when it is
      // visible.
      return presentation.Visible = myIsActive;
    }
  }
}
