/*
 * Node types for a parsed stack trace. Each node keeps the text range it covers, can dump itself
 * to a TextWriter and dispatches to a StackTraceNodeVisitor. CompositeNode holds child nodes in
 * order and widens its range to cover each appended child. IdentifierNode holds a name with an
 * optional qualifier chain and optional type parameters. Both node types define equality by
 * content and ignore ranges.
 */
using System.IO;
using System.Linq;

namespace JetBrains.Util.StackTraceParser
{
  public abstract class StackTraceNode
  {
    private TextRange myRange;

    public abstract void Dump(TextWriter writer);

    public abstract void Accept(StackTraceNodeVisitor visitor);

    protected StackTraceNode(TextRange range)
    {
      myRange = range;
    }

    public TextRange Range
    {
      get { return myRange; }
    }

    /// <summary>
    /// Widens the range to the smallest span covering both, so it never shrinks; for example,
    /// (10,20) merged with (5,15) gives (5,20).
    /// </summary>
    public void UnionRange(TextRange range)
    {
      myRange = new TextRange(
        System.Math.Min(range.StartOffset, myRange.StartOffset),
        System.Math.Max(range.EndOffset, myRange.EndOffset));
    }
  }

  public class CompositeNode : StackTraceNode
  {
    private readonly System.Collections.Generic.List<StackTraceNode> myNodes = new System.Collections.Generic.List<StackTraceNode>();

    public CompositeNode(TextRange range)
      : base(range)
    {
    }

    /// <summary>
    /// Appending keeps the composite's range covering all of its children, in whatever order they
    /// arrive.
    /// </summary>
    public void AppendNode(StackTraceNode node)
    {
      myNodes.Add(node);
      UnionRange(node.Range);
    }

    public System.Collections.Generic.List<StackTraceNode> Nodes
    {
      get { return myNodes; }
    }

    /// <summary>
    /// Writes the children back to back with no separator; the composite adds no text of its own.
    /// </summary>
    public override void Dump(TextWriter writer)
    {
      foreach (var stackTraceNode in myNodes)
        stackTraceNode.Dump(writer);
    }

    public override void Accept(StackTraceNodeVisitor visitor)
    {
      visitor.VisitCompositeNode(this);
    }

    /// <summary>
    /// Ranges are ignored. Counts are compared first, then SequenceForAll applies object.Equals to
    /// the children pair by pair, in order.
    /// </summary>
    protected bool Equals(CompositeNode other)
    {
      if (myNodes.Count != other.myNodes.Count)
        return false;

      return myNodes.SequenceForAll(other.myNodes, (first, second) => object.Equals(first, second));
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) 
        return false;
      if (ReferenceEquals(this, obj)) 
        return true;
      // obj must be exactly a CompositeNode; an instance of a derived type is not equal to it.
      if (obj.GetType() != typeof (CompositeNode)) 
        return false;
      return Equals((CompositeNode) obj);
    }

    public override int GetHashCode()
    {
      // Folds the child hashes in order with a 397 multiplier, so child order changes the result;
      // an empty composite hashes to 0.
      return myNodes.Aggregate(0, (current, node) => (current*397) ^ node.GetHashCode());
    }
  }

  public class IdentifierNode : StackTraceNode
  {
    private string myName;
    private IdentifierNode myQualifier;
    private System.Collections.Generic.IList<IdentifierNode> myTypeParameters;

    public IdentifierNode(string fullName, TextRange range)
      : base(range)
    {
      myName = fullName;
    }

    public string Name
    {
      get { return myName; }
      set { myName = value; }
    }

    public IdentifierNode Qualifier
    {
      get { return myQualifier; }
      set { myQualifier = value; }
    }

    public System.Collections.Generic.IList<IdentifierNode> TypeParameters
    {
      get { return myTypeParameters; }
      set { myTypeParameters = value; }
    }

    /// <summary>
    /// Recurses to the outermost qualifier first and writes each name followed by a dot. For a
    /// chain C→B→A this prints "A.B.", and Dump then yields {Identifier: A.B.C}.
    /// </summary>
    public void DumpQualifier(TextWriter writer)
    {
      if (myQualifier != null)
        myQualifier.DumpQualifier(writer);
      writer.Write(myName);
      writer.Write(".");
    }

    public override void Dump(TextWriter writer)
    {
      writer.Write("{" + "Identifier: ");
      if (myQualifier != null)
        myQualifier.DumpQualifier(writer);
      writer.Write(myName);
      // Type parameters are dumped recursively inside brackets, separated by commas, as in
      // {Identifier: List[{Identifier: Int32}]}. A null list prints nothing, while an empty list
      // prints [].
      if (myTypeParameters != null)
      {
        writer.Write("[");

        bool first = true;
        foreach (var param in myTypeParameters)
        {
          if (!first)
            writer.Write(",");
          param.Dump(writer);
          first = false;
        }
        writer.Write("]");
      }
      writer.Write("}");
    }

    public override void Accept(StackTraceNodeVisitor visitor)
    {
      visitor.VisitIdentifier(this);
    }

    /// <summary>
    /// Range is not compared, and the qualifier chain is compared recursively through its own
    /// Equals.
    /// </summary>
    protected bool Equals(IdentifierNode other)
    {
      return string.Equals(myName, other.myName) &&
             object.Equals(myQualifier, other.myQualifier) &&
             object.Equals(myTypeParameters, other.myTypeParameters);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) 
        return false;
      if (ReferenceEquals(this, obj)) 
        return true;
      if (obj.GetType() != typeof (IdentifierNode)) 
        return false;
      return Equals((IdentifierNode) obj);
    }

    /// <summary>
    /// Combines the hashes of name, qualifier and type parameters; a null member contributes 0.
    /// </summary>
    public override int GetHashCode()
    {
      unchecked
      {
        int result = (myName != null ? myName.GetHashCode() : 0);
        result = (result*397) ^ (myQualifier != null ? myQualifier.GetHashCode() : 0);
        result = (result*397) ^ (myTypeParameters != null ? myTypeParameters.GetHashCode() : 0);
        return result;
      }
    }
  }
}
