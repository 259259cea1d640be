/*
 * Builds metadata type signature objects from their parts, as the entry point to the
 * implementation classes. Each method throws ArgumentNullException for a null required argument.
 * Where modifier or generic-argument arrays are optional, a null is replaced by a shared empty
 * array, so the created objects get non-null arrays for those. The pinned flag is passed through
 * unchanged.
 */
#region Using Directives

using JetBrains.Annotations;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Util;

#endregion

namespace JetBrains.Metadata.Reader.API
{
	public static class MetadataTypeFactory
	{
		public static IMetadataTypeModifier CreateModifier(MetadataModifierKind kind, [NotNull] IMetadataType type)
		{
			if (type == null) throw new System.ArgumentNullException("type");
			return new MetadataTypeModifier(kind, type);
		}

		[NotNull]
		public static IMetadataClassType CreateClassType([NotNull] IMetadataTypeInfo typeInfo, IMetadataType[] genericArguments = null, IMetadataTypeModifier[] typeModifiers = null, bool pinned = false)
		{
			if (typeInfo == null) throw new System.ArgumentNullException("typeInfo");
			// Null generic arguments become an empty array, so a non-generic class type is made by
			// leaving them out.
			return new MetadataClassType(typeInfo, genericArguments ?? EmptyArray<IMetadataType>.Instance, typeModifiers ?? EmptyArray<IMetadataTypeModifier>.Instance, pinned);
		}

		[NotNull]
		public static IMetadataArrayType CreateArrayType([NotNull] IMetadataType elementType, IMetadataTypeModifier[] typeModifiers = null, bool pinned = false)
		{
			if (elementType == null) throw new System.ArgumentNullException("elementType");
			// Takes no rank, sizes or bounds; the other overload supplies them.
			return new MetadataArrayType(elementType, typeModifiers ?? EmptyArray<IMetadataTypeModifier>.Instance, pinned);
		}

		[NotNull]
		public static IMetadataArrayType CreateArrayType([NotNull] IMetadataType elementType, uint rank, uint[] sizes, int[] lBounds, IMetadataTypeModifier[] typeModifiers = null, bool pinned = false)
		{
			if (elementType == null) throw new System.ArgumentNullException("elementType");
			// Sizes and lower bounds are passed on as given, null included; only the modifiers get
			// an empty-array default.
			return new MetadataArrayType(elementType, rank, sizes, lBounds, typeModifiers ?? EmptyArray<IMetadataTypeModifier>.Instance, pinned);
		}

		[NotNull]
		public static IMetadataPointerType CreatePointerType([NotNull] IMetadataType elementType, IMetadataTypeModifier[] typeModifiers = null, bool pinned = false)
		{
			if (elementType == null) throw new System.ArgumentNullException("elementType");
			return new MetadataPointerType(elementType, typeModifiers ?? EmptyArray<IMetadataTypeModifier>.Instance, pinned);
		}

		[NotNull]
		public static IMetadataFunctionPointerType CreateFunctionPointerType([NotNull] MethodSignature methodSignature, IMetadataTypeModifier[] typeModifiers = null, bool pinned = false)
		{
			if (methodSignature == null) throw new System.ArgumentNullException("methodSignature");
			// Function pointers are built from a method signature rather than from an element
			// type.
			return new MetadataFunctionPointerType(methodSignature, typeModifiers ?? EmptyArray<IMetadataTypeModifier>.Instance, pinned);
		}

		[NotNull]
		public static IMetadataReferenceType CreateReferenceType([NotNull] IMetadataType elementType, IMetadataTypeModifier[] typeModifiers = null, bool pinned = false)
		{
			if (elementType == null) throw new System.ArgumentNullException("elementType");
			return new MetadataReferenceType(elementType, typeModifiers ?? EmptyArray<IMetadataTypeModifier>.Instance, pinned);
		}

		[NotNull]
		public static IMetadataGenericArgumentReferenceType CreateGenericArgumentReferenceType([NotNull] IMetadataGenericArgument genericArgument, IMetadataTypeModifier[] typeModifiers = null, bool pinned = false)
		{
			if (genericArgument == null) throw new System.ArgumentNullException("genericArgument");
			// Wraps a generic parameter so it can appear as a type within signatures.
			return new MetadataGenericArgumentReferenceType(genericArgument, typeModifiers ?? EmptyArray<IMetadataTypeModifier>.Instance, pinned);
		}
	}
}
