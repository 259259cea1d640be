/*
 * A leaf of the parsed stack trace that holds the literal text of its span; Dump writes that text
 * back unchanged and Accept dispatches to VisitText.
 */
using System.IO;

namespace JetBrains.Util.StackTraceParser
{
  public class TextNode : StackTraceNode
  {
    readonly string myText;

    public TextNode(TextRange range, string text)
      : base(range)
    {
      myText = text;
    }

    public string Text
    {
      get { return myText; }
    }

    public override void Dump(TextWriter writer)
    {
      writer.Write(myText);
    }

    public override void Accept(StackTraceNodeVisitor visitor)
    {
      visitor.VisitText(this);
    }
  }
}
