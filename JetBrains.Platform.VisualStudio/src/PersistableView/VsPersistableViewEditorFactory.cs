using System;
using System.Diagnostics;
using JetBrains.UI.PersistableDocument;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.VsIntegration.PersistableView
{
  /// <summary>
  /// Editor factory that adopts an existing persistable view as both the doc data and the doc view,
  /// and refuses any other document.
  /// </summary>
  public abstract class VsPersistableViewEditorFactory : IVsEditorFactory
  {
    /// <summary>
    /// Nothing is held between calls, so closing has nothing to release.
    /// </summary>
    int IVsEditorFactory.Close()
    {
      return VSConstants.S_OK;
    }

    int IVsEditorFactory.CreateEditorInstance
    (uint grfCreateDoc // Flags defined in CreateEditorFlags enumeration.
    , string pszMkDocument // Moniker for document being created.
    , string pszPhysicalView // Name of physical view being created; views are defined in the .VSDLGRES.H file.
    , IVsHierarchy pvHier // Pointer to the IVsHierarchy interface for the hierarchy.
    , uint itemid // ID of the item requesting the editor.
    , IntPtr punkDocDataExisting // Pointer to IUnknown interface of the doc data object that already exists in the Running Document Table for this document, if the document is opened.
    , out IntPtr ppunkDocView // Pointer to IUnknown interface of DocView object, if successful.
    , out IntPtr ppunkDocData // Pointer to IUnknown interface of DocData object initialized to the specified document
    , out string pbstrEditorCaption // string with caption information, such as "[Readonly]" or "[Checked out]", that the environment appends to the document name to identify the editor instance in the document window's caption and the Window menu item for the open document.
    , out Guid pguidCmdUI // GUID value of the user interface that must be in effect
    , out int pgrfCDW // Pointer to a bit array of CreateDocumentWindowFlags values passed back by the call to IVsEditorFactory.CreateEditorInstance() indicating how the document window will be created.
    )
    {
      try
      {
        // The existing doc data must be a persistable view. If it is a null pointer or some other
        // object, the cast yields null and the format is reported as unsupported.
        var persistableView = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(punkDocDataExisting) as IPersistableView;
        if (persistableView == null)
        {
          ppunkDocView = IntPtr.Zero;
          ppunkDocData = IntPtr.Zero;
          pbstrEditorCaption = null;
          pguidCmdUI = default(Guid);
          pgrfCDW = 0;
          return VSConstants.VS_E_UNSUPPORTEDFORMAT;  // We don't know what to do with non-TC documents here.
        }

        // A view that already has a window frame is refused. Only a view whose frame is still
        // being created by this open request can be adopted.
        if (persistableView.WindowFrame != null)
        {
          ppunkDocView = IntPtr.Zero;
          ppunkDocData = IntPtr.Zero;
          pbstrEditorCaption = null;
          pguidCmdUI = default(Guid);
          pgrfCDW = 0;
          return VSConstants.VS_E_INCOMPATIBLEDOCDATA;  // We didn't ask to open the window, yet it was opened.
        }

        // The same IUnknown serves as doc data and doc view, so the pane that owns the document is
        // also its editor window.
        System.Runtime.InteropServices.Marshal.AddRef(punkDocDataExisting);
        ppunkDocData = punkDocDataExisting;
        System.Runtime.InteropServices.Marshal.AddRef(punkDocDataExisting);
        ppunkDocView = punkDocDataExisting;
        pbstrEditorCaption = string.Empty;
        pguidCmdUI = Guid.Empty;
        pgrfCDW = 0;
        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex);
        ppunkDocView = IntPtr.Zero;
        ppunkDocData = IntPtr.Zero;
        pbstrEditorCaption = null;
        pguidCmdUI = default(Guid);
        pgrfCDW = 0;
        return VSConstants.E_FAIL;
      }
    }

    int IVsEditorFactory.MapLogicalView
    (ref Guid rguidLogicalView // Logical view ID whose physical implementation is being determined; view IDs are defined in the .VSDLGRES.H header file.
    , out string pbstrPhysicalView // String name of the physical view that corresponds to the logical view specified by rguidLogicalView.
      // A logical view encapsulates a specific aspect of editor functionality;
      // a physical view is one possible implementation of that functionality.
    )
    {
      // A null physical view means the primary view, which is the only view this factory provides.
      pbstrPhysicalView = null; // We are opening this
      return VSConstants.S_OK;
    }

    int IVsEditorFactory.SetSite
    (IOleServiceProvider psp // Pointer to an IOleServiceProvider interface.
    )
    {
      Debug.Assert(psp != null);
      return VSConstants.S_OK;
    }
  }
}
