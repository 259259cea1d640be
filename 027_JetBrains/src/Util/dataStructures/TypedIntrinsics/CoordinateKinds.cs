namespace JetBrains.Util.dataStructures.TypedIntrinsics
{
  // The kinds of line and column numbers, used only as the type parameter of Int32<TType> so that
  // document and text-control coordinates cannot be mixed up; never instantiated.

  /// <summary>A line number in a document.</summary>
  public sealed class DocLine
  {
    private DocLine()
    {
    }
  }

  /// <summary>A column number in a document line.</summary>
  public sealed class DocColumn
  {
    private DocColumn()
    {
    }
  }

  /// <summary>A visual line number in a text control (folding and wrapping applied).</summary>
  public sealed class TextControlLine
  {
    private TextControlLine()
    {
    }
  }

  /// <summary>A visual column number in a text control line (tabs expanded).</summary>
  public sealed class TextControlColumn
  {
    private TextControlColumn()
    {
    }
  }
}
