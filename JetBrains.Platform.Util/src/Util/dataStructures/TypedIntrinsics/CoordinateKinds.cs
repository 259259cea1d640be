namespace JetBrains.Util.dataStructures.TypedIntrinsics
{
  // The kinds of text-control line and column numbers, used only as the type parameter of
  // Int32<TType> so that they cannot be mixed up with document coordinates (DocLine and DocColumn,
  // in JetBrains.DocumentModel); never instantiated.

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
