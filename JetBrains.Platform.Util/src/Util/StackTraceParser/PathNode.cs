using System.IO;

namespace JetBrains.Util.StackTraceParser
{
  /// <summary>
  /// A file path in a stack trace with the line and column after it; 0 where the trace gives none.
  /// </summary>
  public class PathNode : StackTraceNode
  {
    private readonly string myPath;
    private int myLine;
    private int myColumn;

    public PathNode(TextRange range, string path)
      : base(range)
    {
      myPath = path;
    }

    public string Path
    {
      get { return myPath; }
    }

    public int Line
    {
      get { return myLine; }
      set { myLine = value; }
    }

    public int Column
    {
      get { return myColumn; }
      set { myColumn = value; }
    }

    public override void Dump(TextWriter writer)
    {
      writer.Write("{Path: " + myPath + " (" + myLine + "," + myColumn + ")}");
    }

    public override void Accept(StackTraceNodeVisitor visitor)
    {
      visitor.VisitPath(this);
    }
  }
}
