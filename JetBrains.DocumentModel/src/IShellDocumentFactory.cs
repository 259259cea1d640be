using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DocumentModel
{
  /// <summary>
  /// Makes documents that belong to no project file: text shown in an editor under a moniker of its own.
  /// </summary>
  public interface IShellDocumentFactory
  {
    /// <summary>
    /// A new document holding <paramref name="text"/>, known by <paramref name="moniker"/>; before each edit
    /// it asks <paramref name="ensureWritableHandler"/> whether it may be changed.
    /// </summary>
    [NotNull]
    IDocument CreateIdeDocumentFromText([NotNull] string text, [NotNull] string moniker, [NotNull] Func<IDocument, ModificationCookie> ensureWritableHandler);
  }
}
