/*
 * Declares a callback per kind of metadata type: a type passed to Accept calls the one member
 * matching its kind, so a visitor handles each kind in its own method.
 */
namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// Visits a metadata type by its kind; see <see cref="IMetadataType.Accept"/>.
  /// </summary>
  public interface IMetadataTypeVisitor
  {
    void VisitUnknownType(IMetadataType unknownType);
    void VisitArrayType(IMetadataArrayType arrayType);
    void VisitClassType(IMetadataClassType classType);
    void VisitPointerType(IMetadataPointerType pointerType);
    void VisitReferenceType(IMetadataReferenceType referenceType);
    void VisitGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType genericArgumentReferenceType);
    void VisitFunctionPointer(IMetadataFunctionPointerType functionPointerType);
  }
}
