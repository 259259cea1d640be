/*
 * Describes one local variable slot of a method body: the owning method, its index and its type,
 * all fixed at construction.
 */
namespace JetBrains.Metadata.Reader.Impl
{
  using JetBrains.Metadata.Reader.API;

  internal class MethodBodyLocalVariable : IMethodBodyLocalVariable
  {
    private readonly int myIndex;
    private readonly IMetadataMethod myMethod;
    private readonly IMetadataType myType;

    public MethodBodyLocalVariable(IMetadataMethod method, int index, IMetadataType type)
    {
      myMethod = method;
      myType = type;
      myIndex = index;
    }

    #region IMethodBodyLocalVariable Members

    public IMetadataMethod Method
    {
      get { return myMethod; }
    }

    public int Index
    {
      get { return myIndex; }
    }

    public IMetadataType Type
    {
      get { return myType; }
    }

    public bool Pinned
    {
      // Pinning is a property of the local's type, so it is read from there rather than stored
      // separately.
      get { return Type.Pinned; }
    }

    #endregion
  }
}
