using System.Linq;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Function pointer type (FNPTR); named by its signature, as in "System.Void *(System.Int32)".
  /// </summary>
  internal class MetadataFunctionPointerType : MetadataTypeBase, IMetadataFunctionPointerType
  {
    private readonly MethodSignature myMethodSignature;

    public MetadataFunctionPointerType(MethodSignature methodSignature, IMetadataTypeModifier[] typeModifiers, bool pinned)
      : base(typeModifiers, pinned)
    {
      myMethodSignature = methodSignature;
    }

    public MethodSignature MethodSignature
    {
      get { return myMethodSignature; }
    }

    public override string AssemblyQualification
    {
      // A function pointer belongs to no assembly.
      get { return string.Empty; }
    }

    public override bool IsResolved
    {
      get
      {
        // The type is resolved only when its modifiers, its return type and every parameter type
        // are resolved.
        if (!base.IsResolved)
          return false;
        return myMethodSignature.ReturnType.IsResolved && myMethodSignature.ParameterTypes.All(type => type.IsResolved);
      }
    }

    public override void Accept(IMetadataTypeVisitor visitor)
    {
      visitor.VisitFunctionPointer(this);
    }

    public override IMetadataType Transform(IMetadataTypeTransformer transformer)
    {
      return transformer.TransformFunctionPointerType(this);
    }

    public override string FullName
    {
      get
      {
        // For example, return System.Void with parameters System.Int32 and System.String gives
        // "System.Void *(System.Int32, System.String)". With no parameters it gives "System.Void
        // *()".
        return myMethodSignature.ReturnType.FullName + " *(" +
               string.Join(", ", myMethodSignature.ParameterTypes.Select(type => type.FullName)) + ")";
      }
    }
  }
}
