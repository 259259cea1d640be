/*
 * Keeps a two-way map between VSCOOKIE values and project files, and answers lookups against the
 * running document table. A cookie and a project file can each be looked up from the other; the
 * two TryMap methods take the mySync lock and return null or VSCOOKIE.Invalid when no entry
 * exists. For a text buffer, the moniker stored in its user data is looked up in the table to get
 * a cookie. For a cookie, the table's document data is turned into a VsTextBufferData. Table
 * failures are logged and reported as Invalid or null rather than thrown.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.IDE;
using JetBrains.DocumentManagers.impl;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Declarations.TextManager;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  /// <summary> Encapsulates mapping between <see cref="IProjectFile"/> and DocCookie. </summary>
  [SolutionComponent]
  public class MapVsCookieToProjectFile
  {
    public ICollection<VSCOOKIE> LeftKeys
    {
      get { return myMapVsCookieToProjectFile.LeftKeys; }
    }

    public void RemoveMapping(VSCOOKIE left, IProjectFile right)
    {
      myMapVsCookieToProjectFile.RemoveMapping(left, right);
    }

    public void SetMapping(VSCOOKIE left, IProjectFile right, bool bIgnoreConflicts)
    {
      myMapVsCookieToProjectFile.SetMapping(left, right, bIgnoreConflicts);
    }

    public bool TryGetLeftByRight(IProjectFile right, out VSCOOKIE left)
    {
      return myMapVsCookieToProjectFile.TryGetLeftByRight(right, out left);
    }

    public bool TryGetRightByLeft(VSCOOKIE left, out IProjectFile right)
    {
      return myMapVsCookieToProjectFile.TryGetRightByLeft(left, out right);
    }

    [CanBeNull]
    public IProjectFile TryMapDocCookieToProjectFile(VSCOOKIE docCookie)
    {
      IProjectFile result;
      lock (mySync)
        return myMapVsCookieToProjectFile.TryGetRightByLeft(docCookie, out result) ? result : null;
    }

    /// <summary>
    /// Throws on a null projectFile; an unmapped file yields VSCOOKIE.Invalid, so callers compare
    /// against that value instead of checking a bool.
    /// </summary>
    public VSCOOKIE TryMapProjectFileToDocCookie([NotNull] IProjectFile projectFile)
    {
      if (projectFile == null)
        throw new ArgumentNullException("projectFile");

      VSCOOKIE result;
      lock (mySync)
      {
        if (!myMapVsCookieToProjectFile.TryGetLeftByRight(projectFile, out result))
          return VSCOOKIE.Invalid;
      }
      return result;
    }
     
    /// <summary> Tries to find doc cookie through moniker </summary>
    public VSCOOKIE TryGetDocCookieByTextBuffer([NotNull] IVsTextBuffer textBuffer)
    {
      textBuffer.AssertNotNull();
      string fileName = TryGetFileNameFromTextBuffer(textBuffer);
      // A buffer with a null or empty moniker cannot be looked up, so Invalid is returned without
      // calling the table.
      if (string.IsNullOrEmpty(fileName))
        return VSCOOKIE.Invalid;

      VSCOOKIE docCookie = VSCOOKIE.Invalid;
      try
      {
        // RDT_NoLock finds the document without taking a lock on it, so no matching unlock is
        // needed.
        docCookie = myRdt.FindAndLockDocument(VSRDTFLAGS.RDT_NoLock, fileName).B;
      }
      catch (Exception e)
      {
        // After any failure is logged, docCookie stays VSCOOKIE.Invalid.
        VsDocumentManagerWhidbey.LogExceptionLoudlyOrSilently(e);
      }
      return docCookie;
    }

    [CanBeNull]
    internal static string TryGetFileNameFromTextBuffer([CanBeNull] IVsTextBuffer textBuffer)
    {
      return textBuffer.TryGetUserData<string>(VsTextBufferGuids.Moniker);
    }

    /// <summary>
    /// Chains view to buffer, buffer to cookie and cookie to buffer data; a buffer whose cookie
    /// can't be resolved ends the chain with null.
    /// </summary>
    [CanBeNull]
    private VsTextBufferData TryGetTextBufferData([NotNull] IVsTextView view)
    {
      view.AssertNotNull();

      // text buffer
      IVsTextBuffer vsTextBuffer = view.GetBuffer();
      VSCOOKIE docCookie = TryGetDocCookieByTextBuffer(vsTextBuffer);
      if (docCookie == VSCOOKIE.Invalid)
        return null;

      return TryGetTextBufferDataByDocCookie(docCookie);
    }

    /// <summary> Tries to get text buffer data (containing pre-cached values) by the cookie. </summary>
    /// <returns> Text buffer data or null if the data is not available. </returns>
    [CanBeNull]
    public VsTextBufferData TryGetTextBufferDataByDocCookie(VSCOOKIE docCookie)
    {
      try
      {
        uint readLocks, editLocks;
        string moniker;
        VSRDTFLAGS flags; object docData; VsHierarchyItem hitem;
        myRdt.GetDocumentInfo(docCookie, out flags, out readLocks, out editLocks, out moniker, out hitem, out docData);
        // Both doc data and a hierarchy item are required, because the result is built from the
        // hierarchy item and the buffer taken from the doc data.
        if (docData == null || hitem == null)
          return null;
        Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer vsTextBuffer = docData as Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer;
        // Doc data may be the buffer itself or an object that provides one; any other kind of doc
        // data ends in null.
        if (vsTextBuffer == null)
        {
          var textBufferProvider = docData as Microsoft.VisualStudio.Shell.Interop.IVsTextBufferProvider;
          if (textBufferProvider != null)
          {
            Microsoft.VisualStudio.TextManager.Interop.IVsTextLines vsTextLines;
            textBufferProvider.GetTextBuffer(out vsTextLines);
            vsTextBuffer = vsTextLines;
          }
        }
        if (vsTextBuffer == null)
          return null;
        IVsTextBuffer textBuffer = new IVsTextBuffer(vsTextBuffer);
        // A wrapped buffer that lacks any of the text buffer interfaces is rejected.
        if (!textBuffer.IsImplementingAllTextBufferInterfaces())
          return null;
        // we cache all these values because we should not call them from non-main thread. Be careful when using cacheManager.
        return new VsTextBufferData(textBuffer, hitem, docCookie);
      }
      catch (Exception ex)
      {
        VsDocumentManagerWhidbey.LogExceptionLoudlyOrSilently(ex);
      }
      return null;
    }

    public MapVsCookieToProjectFile(Lifetime lifetime, IVsRunningDocumentTable rdt)
    {
      myRdt = rdt;
      // mySync is the instance itself, so the map lock is the same monitor as a lock on this
      // object.
      mySync = this;
    }

    private readonly object mySync;
    private readonly IVsRunningDocumentTable myRdt;
    private readonly BidirectionalMap<VSCOOKIE, IProjectFile> myMapVsCookieToProjectFile = new BidirectionalMap<VSCOOKIE, IProjectFile>(); // protected by mySync
  }
}
