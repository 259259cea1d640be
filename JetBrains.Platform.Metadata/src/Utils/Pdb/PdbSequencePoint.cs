using JetBrains.Metadata.Utils.Pdb.CvStruct;
using System.Diagnostics;

namespace JetBrains.Metadata.Utils.Pdb
{
  [DebuggerDisplay("PdbSequencePoint: {Offset} {LineBegin} {Statement}")]
  public class PdbSequencePoint
  {
    /// <summary>
    /// Line numbers equal to this marker are treated as not valid by IsValidLine.
    /// </summary>
    public const int InvalidLine = 0xFEEFEE;

    private readonly CV_Line myLine;
    private readonly CV_Column myColumn;

    public uint Offset { get { return myLine.Offset; } }
    /// <summary>
    /// This is the line number in source code (first, if LineEnd != LineBegin)
    /// </summary>
    public uint LineBegin { get { return myLine.LineBegin; } }
    /// <summary>
    /// This is the last line number in multiline expressions.
    /// For single line expression, like "foo();" LineEnd == LineBegin.
    /// </summary>
    public uint LineEnd { get { return myLine.LineEnd; } }
    /// <summary>
    /// This indicates that line mark could be used for break point.
    /// </summary>
    public bool Statement { get { return myLine.Statement; } }
    /// <summary>
    /// This indicates the first character on the line, on which the expression starts
    /// </summary>
    public ushort ColBegin { get { return myColumn.OffColumnStart; } }
    /// <summary>
    /// This indicates the last character on the line (on LineEnd), on which the expression ends. That means, that in 
    /// case of multiline expression Start and End are on different lines, but in case of one line expression,
    /// ColStart is located before ColEnd
    /// </summary>
    public ushort ColEnd { get { return myColumn.OffColumnEnd; } }

    /// <summary>
    /// Both ends must be real lines; one marker end makes the whole point not valid.
    /// </summary>
    public bool IsValidLine { get { return LineBegin != InvalidLine && LineEnd != InvalidLine; } }

    internal PdbSequencePoint(CV_Line line, CV_Column column)
    {
      myLine = line;
      myColumn = column;
    }
  }
}
