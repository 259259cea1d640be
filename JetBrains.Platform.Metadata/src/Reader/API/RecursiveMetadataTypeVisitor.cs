/*
 * Base visitor that walks into the element type of arrays and the target type of pointers and
 * references, and treats every other kind as a leaf. Subclasses override the cases they need and
 * call the base method to keep descending. Class-type generic arguments and function-pointer
 * signatures are not visited.
 */
#region Using Directives

using JetBrains.Annotations;

#endregion

namespace JetBrains.Metadata.Reader.API
{
	public class RecursiveMetadataTypeVisitor : IMetadataTypeVisitor
	{
		#region IMetadataTypeVisitor Members

		public virtual void VisitUnknownType(IMetadataType unknownType)
		{
		}

		public virtual void VisitArrayType(IMetadataArrayType arrayType)
		{
			arrayType.ElementType.Accept(this);
		}

		public virtual void VisitClassType(IMetadataClassType classType)
		{
		}

		public virtual void VisitPointerType(IMetadataPointerType pointerType)
		{
			pointerType.Type.Accept(this);
		}

		public virtual void VisitReferenceType(IMetadataReferenceType referenceType)
		{
			referenceType.Type.Accept(this);
		}

		public virtual void VisitGenericArgumentReferenceType(IMetadataGenericArgumentReferenceType genericArgumentReferenceType)
		{
		}

		public virtual void VisitFunctionPointer(IMetadataFunctionPointerType functionPointerType)
		{
		}

		#endregion
	}
}
