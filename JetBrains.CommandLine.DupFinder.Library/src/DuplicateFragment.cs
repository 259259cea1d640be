using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
  /// <summary>
  /// One place of a duplicate: the file, the offsets [StartOffset, EndOffset), the lines (1-based, both included) and
  /// the text there.
  /// </summary>
  public class DuplicateFragment
  {
    public DuplicateFragment([NotNull] FileSystemPath file, int startOffset, int endOffset, int startLine, int endLine, [NotNull] string text)
    {
      File = file;
      StartOffset = startOffset;
      EndOffset = endOffset;
      StartLine = startLine;
      EndLine = endLine;
      Text = text;
    }

    [NotNull] public FileSystemPath File { get; private set; }
    public int StartOffset { get; private set; }
    public int EndOffset { get; private set; }
    public int StartLine { get; private set; }
    public int EndLine { get; private set; }
    [NotNull] public string Text { get; private set; }

    public bool Contains([NotNull] DuplicateFragment other)
    {
      return File == other.File && StartOffset <= other.StartOffset && other.EndOffset <= EndOffset;
    }
  }
}
