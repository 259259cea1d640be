// Stand-in (stubs/ReSharperEngine): one finding of a daemon run in a file: the inspection, its severity, message and text range.
using JetBrains.Util;

namespace JetBrains.ReSharper.Daemon
{
  public class HighlightingInfo
  {
    public HighlightingInfo(string inspectionId, Severity severity, string message, TextRange range)
    {
      InspectionId = inspectionId;
      Severity = severity;
      Message = message;
      Range = range;
    }

    public string InspectionId { get; private set; }
    public Severity Severity { get; private set; }
    public string Message { get; private set; }
    public TextRange Range { get; private set; }
  }

  /// <summary>What a daemon run hands to its committer: the findings to show.</summary>
  public class DaemonCommitContext
  {
    public DaemonCommitContext(System.Collections.Generic.IList<HighlightingInfo> highlightingsToAdd)
    {
      HighlightingsToAdd = highlightingsToAdd;
    }

    public System.Collections.Generic.IList<HighlightingInfo> HighlightingsToAdd { get; private set; }
  }
}
