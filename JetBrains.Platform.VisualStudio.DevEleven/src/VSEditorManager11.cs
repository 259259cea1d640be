/*
 * Adds preview-tab support to the editor manager on shells whose open-document service also
 * implements IVsUIShellOpenDocument3. The interface is probed once in the constructor.
 * EnablePreviewTab then sets the new-document state to provisional, with navigation as the reason,
 * and does nothing when the interface is absent.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.UI.WindowManagement;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.EditorManager;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.DevEleven
{
  [SolutionComponent]
  public class VSEditorManager11 : VsEditorManager
  {
    private readonly IVsUIShellOpenDocument3 myVSUiShellOpenDocument3;

    public VSEditorManager11(
      Lifetime lifetime,
      ProjectModelSynchronizer projectModelSynchronizer,
      IVsUIShellOpenDocument  vsUiShellOpenDocument,
      VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
      ITextControlManager textControlManager,
      IFrameFocusHelper frameFocusHelper,
      DocumentManager documentManager)
      : base(lifetime, projectModelSynchronizer, vsUiShellOpenDocument, vsDocumentManagerSynchronization, textControlManager, frameFocusHelper, documentManager)
    {
      // A failed cast leaves the field null, which EnablePreviewTab checks before calling it.
      myVSUiShellOpenDocument3 = vsUiShellOpenDocument as IVsUIShellOpenDocument3;
    }

    protected override void EnablePreviewTab()
    {
      if(myVSUiShellOpenDocument3 != null)
      {
        var reason = VSConstants.NewDocumentStateReason.Navigation;
        myVSUiShellOpenDocument3.SetNewDocumentState((uint) __VSNEWDOCUMENTSTATE.NDS_Provisional, ref reason);
      }
    }
  }
}
