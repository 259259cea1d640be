/*
 * Carries the highlighters added, removed and modified in one markup change, plus a settable
 * IsInSync flag that starts out true.
 */
using System.Collections.Generic;

namespace JetBrains.TextControl.Markup
{
  public class DocumentMarkupModifiedEventArgs
  {
    public readonly ICollection<IHighlighter> Added, Removed, Modified;
    public bool IsInSync = true;

    public DocumentMarkupModifiedEventArgs(ICollection<IHighlighter> added, ICollection<IHighlighter> removed, ICollection<IHighlighter> modified)
    {
      Added = added;
      Removed = removed;
      Modified = modified;
    }
  }
}
