namespace JetBrains.Util.StackTraceParser
{
  /// <summary>
  /// Visits the nodes of a parsed stack trace; each node's Accept calls the method for its kind.
  /// </summary>
  public abstract class StackTraceNodeVisitor
  {
    public abstract void VisitCompositeNode(CompositeNode node);
    public abstract void VisitText(TextNode node);
    public abstract void VisitIdentifier(IdentifierNode node);
    public abstract void VisitMethod(MethodNode node);
    public abstract void VisitParameterList(ParameterListNode node);
    public abstract void VisitParameter(ParameterNode node);
    public abstract void VisitPath(PathNode node);
  }
}
