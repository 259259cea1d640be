namespace JetBrains.DocumentModel
{
  // The kinds of document line and column numbers, used only as the type parameter of Int32<TType>
  // so that document and text-control coordinates cannot be mixed up; never instantiated.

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
}
