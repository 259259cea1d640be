using System.IO;

namespace JetBrains.Util.StackTraceParser
{
  /// <summary>
  /// A method name with its parameter list, e.g. "A.B.Run(String text)"; the range grows to cover the parameter list.
  /// </summary>
  public class MethodNode : StackTraceNode
  {
    private readonly IdentifierNode myName;
    /// <summary>
    /// Set after construction, once the parameters have been parsed; null means no parameter list
    /// was read.
    /// </summary>
    private ParameterListNode myParameterList;

    public MethodNode(IdentifierNode name, TextRange range)
      : base(range)
    {
      myName = name;
    }

    public IdentifierNode Name
    {
      get { return myName; }
    }

    public ParameterListNode ParameterList
    {
      get { return myParameterList; }
      set
      {
        myParameterList = value;
        // Widens this node's range to cover the parameter list, e.g. from "Run" to "Run(String
        // text)". Null leaves the range as it was.
        if (value != null)
          UnionRange(value.Range);
      }
    }

    public override void Dump(TextWriter writer)
    {
      // Writes e.g. "{Method: " + name + "(" + parameters + ")}".
      writer.Write("{Method: ");
      myName.Dump(writer);
      writer.Write("(");
      if (myParameterList != null)
        myParameterList.Dump(writer);
      writer.Write(")}");
    }

    public override void Accept(StackTraceNodeVisitor visitor)
    {
      visitor.VisitMethod(this);
    }
  }

  /// <summary>
  /// The parameters of a method, in order.
  /// </summary>
  public class ParameterListNode : CompositeNode
  {
    public ParameterListNode(TextRange range)
      : base(range)
    {
    }

    public override void Dump(TextWriter writer)
    {
      bool first = true;
      // Parameters are separated by "," with no space.
      foreach (var node in Nodes)
      {
        if (!first)
          writer.Write(",");
        node.Dump(writer);
        first = false;
      }
    }

    public override void Accept(StackTraceNodeVisitor visitor)
    {
      visitor.VisitParameterList(this);
    }
  }

  public enum ParameterKind
  {
    ByVal,
    ByRef,
    Out,
    Pointer
  }

  /// <summary>
  /// One parameter: its type, and its name and default value where the trace gives them; <see cref="ArrayBounds"/> is the
  /// array rank, 0 for no array.
  /// </summary>
  public class ParameterNode : StackTraceNode
  {
    /// <summary>
    /// Type, name and value may each be null; Dump skips the ones that are null.
    /// </summary>
    private readonly IdentifierNode myType;
    private readonly IdentifierNode myName;
    private readonly ParameterKind myKind;
    private readonly int myArrayBounds;
    private readonly TextNode myValue;

    public ParameterNode(TextRange range, IdentifierNode type, IdentifierNode name, ParameterKind kind, int arrayBounds, TextNode value)
      : base(range)
    {
      myType = type;
      myName = name;
      myKind = kind;
      myArrayBounds = arrayBounds;
      myValue = value;
    }

    public IdentifierNode Type
    {
      get { return myType; }
    }

    public IdentifierNode Name
    {
      get { return myName; }
    }

    public ParameterKind Kind
    {
      get { return myKind; }
    }

    public int ArrayBounds
    {
      get { return myArrayBounds; }
    }

    public TextNode Value
    {
      get { return myValue; }
    }

    public override void Dump(TextWriter writer)
    {
      writer.Write("{Parameter: ");
      if (myType != null)
        myType.Dump(writer);
      // The rank is written as commas, e.g. rank 1 gives "[]" and rank 3 gives "[,,]".
      if (myArrayBounds > 0)
        writer.Write("[" + new string(',', myArrayBounds - 1) + "]");
      // Kinds other than ByVal are written by enum name, e.g. " Out".
      if (myKind != ParameterKind.ByVal)
        writer.Write(" " + myKind);
      if (myName != null)
      {
        writer.Write(" ");
        myName.Dump(writer);
      }
      if (myValue != null)
      {
        writer.Write(" = ");
        myValue.Dump(writer);
      }
      writer.Write("}");
    }

    public override void Accept(StackTraceNodeVisitor visitor)
    {
      visitor.VisitParameter(this);
    }
  }
}
