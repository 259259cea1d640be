/*
 * Helpers on the shim text buffer that list the text views showing a buffer, and that read or
 * write a per-buffer ignore flag kept in the buffer's user data under one fixed GUID.
 */
#region Using Directives

using System;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Whidbey.Interop;
using JetBrains.Annotations;
using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
using IVsTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;

#endregion

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  public static class IVsTextBufferEx
  {
    private static readonly Guid BUFFER_IGNORE_GUID = new Guid("{D3EE61EB-7A26-45d2-A743-54A94CF3B15F}");

    /// <summary>
    /// Must run on the dispatcher thread. It asks the text manager to enumerate the views on the
    /// raw buffer, sizes an array from GetCount, fetches that many views in one Next call and wraps
    /// each in the shim type. Any exception is logged and returns the empty array, as a null
    /// enumerator does.
    /// </summary>
    public static IVsTextView[] GetTextViews([NotNull] this IVsTextBuffer textBuffer, IThreading threading, IVsTextManager vsTextManager)
    {
      textBuffer.AssertNotNull();
      threading.Dispatcher.AssertAccess();

      try
      {
        IVsEnumTextViews enumView;
        vsTextManager.EnumViews(textBuffer.RawNotNull, out enumView);
        if (enumView != null)
        {
          uint cnt = 1;
          enumView.GetCount(ref cnt);
          var rgView = new Microsoft.VisualStudio.TextManager.Interop.IVsTextView[cnt];

          uint fetched = 1;
          enumView.Next(cnt, rgView, ref fetched);

          return rgView.Select(view => new IVsTextView(view)).ToArray();
        }
      }
      catch (Exception ex)
      {
        VsDocumentManagerWhidbey.LogExceptionLoudlyOrSilently(ex);
      }

      return EmptyArray<IVsTextView>.Instance;
    }

    /// <summary>
    /// Reads the same user-data key that SetIgnoreBuffer writes.
    /// </summary>
    public static bool IsIgnoreBuffer(this IVsTextBuffer textBuffer)
    {
      return textBuffer.TryGetUserData<bool>(BUFFER_IGNORE_GUID);
    }

    public static void SetIgnoreBuffer([CanBeNull] IVsTextBuffer textBuffer, bool ignore)
    {
      textBuffer.SetUserData(BUFFER_IGNORE_GUID, ignore);
    }
  }
}
