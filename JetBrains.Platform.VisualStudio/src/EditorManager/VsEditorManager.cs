using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.IDE;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Properties;
using JetBrains.Threading;
using JetBrains.UI.Interop;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.resources;
using JetBrains.VsIntegration.WindowManagement;
using JetBrains.Interop.WinApi;
using JetBrains.Util.Special;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.TextControl;
using VsConstants = Microsoft.VisualStudio.VSConstants;

namespace JetBrains.VsIntegration.EditorManager
{
  [SolutionComponent]
  // NOTE: can not implement IVsRunningDocTableEvents, because if a custom editor (e.g., the reswriter) is active, it will not get the event, at least in VS2015. 
  public class VsEditorManager : JetBrains.IDE.EditorManager
  {
    /// <summary>
    /// Views tried in this order after the caller's preferred view, moving on only while OpenItem
    /// keeps returning E_FAIL.
    /// </summary>
    private static readonly FileView[] FallbackFileViews = new FileView[] {FileView.Code, FileView.TextView, FileView.Primary, FileView.UserChooseView};
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;

    private readonly IVsUIShellOpenDocument myVsUiShellOpenDocument;
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;
    private readonly ITextControlManager myTextControlManager;
    private readonly IFrameFocusHelper myFrameFocusHelper;
    private readonly DocumentManager myDocumentManager;

    public VsEditorManager([NotNull] Lifetime lifetime,
      [NotNull] ProjectModelSynchronizer projectModelSynchronizer,
      [NotNull] IVsUIShellOpenDocument vsUiShellOpenDocument,
      [NotNull] VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
      [NotNull] ITextControlManager textControlManager,
      [NotNull] IFrameFocusHelper frameFocusHelper, [NotNull] DocumentManager documentManager 
     )
    {
      myProjectModelSynchronizer = projectModelSynchronizer;
      myVsUiShellOpenDocument = vsUiShellOpenDocument;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      myTextControlManager = textControlManager;
      myFrameFocusHelper = frameFocusHelper;
      myDocumentManager = documentManager;
    }

    /// <summary>
    /// Runs doOnOpen inside UnguardedCallbacks.ExpectUnguardedCallback. When activate is false, it
    /// also wraps the call in myFrameFocusHelper.KeepCurrentFrame. The ret delegate supplied by
    /// GeneralUtil.Return carries doOnOpen's result out through both nested lambdas.
    /// </summary>
    private ITextControl ExpectCallbackAndKeepCurrentFrame(bool activate, Func<ITextControl> doOnOpen)
    {
      return GeneralUtil.Return<ITextControl>((Func<ITextControl, ITextControl> ret) =>
        myVsDocumentManagerSynchronization.UnguardedCallbacks.ExpectUnguardedCallback(() =>
          GeneralUtil.If(
            activate,
            () => ret(doOnOpen()),
            () => myFrameFocusHelper.KeepCurrentFrame(() => ret(doOnOpen()))))
      );
    }

    /// <summary>
    /// Maps a FileView to the shell's logical view GUID; any enum value not listed throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static Guid GetViewGuid(FileView view)
    {
      switch (view)
      {
        case FileView.Code:
          return VsConstants.LOGVIEWID_Code;
        case FileView.Debugging:
          return VsConstants.LOGVIEWID_Debugging;
        case FileView.Primary:
          return VsConstants.LOGVIEWID_Primary;
        case FileView.UserChooseView:
          return VsConstants.LOGVIEWID_UserChooseView;
        case FileView.TextView:
          return VsConstants.LOGVIEWID_TextView;
        case FileView.Designer:
          return VsConstants.LOGVIEWID_Designer;
        default:
          throw new ArgumentOutOfRangeException("view");
      }
    }

    /// <summary>
    /// Linear scan over every open text control for one whose document resolves back to this
    /// element through the document manager; returns null when none matches. An element with no
    /// solution is rejected with ArgumentException instead of returning null.
    /// </summary>
    [CanBeNull]
    private ITextControl TryFindTextControlForFile([NotNull] IProjectModelElement file)
    {
      if (file == null) throw new ArgumentNullException("file");

      var solution = file.GetSolution();
      if (solution == null)
        throw new ArgumentException("The project model element you gave us has gone astray.", "file");

      return myTextControlManager.TextControls.FirstOrDefault(tc => file.Equals(myDocumentManager.TryGetProjectFile(tc.Document)));
    }

    /// <summary>
    /// Looks for the file's text control in up to four rounds and stops at the first hit: as is,
    /// after showing the frame without activation, after showing it with activation, and after
    /// pumping one round of messages. Each step gives the shell another chance to create the editor
    /// the search needs. A null frame skips both show steps.
    /// </summary>
    [CanBeNull]
    private ITextControl TryFindTextControlForFileAdvanced([NotNull] IProjectModelElement file, [CanBeNull] JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame frame)
    {
      if (file == null) throw new ArgumentNullException("file");

      ITextControl ret = TryFindTextControlForFile(file);
      if (ret != null) return ret;

      if (frame.IsNotNull)
        frame.ShowNoActivate();

      ret = TryFindTextControlForFile(file);
      if (ret != null) return ret;

      if (frame.IsNotNull)
        frame.Show();

      ret = TryFindTextControlForFile(file);
      if (ret != null) return ret;

      JetDispatcher.PumpMessagesOnce();

      ret = TryFindTextControlForFile(file);
      if (ret != null) return ret;

      return null;
    }

    /// <summary>
    /// Opens a project item through its owning IVsProject, trying fileViewPrimary first and then
    /// FallbackFileViews, and then looks up the resulting text control.
    /// </summary>
    [CanBeNull]
    private ITextControl CreateTextControlForFile([NotNull] IProjectItem file, FileView fileViewPrimary, bool activate, TabOptions tabOptions)
    {
      if (file == null) throw new ArgumentNullException("file");

      Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame resultingFrame = null;
      try
      {
        var hierarchyItem = myProjectModelSynchronizer.TryGetHierarchyItemByProjectItem(file, true);

        var vsProject = hierarchyItem != null ? (IVsProject)hierarchyItem.Hierarchy : null;
        // An item without a hierarchy item cannot be opened this way; the exception is handled by
        // CreateTextControlForFile_OnException below.
        if (vsProject == null)
          throw new InvalidOperationException(string.Format(SR.Editor_FileOpenFail_NoProject, file.Location.QuoteIfNeeded()));

        if (OpenInProvisionTab(tabOptions))
          EnablePreviewTab();

        // Example: a primary of Designer gives Designer, Code, TextView, Primary, UserChooseView;
        // a primary of Code means Code is simply tried twice.
        var fileViews = new[] {fileViewPrimary}.Concat(FallbackFileViews);
    
        var logicalViews = fileViews.Select(view => GetViewGuid(view));

        var hr = HResults.E_UNEXPECTED;
        foreach (var logicalView in logicalViews)
        {
          var viewGuid = logicalView;
          hr = (HResults)vsProject.OpenItem((uint)hierarchyItem.ItemId, ref viewGuid, Consts.DOCDATAEXISTING_UNKNOWN, out resultingFrame);
          // Only E_FAIL moves on to the next view. Success or any other failure code ends the
          // loop, and that hr is what Assert checks. If every view returns E_FAIL, the last E_FAIL
          // is asserted.
          if (hr != HResults.E_FAIL)
          {
            break;
          }
        }
        hr.Assert(String.Format(SR.Editor_FileOpenFail_Generic, file.Location.QuoteIfNeeded()));
      }
      catch(Exception ex)
      {
        // The handler does not rethrow, so execution falls through to the lookup with whatever
        // frame was obtained, possibly none.
        CreateTextControlForFile_OnException(ex, file.Location);
      }
      // Wraps the raw frame, which stays null if OpenItem never set it, in the shim so the lookup
      // can show it.
      var textControl = TryFindTextControlForFileAdvanced(file, new JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame {Raw = resultingFrame});

      return textControl;
    }

    /// <summary>
    /// Hook called before opening whenever OpenInProvisionTab is true; it does nothing here, so
    /// preview tab behavior needs a subclass override.
    /// </summary>
    protected virtual void EnablePreviewTab()
    {
      
    }

    /// <summary>
    /// Opens a file by path through OpenDocumentViaProject, maps the returned hierarchy item back
    /// to a project file and looks up its text control. Returns null when no hierarchy comes back,
    /// when the item is not an IProjectFile, or when opening throws.
    /// </summary>
    [CanBeNull]
    private ITextControl CreateTextControlForFile([NotNull] FileSystemPath fileName, TabOptions tabOptions)
    {
      if (fileName == null) throw new ArgumentNullException("fileName");

      try
      {
        if (OpenInProvisionTab(tabOptions))
          EnablePreviewTab();

        Guid logicalView = new Guid();
        Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame frame;
        Microsoft.VisualStudio.OLE.Interop.IServiceProvider vsSp;
        IVsUIHierarchy hierarchy;
        uint itemid;

        myVsUiShellOpenDocument.OpenDocumentViaProject(fileName.FullPath, ref logicalView, out vsSp, out hierarchy, out itemid, out frame).Assert(string.Format("Coult not open the document {0} via its project.", fileName.QuoteIfNeeded()));
        if (hierarchy == null) return null;
        var vsHierarchyItem = new VsHierarchyItem(hierarchy, (VSITEMID) itemid);
        var projectFile = myProjectModelSynchronizer.TryGetProjectItemByHierarchyItem(vsHierarchyItem, false) as IProjectFile;

        if (projectFile == null) return null;
        return TryFindTextControlForFileAdvanced(projectFile, new JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame {Raw = frame});
      }
      catch(Exception ex)
      {
        CreateTextControlForFile_OnException(ex, fileName);
        return null;
      }
    }

    /// <summary>
    /// Virtual so a subclass can change the preview tab decision; here only TabOptions.ProvisionTab
    /// qualifies.
    /// </summary>
    protected virtual bool OpenInProvisionTab(TabOptions tabOptions)
    {
      return tabOptions == TabOptions.ProvisionTab;
    }

    /// <summary>
    /// Classifies an open failure by scanning ex and its InnerException chain, taking the innermost
    /// exception of each type it checks. An SEHException anywhere in the chain is dropped.
    /// Otherwise an IOException is shown to the user. A COMException is shown only for the two
    /// listed error codes and otherwise goes unreported, and anything else is logged.
    /// </summary>
    private void CreateTextControlForFile_OnException([NotNull] Exception ex,[NotNull] FileSystemPath filename)
    {
      if (ex == null) throw new ArgumentNullException("ex");
      if (filename == null) throw new ArgumentNullException("filename");
      // The child function yields the inner exception, so the list runs from ex to its innermost
      // exception, possibly with a trailing null that OfType skips; LastOrDefault therefore picks
      // the innermost match.
      var exs = CollectionUtil.EnumerateRecursivelyDfs(ex, exA => (exA != null) ? new Exception[] {exA.InnerException} : new Exception[0]).ToList();

      var sehExStr = exs.OfType<SEHException>().LastOrDefault();
      if (sehExStr != null)
      {
        Logger.DropException(ex);
      }
      else
      {
        Action<Exception> report = exA => ReportUserRelatedError(exA, string.Format(SR.Editor_FileOpenFail_Generic, filename.QuoteIfNeeded()), SR.Editor_OpenForEditing);

        var ioex = exs.OfType<IOException>().LastOrDefault();
        if (ioex != null)
        {
          report(ioex);
        }
        else
        {
          var comex = exs.OfType<COMException>().LastOrDefault();
          if (comex != null)
          {
            if (comex.ErrorCode == -2147221492) // Invalid syntax in a ProjectItemPath
            {
              report(comex);
            }
            else if (comex.ErrorCode == -2147467259) // "Invalid Argument" --> probably "the file could not be loaded"
              report(ex);
          }
          else
            Logger.LogException(ex);
        }
      }
    }

    /// <summary>
    /// True when the control's document resolves to the same project file.
    /// </summary>
    private bool IsTextControlForFile([NotNull] ITextControl control, [NotNull] IProjectFile file)
    {
      if (control == null) throw new ArgumentNullException("control");
      if (file == null) throw new ArgumentNullException("file");

      return file.Equals(myDocumentManager.TryGetProjectFile(control.Document));
    }

    /// <summary>
    /// Produces a message box (Error) in the proper format ("BaseMessage\n\nMoreSpecificMessageFromExc"). <paramref name="ex"/> is logged silently using <see cref="Logger.LogExceptionSilently"/>.
    /// </summary>
    /// <param name="ex">The exception with the more specific message. The message appears in "MoreSpecificMessageFromExc".</param>
    /// <param name="sBaseMessage">The base message.</param>
    /// <param name="sCaption">For the caption of the message box.</param>
    private void ReportUserRelatedError([NotNull] Exception ex, [NotNull] string sBaseMessage, [NotNull] string sCaption)
    {
      if (ex == null) throw new ArgumentNullException("ex");
      if (sBaseMessage == null) throw new ArgumentNullException("sBaseMessage");
      if (sCaption == null) throw new ArgumentNullException("sCaption");

      Logger.LogExceptionSilently(ex);
      MessageBox.ShowError(sBaseMessage + "\n\n" + ExceptionRenderer.RenderException(ex).Message, sCaption);
    }

    /// <summary>
    /// Closes through the VS frame kept in the window frame's bag under VsWindowFrameKey, saving it
    /// if dirty; a control without such a frame is left open.
    /// </summary>
    public override void CloseTextControl(ITextControl textControl)
    {
      var altFrame = textControl.Window.Frame.Bag.TryGet<JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame>(VsWindowFrameManager.VsWindowFrameKey);
      if (altFrame.IsNotNull)
        altFrame.CloseFrame(FRAMECLOSE.SaveIfDirty);
    }

    /// <summary>
    /// Uses the same linear search, so it also throws for an element without a solution.
    /// </summary>
    public override bool IsOpenedInTextControl(IProjectFile file)
    {
      return TryFindTextControlForFile(file) != null;
    }

    /// <remarks>
    /// <para>The document is opened in the primary view, which usually opens the document in a native editor.</para>
    /// <para>
    /// Not guarded by ReSharper Barriers. Corresponding locks must be taken during the operation.
    /// </para>
    /// </remarks>
    [GuardAttribute(Rgc.Guarded)]
    public override ITextControl OpenFile([NotNull] FileSystemPath fileName, bool activate, TabOptions tabOptions)
    {
      if (fileName == null) throw new ArgumentNullException("fileName");

      // No already open control is reused directly here: CreateTextControlForFile asks the shell
      // to open the path and then searches for the control.
      Func<ITextControl> doOnOpen = () =>
                                    {
                                      var textControl = CreateTextControlForFile(fileName, tabOptions);
                                      if (textControl == null) return null;

                                      textControl.Window.ShowOrFocus(activate);
                                      return textControl;
                                    };

      return ExpectCallbackAndKeepCurrentFrame(activate, doOnOpen);
    }

    /// <summary>
    /// Opens the file using the <see cref="FileView.TextView"/> view.
    /// </summary>
    /// <param name="projectFile">The file to be opened.</param>
    /// <param name="activate">Whether the file should be activated after opening.</param>
    [CanBeNull]
    [GuardAttribute(Rgc.Guarded)]
    public override ITextControl OpenProjectFile([NotNull] IProjectFile projectFile, bool activate, TabOptions tabOptions = TabOptions.NormalTab)
    {
      // Passes FileView.TextView as the preferred view.
      return OpenProjectFile(projectFile, activate, FileView.TextView, tabOptions);
    }

    /// <remarks>
    /// <para>The document is opened in the given view. This also happens if the <paramref name="fileViewPrimary"/> is <see cref="FileView.Primary"/>.</para>
    /// <para>
    /// Opens the given project file in the IDE. The method tries to find the file's project item (<see cref="IProjectFile.GetSubItem(Guid)"/>) with <see cref="ProjectItemGuids.TextView"/>. 
    /// If the TextView subitem is returned, it is used to open a text document using the <see cref="VsConstants.LOGVIEWID_TextView"/> view type via <see cref="IVsProject2.OpenItem"/>.
    /// If the subitem (or the TextView subitem) is missing, the given file (or its physical file) is opened using NS interfaces.
    /// </para>
    /// </remarks>
    [GuardAttribute(Rgc.Guarded)]
    public override ITextControl OpenProjectFile([NotNull] IProjectFile projectFile, bool activate, FileView fileViewPrimary, TabOptions tabOptions = TabOptions.NormalTab)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");

      // Hidden files are opened by path and always in the provision tab, ignoring both tabOptions
      // and fileViewPrimary.
      if (projectFile.GetProperties().IsHidden)
      {
        return OpenFile(projectFile.Location, activate, TabOptions.ProvisionTab);
      }

      Func<ITextControl> doOnOpen = () =>
        {
          // Fast path: the last focused control already shows this file.
          var textControl = myTextControlManager.LastFocusedTextControl.Value;
          if (textControl != null && IsTextControlForFile(textControl, projectFile))
          {
            textControl.Window.ShowOrFocus(activate);
            return textControl;
          }

          // Next comes any open control for the file; only if none exists is the shell asked to
          // open it.
          textControl = TryFindTextControlForFile(projectFile) ??
                        CreateTextControlForFile(projectFile, fileViewPrimary, activate, tabOptions);
          if (textControl != null)
            textControl.Window.ShowOrFocus(activate);
          return textControl;
        };

      var ret = ExpectCallbackAndKeepCurrentFrame(activate, doOnOpen);

      return ret;
    }

    public override ITextControl TryGetTextControl(IProjectFile file)
    {
      return TryFindTextControlForFile(file);
    }
  }
}
