using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Shim.Shell
{
  /// <summary>
  /// Provides read-only access to a
  /// <c>Microsoft.VisualStudio.Shell.Interop.IVsRunningDocumentTable</c>
  /// object.
  /// </summary>
  public struct IVsRunningDocumentTable
  {
    /// <summary>
    /// Wrapper with a null Raw, for callers that need a placeholder. Any call through RawNotNull on
    /// it throws NullReferenceException.
    /// </summary>
    public static readonly IVsRunningDocumentTable Null = new IVsRunningDocumentTable();

    /// <summary>Gets the raw COM interface this wrapper object is wrapping.</summary>
    [CanBeNull]
    public readonly global::Microsoft.VisualStudio.Shell.Interop.IVsRunningDocumentTable Raw;

    /// <exception cref = "ArgumentNullException"><paramref name = "raw"/> is Nothing.</exception>
    public IVsRunningDocumentTable([NotNull] global::Microsoft.VisualStudio.Shell.Interop.IVsRunningDocumentTable raw)
    {
      // The constructor rejects null, but Null and default instances bypass it, so the methods
      // guard through RawNotNull.
      if (raw == null) throw new ArgumentNullException("raw");
      Raw = raw;
    }

    /// <summary>
    /// Gets a value indicating whether the underlying interface reference is not Nothing.
    /// </summary>
    /// <returns>
    /// <c>True</c> if the underlying interface is not Nothing.
    /// </returns>
    public bool IsNotNull
    {
      get { return Raw != null; }
    }

    /// <summary>
    /// Gets a value indicating whether the underlying interface reference is Nothing.
    /// </summary>
    /// <returns>
    /// <c>True</c> if the underlying interface is Nothing.
    /// </returns>
    public bool IsNull
    {
      get { return Raw == null; }
    }

    /// <summary>
    /// Gets the underlying reference and asserts that the reference is not Nothing.
    /// </summary>
    /// <exception cref="NullReferenceException">The underlying interface is Nothing.</exception>
    [NotNull]
    public global::Microsoft.VisualStudio.Shell.Interop.IVsRunningDocumentTable RawNotNull
    {
      get
      {
        if (Raw == null) throw new NullReferenceException(string.Format("The raw {0} interface is Null.", GetType().Name));
        return Raw;
      }
    }

    /// <summary>
    /// Asserts that the underlying interface reference is not Nothing.
    /// </summary>
    /// <exception cref="NullReferenceException">The underlying interface is Nothing.</exception>
    public void AssertNotNull()
    {
      if (Raw == null) throw new NullReferenceException(string.Format("The raw {0} interface is Null.", GetType().Name));
    }

    /// <summary>
    /// Returns the <c>IVsHierarchy</c> and item identifier for a specified
    /// running document, and locks the document's entry in the Running Document Table.
    /// with the specified attributes.
    /// </summary>
    /// <param name="dwRDTLockType">
    /// A <see cref = "VSRDTFLAGS"/> representing the type of lock on the document.
    /// </param>
    /// <param name="pszMkDocument">
    /// A <see cref="string"/> representing the path of the document to look up.
    /// </param>
    /// <remarks>
    /// <para>Does not get <see cref="IVsHierarchy"/> but rather <see cref="IVsProject"/>? Might seem odd.
    /// One explanation is that a project system may implement IVsHierarchy,
    /// IVsUIHierarchy, and IVsProject for the same object. The IVsRunningDocumentTable
    /// object requires the IVsHierarchy interface. A shell client might require
    /// one or more of the other interfaces. In some cases, the IVsRunningDocumentTable.FindAndLockDocument
    /// implementation might query the three interfaces in this way:</para>
    /// <para>
    /// hierarchy = pVsProject as IVsHierarchy;
    ///	uiHierarchy = pVsProject as IVsUIHierarchy;
    ///	project = pVsProject as IVsProject;
    ///	</para>
    /// <para>If the project system implements only IVsProject, the only interface
    /// available to IVsRunningDocumentTable is the indicated IVsProject pointer.
    /// The IVsRunningDocumentTable object can use the IVsProject methods to request
    /// both an item ID and an IVsHierarchy pointer.</para>
    /// </remarks>
    /// <exception cref="VsException">Failed.</exception>
    [NotNull]
    public JetTuple<VsHierarchyItem, VSCOOKIE> FindAndLockDocument(
      VSRDTFLAGS dwRDTLockType,
      [NotNull] string pszMkDocument)
    {
      // On success the document's entry stays locked with dwRDTLockType. The returned cookie must
      // be passed to UnlockDocument to release that lock.
      if (pszMkDocument == null) throw new ArgumentNullException("pszMkDocument");
      global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy pHier;
      uint pitemid;
      IntPtr ppunkDocData;
      uint pdwCookie;
      RawNotNull.FindAndLockDocument((uint) dwRDTLockType,
                                     pszMkDocument, out pHier,
                                     out pitemid, out ppunkDocData, out pdwCookie).AssertSucceeded();
      // Only the hierarchy item and cookie are returned. The doc data reference handed out by the
      // call is released at once so it is not held.
      if (ppunkDocData != IntPtr.Zero) Marshal.Release(ppunkDocData);
      return JetTuple.Of(new VsHierarchyItem(pHier, (VSITEMID) pitemid), (VSCOOKIE) pdwCookie);
    }

    /// <param name="docdata">
    /// [out] When implementing IVsRunningDocumentTable.FindAndLockDocument,
    /// the project system returns an IUnknown interface pointer representing
    /// the document data object for this document in ppunkDocData.
    /// <para>This parameter can be Nothing.</para>
    /// </param>
    /// <exception cref="VsException">Failed.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="pszMkDocument"/> is Nothing.</exception>
    [NotNull]
    public void FindAndLockDocument(
      VSRDTFLAGS dwRDTLockType,
      [NotNull] string pszMkDocument,
      [NotNull] out VsHierarchyItem hitem,
      [CanBeNull] out object docdata,
      out VSCOOKIE doccookie)
    {
      if (pszMkDocument == null) throw new ArgumentNullException("pszMkDocument");
      global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy pHier;
      uint pitemid;
      IntPtr ppunkDocData;   // Returned as IUnknown
      uint pdwCookie;
      RawNotNull.FindAndLockDocument((uint) dwRDTLockType, pszMkDocument, out pHier, out pitemid,
                                     out ppunkDocData, out pdwCookie).AssertSucceeded();
      // The doc data pointer may be zero. In that case docdata is null and there is no reference
      // to release.
      if (ppunkDocData != IntPtr.Zero)
        try
        {
          // The runtime callable wrapper adds its own reference, so the raw reference from the
          // call is released in finally even when the conversion throws.
          docdata = Marshal.GetObjectForIUnknown(ppunkDocData);
        }
        finally
        {
          Marshal.Release(ppunkDocData);
        }
      else
        docdata = null;
      // The lock taken by the call is not released here. The caller owns doccookie and must unlock
      // it.
      hitem = new VsHierarchyItem(pHier, (VSITEMID) pitemid);
      doccookie = (VSCOOKIE) pdwCookie;
    }

    [CanBeNull]
    public VsHierarchyItem FindAndLockDocument_TryGetHierarchyItemByMoniker([NotNull] string moniker)
    {
      if (moniker == null) throw new ArgumentNullException("moniker");
      global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy pHier;
      uint pitemid;
      IntPtr ppunkDocData;
      uint pdwCookie;
      // Lock type zero is passed, so this lookup only finds the document. A document that is not
      // in the table shows up as a failing HRESULT, which throws, rather than as a null result.
      RawNotNull.FindAndLockDocument((uint) 0, moniker, out pHier, out pitemid, out ppunkDocData,
                                     out pdwCookie).AssertSucceeded();
      // The doc data reference is only released when the call returned one.
      if (ppunkDocData != IntPtr.Zero) Marshal.Release(ppunkDocData);
      // A document registered without a hierarchy gives null rather than a hierarchy item.
      if (pHier == null) return null;
      return new VsHierarchyItem(pHier, (VSITEMID) pitemid);
    }

    /// <summary>Looks up an entry in the Running Document Table (RDT),
    /// locks that entry with the specified attributes and returns a reference
    /// to that IVsHierarchy and the document's item identifier. If the document
    /// is not found, this method adds the document to the RDT, also specifying
    /// the attributes with which to lock the entry. This method also returns information
    /// concerning whether the file info was synchronized with the hierarchy item.</summary>
    /// <remarks>Use this to lock a document and get access to its hierarchy
    /// and item IDs using a file path moniker that already may be loaded in the
    /// Running Document Table (RDT). This is a convenient combination of FindAndLockDocument
    /// and RegisterAndLockDocument. Call this method to ensure that the document
    /// is registered and locked in the RDT no matter what, and to obtain document-specific
    /// information about the file in question.
    ///
    /// <para>This method differs from FindAndLockDocument in that it always ensures
    /// that the file is loaded. This method can "slave" a lock from one process onto
    /// another already existing lock rather than always calling into the environment
    /// to ensure that the lock is configured properly. The call to this method immediately
    /// ensures that the file indicated by pszMkDocument is registered and locked in
    /// the RDT in the case where no other process currently has a handle on the document.</para>
    ///
    /// <para>In previous versions of the Visual Studio SDK, this method was named IVsSolution::FindOrCreateDocumentAndLock.</para></remarks>
    ///
    /// <param name="dwRDTLockType">[in] A <see cref="VSRDTFLAGS"/> value representing the type of lock to be placed on the
    /// document in the Running Document Table (RDT). The RDT may contain a lock that does not contain an associated document.
    /// This is used for monikers that do not represent documents. To enforce a find operation, perform an FindAndLockDocument
    /// call passing in the appropriate parameters or use the <see cref="VSRDTFLAGS.Nil">RDT_NoLock</see> flag.
    /// </param>
    ///
    /// <param name="pszMkDocument">[in] Path of the document to find or add.
    /// </param>
    ///
    /// <param name="hitemPreferred">[in] The hierarchy item to register if
    /// this indicated hierarchy and item pair are not already registered.
    /// <para/>
    /// If you pass a valid <paramref name="hitemPreferred"/> and one is not already registered
    /// for that document, you will register and lock the current hierarchy item pair in the RDT.
    /// </param>
    /// <param name="hitemActual">[out] Pointer to the <see cref="VsHierarchyItem"/> that was indexed or newly added to the Running Document Table (RDT).
    /// The item may not be the one passed in if <paramref name="pszMkDocument"/> already
    /// exists in the RDT. If <paramref name="pszMkDocument"/> does not exist in the RDT yet,
    /// the passed in IVsHierarchy and item identifier are used.</param>
    /// <param name="docdata">[out] When implementing <see cref="IVsRunningDocumentTable.FindOrRegisterAndLockDocument"/>,
    /// the project system returns an IUnknown interface pointer representing the document data object for
    /// this document. This parameter can be null, but the project system
    /// should always pass the reference.</param>
    /// <param name="doccookie">[out] Pointer to a variable that receives the cookie identifying this document
    /// in the Running Document Table.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pszMkDocument"/> is Nothing.</exception>
    /// <exception cref="VsException">Failed.</exception>
    [NotNull]
    public void FindOrRegisterAndLockDocument(
      VSRDTFLAGS dwRDTLockType,
      [NotNull] string pszMkDocument,
      VsHierarchyItem hitemPreferred,
      [NotNull] out VsHierarchyItem hitemActual, [CanBeNull] out object docdata, out VSCOOKIE doccookie)
    {
      // This call needs IVsRunningDocumentTable2. The explicit cast throws InvalidCastException if
      // the object does not implement it.
      if (pszMkDocument == null) throw new ArgumentNullException("pszMkDocument");
      global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy pHierActual;   // Not Nothing
      uint pitemidActual;
      IntPtr ppunkDocData;
      uint pdwCookie;
      ((global::Microsoft.VisualStudio.Shell.Interop.IVsRunningDocumentTable2) RawNotNull)
        .FindOrRegisterAndLockDocument(
        (uint) dwRDTLockType,
        pszMkDocument,
        hitemPreferred.Hierarchy,
        (uint) (VSITEMID) hitemPreferred.ItemId,
        IntPtr.Zero, out pHierActual, out pitemidActual, out ppunkDocData, out pdwCookie).AssertSucceeded();
      // Same ownership rule as FindAndLockDocument: the wrapper takes its own reference, and the
      // raw one is released in finally.
      if (ppunkDocData != IntPtr.Zero)
        try
        {
          docdata = Marshal.GetObjectForIUnknown(ppunkDocData);
        }
        finally
        {
          Marshal.Release(ppunkDocData);
        }
      else
        docdata = null;
      // This may differ from hitemPreferred when the moniker was already registered under another
      // hierarchy.
      hitemActual = new VsHierarchyItem(pHierActual, (VSITEMID) pitemidActual);
      doccookie = (VSCOOKIE) pdwCookie;
    }

    /// <summary>Gets the document data, item identifier, and hierarchy object.
    /// <para/>
    /// Call this method to retrieve file information about a document that
    /// has been loaded into the Running Document Table. It returns
    /// basic information about a file that has been loaded into the environment
    /// as well as file specific information about the given document if it
    /// is open.
    /// </summary>
    /// <remarks>
    /// <para><see cref="IVsWindowFrame"/> can be queried from <paramref name="pDocData"/> if it is not null.</para>
    /// <para><see cref="IVsTextLines"/>.GetAnchorSpan can be queried from <paramref name="pDocData"/> if it is not null.</para>
    /// <para>Previous versions of the Visual Studio SDK named this method IVsSolution::GetDocInfo.</para>
    /// </remarks>
    /// <param name="docCookie">[in] The cookie identifying this document in the Running Document Table.</param>
    /// <param name="pgrfRDTFlags">[out] Receives the <see cref="VSRDTFLAGS"/> of the running document.</param>
    /// <param name="pdwReadLocks">[out] Pointer to a variable that receives the read lock count for this document.</param>
    /// <param name="pdwEditLocks">[out] Pointer to creceives the edit lock count for this document.</param>
    /// <param name="pbstrMkDocument">[out] Pointer to receives the path of the specified document.</param>
    /// <param name="hitem">[out] Pointer to receives the <see cref="VsHierarchyItem"/>, if the document is contained in a project.
    /// <para/>
    /// <para>This value can be <see langword="Nothing"/>.</para></param>
    /// <param name="pDocData">[out] Pointer to receives the <see cref="IUnknown"/> document data object for this document.</param>
    /// <exception cref="InvalidOperationException"><paramref name="pbstrMkDocument"/> is Nothing or pDocData is Nothing.</exception>
    /// <exception cref="VsException">Failed.</exception>
    public void GetDocumentInfo(
      VSCOOKIE docCookie,
      out VSRDTFLAGS pgrfRDTFlags, out uint pdwReadLocks, out uint pdwEditLocks,
      [NotNull] out string pbstrMkDocument,
      [CanBeNull] out VsHierarchyItem hitem,
      out object pDocData)
    {
      uint pgrfRDTFlagsValue;
      global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy ppHier;
      uint pitemid;
      IntPtr ppunkDocData;
      // The doc data must be present. A zero pointer throws before pDocData is assigned, so no
      // half-filled result escapes.
      RawNotNull.GetDocumentInfo((uint) docCookie, out pgrfRDTFlagsValue, out pdwReadLocks, out pdwEditLocks, out pbstrMkDocument,
                                 out ppHier, out pitemid, out ppunkDocData).AssertSucceeded();
      if (ppunkDocData == IntPtr.Zero)
        throw new InvalidOperationException(string.Format("Failed to get the Unknown Doc Data object."));
      try
      {
        pDocData = Marshal.GetObjectForIUnknown(ppunkDocData);
      }
      finally
      {
        Marshal.Release(ppunkDocData);
      }
      // Checked after the doc data is released, so this throw does not leak the COM reference.
      if (pbstrMkDocument == null) throw new InvalidOperationException(string.Format("Failed to get the document moniker."));
      pgrfRDTFlags = (VSRDTFLAGS) pgrfRDTFlagsValue;
      // Documents not contained in a project have no hierarchy. For them hitem is null instead of
      // an item with a null hierarchy.
      hitem = ppHier != null ? new VsHierarchyItem(ppHier, (VSITEMID) pitemid) : null;
    }

    /// <exception cref="InvalidOperationException">The document moniker or doc data could not be obtained.</exception>
    /// <exception cref="VsException">Failed.</exception>
    [NotNull]
    public object GetDocumentInfo_DocData(VSCOOKIE docCookie)
    {
      // An invalid cookie is rejected before any COM call.
      docCookie.AssertValid();
      VSRDTFLAGS pgrfRDTFlags;
      uint pdwReadLocks;
      string pbstrMkDocument;
      VsHierarchyItem hitem;
      object pDocData;
      GetDocumentInfo(docCookie, out pgrfRDTFlags, out pdwReadLocks, out pdwReadLocks, out pbstrMkDocument, out hitem,
                      out pDocData);
      return pDocData;
    }

    /// <exception cref="InvalidOperationException">The document moniker or doc data could not be obtained,
    /// or the document does not have an associated hierarchy item.</exception>
    /// <exception cref="VsException">Failed.</exception>
    [NotNull]
    public VsHierarchyItem GetDocumentInfo_HierarchyItem(VSCOOKIE docCookie)
    {
      docCookie.AssertValid();
      VSRDTFLAGS pgrfRDTFlags;
      uint pdwReadLocks;
      string pbstrMkDocument;
      VsHierarchyItem hitem;
      object pDocData;
      GetDocumentInfo(docCookie, out pgrfRDTFlags, out pdwReadLocks, out pdwReadLocks, out pbstrMkDocument, out hitem,
                      out pDocData);
      // GetDocumentInfo allows a null hierarchy item, but this accessor promises a non-null item,
      // so documents outside projects throw here.
      if (hitem == null) throw new InvalidOperationException(string.Format("This document does not have an associated hierarchy item."));
      return hitem;
    }

    /// <exception cref="VsException">Failed.</exception>
    [NotNull]
    public IEnumerable<VSCOOKIE> GetRunningDocumentsEnum()
    {
      // This is an iterator, so nothing, including RawNotNull and the enumerator call, runs until
      // the first MoveNext.
      global::Microsoft.VisualStudio.Shell.Interop.IEnumRunningDocuments doctable;
      RawNotNull.GetRunningDocumentsEnum(out doctable).AssertSucceeded();
      // Fetches one cookie per Next call, so each yield corresponds to exactly one entry in the
      // one-element buffer.
      const uint requestedDocCount = 1;
      var cookies = new uint[1];
      while (true)
      {
        uint fetchedDocCount;
        var result = (HResults) doctable.Next(requestedDocCount, cookies, out fetchedDocCount);
        // Only S_OK yields a cookie. S_FALSE means the end of the sequence. Any other result is
        // passed to Assert before the loop stops.
        if (result == HResults.S_OK)
        {
          yield return (VSCOOKIE) cookies[0];
        }
        else
        {
          result.Assert();
          break;
        }
      }
    }

    /// <exception cref="ArgumentNullException"><paramref name="hitem"/> is Nothing.</exception>
    /// <exception cref="ArgumentException"><paramref name="docCookie"/> is invalid.</exception>
    public void SaveDocuments(
      VSRDTSAVEOPTIONS grfSaveOpts, [NotNull] VsHierarchyItem hitem,
      VSCOOKIE docCookie)
    {
      if (hitem == null) throw new ArgumentNullException("hitem");
      // The invalid cookie is rejected here rather than being passed to the COM call.
      if (docCookie == VSCOOKIE.Invalid) throw new ArgumentException("The document cookie is not valid.", "docCookie");
      RawNotNull.SaveDocuments((uint) grfSaveOpts, hitem.Hierarchy, (uint) (VSITEMID) hitem.ItemId, (uint) docCookie).AssertSucceeded();
    }

    /// <exception cref="NullReferenceException">The underlying interface is Nothing.</exception>
    /// <exception cref="VsException">Failed.</exception>
    public void UnlockDocument(VSRDTFLAGS flags, VSCOOKIE dwCookie)
    {
      // This must be paired with the cookie and a lock type from an earlier FindAndLock or
      // FindOrRegisterAndLock call, or the document's lock count goes out of step.
      RawNotNull.UnlockDocument((uint) flags, (uint) dwCookie).AssertSucceeded();
    }

    /// <exception cref="VsException">Failed.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="pSink"/> is Nothing.</exception>
    [NotNull]
    internal IDisposable AdviseRunningDocTableEventsInternal(
      [NotNull] global::Microsoft.VisualStudio.Shell.Interop.IVsRunningDocTableEvents pSink)
    {
      if (pSink == null) throw new ArgumentNullException("pSink");
      global::Microsoft.VisualStudio.Shell.Interop.IVsRunningDocumentTable raw = RawNotNull;
      // Shared by both lambdas. The advise lambda stores the cookie and the unadvise lambda reads
      // it, so the dispose step unadvises the subscription that was actually made.
      var cookie = (uint) 0;
      // Advise runs when the bracket is created and unadvise runs on dispose. The bracket is
      // single-threaded and finalizable. Failing HRESULTs in either step throw.
      return Disposable.CreateBracket_FinalizableSingleThreaded("IVsRunningDocTableEvents",
                                                                () => raw.AdviseRunningDocTableEvents(pSink, out cookie).AssertSucceeded(),
                                                                () => raw.UnadviseRunningDocTableEvents(cookie).AssertSucceeded());
    }
  }
}
