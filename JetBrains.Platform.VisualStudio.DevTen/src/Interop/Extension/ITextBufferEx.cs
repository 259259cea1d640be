/*
 * Converts between editor ITextBuffer instances and the shim IVsTextBuffer wrapper through
 * IVsEditorAdaptersFactoryService, and reads a buffer's file path from its ITextDocument property.
 * The Try methods report absence as IVsTextBuffer.Null or null. The Get methods build on them and
 * assert or throw instead.
 */
using System;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using V = JetBrains.VsIntegration.Interop.Shim.TextManager;

namespace JetBrains.VsIntegration.DevTen.Interop.Extension
{
  /// <summary>Extension methods for ITextBuffer.</summary>
  public static class ITextBufferEx
  {
    public static V.IVsTextBuffer GetIVsTextBuffer([NotNull] this ITextBuffer buffer, IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
    {
      if (buffer == null) throw new ArgumentNullException("buffer");

      // Delegates to TryGetIVsTextBuffer and asserts on its result before returning it.
      var vsbuffer = buffer.TryGetIVsTextBuffer(vsEditorAdaptersFactoryService);
      vsbuffer.AssertNotNull();
      return vsbuffer;
    }

    public static ITextBuffer GetTextBuffer(this V.IVsTextBuffer vsTextBuffer, IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
    {
      vsTextBuffer.AssertNotNull();

      // Throws instead of returning null when the factory finds no managed buffer behind the
      // legacy one.
      var tb = vsTextBuffer.TryGetTextBuffer(vsEditorAdaptersFactoryService);
      if (tb == null)
      {
        throw new InvalidOperationException(
          String.Format("The supplied legacy VS Text Buffer does not have the managed Text Buffer under it."));
      }
      return tb;
    }

    public static V.IVsTextBuffer TryGetIVsTextBuffer([NotNull] this ITextBuffer buffer, IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
    {
      if (buffer == null) throw new ArgumentNullException("buffer");

      // A buffer without a legacy adapter yields the wrapper's Null value rather than a null
      // reference, so callers must compare against IVsTextBuffer.Null.
      var vsaBuffers = vsEditorAdaptersFactoryService.GetBufferAdapter(buffer);
      if (vsaBuffers == null) return V.IVsTextBuffer.Null;
      return new V.IVsTextBuffer(vsaBuffers);
    }

    [JetBrains.Annotations.CanBeNull]
    public static string TryGetPathFromTextDocument([JetBrains.Annotations.NotNull] this ITextBuffer buffer)
    {
      if (buffer == null) throw new ArgumentNullException("buffer");

      // The ITextDocument is looked up in the buffer's property bag, keyed by its type. A buffer
      // without one gives null.
      var textDocument = buffer.TryGetPropertyByType<ITextDocument>();
      return textDocument == null ? null : textDocument.FilePath;
    }


    [JetBrains.Annotations.CanBeNull]
    public static ITextBuffer TryGetTextBuffer(this V.IVsTextBuffer vsTextBuffer, IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
    {
      vsTextBuffer.AssertNotNull();

      // RawNotNull supplies the underlying legacy buffer to the factory's GetDocumentBuffer.
      return vsEditorAdaptersFactoryService.GetDocumentBuffer(vsTextBuffer.RawNotNull);
    }
  }
}
