/*
 * Rebuilds a metadata type by recursing through its structure. Arrays, pointers, references and
 * generic class instantiations are recreated through MetadataTypeFactory around transformed
 * components, and their type modifiers are kept. Generic parameter references are returned
 * unchanged. Child types are visited through Transform(this), so a subclass override of any
 * virtual method applies at every nesting depth.
 */
namespace JetBrains.Metadata.Reader.API
{
  public class CopyingMetadataTypeTransformer : IMetadataTypeTransformer
  {
    public virtual IMetadataType TransformArrayType(IMetadataArrayType arrayType)
    {
      var elementType = arrayType.ElementType.Transform(this);
      // A vector needs only its element type. Other arrays also carry their rank, sizes and lower
      // bounds.
      return arrayType.IsVector
             ? MetadataTypeFactory.CreateArrayType(elementType, arrayType.TypeModifiers)
             : MetadataTypeFactory.CreateArrayType(
               elementType, arrayType.Rank, arrayType.Sizes, arrayType.LBounds, arrayType.TypeModifiers);
    }

    public virtual IMetadataType TransformClassType(IMetadataClassType classType)
    {
      // A class type with no generic arguments is returned as the same instance, without a copy.
      if (classType.Arguments.Length == 0) return classType;

      var arguments = new IMetadataType[classType.Arguments.Length];
      for (int i = 0; i < arguments.Length; i++)
        arguments[i] = classType.Arguments[i].Transform(this);

      return MetadataTypeFactory.CreateClassType(
        classType.Type, arguments, classType.TypeModifiers);
    }

    public virtual IMetadataType TransformPointerType(IMetadataPointerType pointerType)
    {
      var type = pointerType.Type.Transform(this);
      return MetadataTypeFactory.CreatePointerType(type, pointerType.TypeModifiers);
    }

    public virtual IMetadataType TransformReferenceType(IMetadataReferenceType referenceType)
    {
      var type = referenceType.Type.Transform(this);
      return MetadataTypeFactory.CreateReferenceType(type, referenceType.TypeModifiers);
    }

    public virtual IMetadataType TransformGenericArgumentReferenceType(
      IMetadataGenericArgumentReferenceType genericArgumentReferenceType)
    {
      return genericArgumentReferenceType;
    }

    /// <summary>
    /// Creates a new function pointer type with the same method signature object and the same
    /// modifiers. The types inside that signature are not passed through this transformer, and this
    /// method cannot be overridden.
    /// </summary>
    public IMetadataType TransformFunctionPointerType(IMetadataFunctionPointerType functionPointerType)
    {
      return MetadataTypeFactory.CreateFunctionPointerType(
        functionPointerType.MethodSignature, functionPointerType.TypeModifiers);
    }
  }
}
