namespace JetBrains.Application.ExceptionReport
{
  /// <summary>
  /// One frame of a parsed exception stack trace: the method's type, name and parameter signature,
  /// its position in the trace, and the Id the frame is interned under.
  /// </summary>
  public class ExceptionStackFrame
  {
    public ExceptionStackFrame(int id, string fullyQualifiedTypeName, string methodName, string signature, int index, bool isAnonymous)
    {
      Id = id;
      FullyQualifiedTypeName = fullyQualifiedTypeName;
      MethodName = methodName;
      Signature = signature;
      Index = index;
      IsAnonymous = isAnonymous;
    }

    public int Id { get; private set; }
    public string FullyQualifiedTypeName { get; private set; }
    public string MethodName { get; private set; }
    public string Signature { get; private set; }
    public int Index { get; set; }
    public bool IsAnonymous { get; private set; }

    public override string ToString()
    {
      return FullyQualifiedTypeName + "." + MethodName + "(" + Signature + ")";
    }
  }
}
