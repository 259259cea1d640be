/*
 * Structural equality and hashing for metadata type signatures, exposed through one shared
 * comparer. Equals first requires both sides to carry the same required modifiers in the same
 * order. It then tests the kinds in turn: class, pointer, array, reference, generic argument
 * reference, function pointer. When exactly one side is of a kind the answer is false, and nested
 * types are compared recursively. GetHashCode follows the same kinds but hashes only parts that
 * Equals also compares, so unequal types may share a hash.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;

using JetBrains.Util;

#endregion

namespace JetBrains.Metadata.Reader.API
{
	public class MetadataTypeComparer : IEqualityComparer<IMetadataType>
	{
		/// <summary>
		/// The constructor is private, so this field is the only instance.
		/// </summary>
		public static readonly IEqualityComparer<IMetadataType> Instance = new MetadataTypeComparer();

		private MetadataTypeComparer()
		{
		}

		#region IEqualityComparer Members

		public bool Equals(IMetadataType type1, IMetadataType type2)
		{
			if (ReferenceEquals(type1, type2)) return true;
			if (type1 == null || type2 == null) return false;

			// Optional modifiers are ignored, and required ones must match pairwise by position;
			// e.g. modreq(A) against modreq(A) plus modopt(B) still compares equal.
			if (type1.TypeModifiers.Length > 0 || type2.TypeModifiers.Length > 0)
			{
				// Required modifiers
				IMetadataTypeModifier[] requiredModifiers1 = type1.TypeModifiers.Where(x => x.Kind == MetadataModifierKind.Required).ToArray();
				IMetadataTypeModifier[] requiredModifiers2 = type2.TypeModifiers.Where(x => x.Kind == MetadataModifierKind.Required).ToArray();
				if (requiredModifiers1.Length != requiredModifiers2.Length) return false;
				for (int i = 0; i < requiredModifiers1.Length; i++)
				{
					if (!Equals(requiredModifiers1[i].Type, requiredModifiers2[i].Type)) return false;
				}
			}

			IMetadataClassType classType1 = type1 as IMetadataClassType;
			IMetadataClassType classType2 = type2 as IMetadataClassType;
			if (classType1 != null && classType2 != null)
			{
				if (!Equals(classType1.Type, classType2.Type)) return false;

				IMetadataType[] typeArguments1 = classType1.Arguments;
				IMetadataType[] typeArguments2 = classType2.Arguments;
				if (typeArguments1.Length != typeArguments2.Length) return false;

				for (int i = 0; i < typeArguments1.Length; i++)
				{
					if (!Equals(typeArguments1[i], typeArguments2[i])) return false;
				}
				return true;
			}
			// From here on each kind is tested in turn, and if only one side is of that kind the
			// types differ, so a class type never equals a pointer type.
			if (classType1 != null || classType2 != null) return false;

			IMetadataPointerType ptrType1 = type1 as IMetadataPointerType;
			IMetadataPointerType ptrType2 = type2 as IMetadataPointerType;
			if (ptrType1 != null && ptrType2 != null) return Equals(ptrType1.Type, ptrType2.Type);
			if (ptrType1 != null || ptrType2 != null) return false;

			IMetadataArrayType arrayType1 = type1 as IMetadataArrayType;
			IMetadataArrayType arrayType2 = type2 as IMetadataArrayType;
			if (arrayType1 != null && arrayType2 != null)
			{
				// Vector-ness, rank, element type, and every declared size and lower bound must
				// all agree.
				if (arrayType1.IsVector != arrayType2.IsVector) return false;
				if (arrayType1.Rank != arrayType2.Rank) return false;
				if (!Equals(arrayType1.ElementType, arrayType2.ElementType)) return false;

				if (arrayType1.Sizes.Length != arrayType2.Sizes.Length) return false;
				if (arrayType1.LBounds.Length != arrayType2.LBounds.Length) return false;

				for (int i = 0; i < arrayType1.Sizes.Length; i++)
				{
					if (arrayType1.Sizes[i] != arrayType2.Sizes[i]) return false;
				}

				for (int i = 0; i < arrayType1.LBounds.Length; i++)
				{
					if (arrayType1.LBounds[i] != arrayType2.LBounds[i]) return false;
				}
				return true;
			}
			if (arrayType1 != null || arrayType2 != null) return false;

			IMetadataReferenceType refType1 = type1 as IMetadataReferenceType;
			IMetadataReferenceType refType2 = type2 as IMetadataReferenceType;
			if (refType1 != null && refType2 != null) return Equals(refType1.Type, refType2.Type);
			if (refType1 != null || refType2 != null) return false;

			IMetadataGenericArgumentReferenceType genericType1 = type1 as IMetadataGenericArgumentReferenceType;
			IMetadataGenericArgumentReferenceType genericType2 = type2 as IMetadataGenericArgumentReferenceType;
			if (genericType1 != null && genericType2 != null)
			{
				IMetadataGenericArgument arg1 = genericType1.Argument;
				IMetadataGenericArgument arg2 = genericType2.Argument;
				// Generic parameter references match on kind and index only; the argument objects
				// themselves are not compared.
				if (arg1.Kind != arg2.Kind) return false;
				if (arg1.Index != arg2.Index) return false;
				return true;
			}
			if (genericType1 != null || genericType2 != null) return false;

			IMetadataFunctionPointerType functionPointerType1 = type1 as IMetadataFunctionPointerType;
			IMetadataFunctionPointerType functionPointerType2 = type2 as IMetadataFunctionPointerType;
			if (functionPointerType1 != null && functionPointerType2 != null) return functionPointerType1.MethodSignature.Equals(functionPointerType2.MethodSignature);
			if (functionPointerType1 != null || functionPointerType2 != null) return false;

			// A kind not handled above triggers an assertion failure; if that does not throw, the
			// types are treated as unequal.
			Assertion.Fail("Unsupported types: {0} and {1}", type1.GetType().FullName, type2.GetType().FullName);
			return false;
		}

		/// <summary>
		/// Hashes by kind like Equals but leaves out modifiers, array sizes and lower bounds; a
		/// null or unrecognised type hashes to 0.
		/// </summary>
		public int GetHashCode(IMetadataType type)
		{
			IMetadataClassType classType = type as IMetadataClassType;
			if (classType != null)
			{
				// Each generic argument folds in as result*27 XOR argHash*27; e.g. with definition
				// hash d and one argument hash a, the result is (d*23*27) ^ (a*27).
				int result = classType.Type.GetHashCode()*23;
				var genericArgs = classType.Arguments;
				foreach (var genArg in genericArgs)
				{
					result = result*27 ^ GetHashCode(genArg)*27;
				}
				return result;
			}
			IMetadataPointerType pointerType = type as IMetadataPointerType;
			// Each pointer level multiplies by 27, so a pointer to a pointer to X hashes to
			// hash(X)*729.
			if (pointerType != null) return GetHashCode(pointerType.Type)*27;
			IMetadataArrayType arrayType = type as IMetadataArrayType;
			// E.g. a rank-2 array whose element hashes to 5 gives 5*27+2 = 137.
			if (arrayType != null) return GetHashCode(arrayType.ElementType)*27 + arrayType.Rank.GetHashCode();
			IMetadataReferenceType refType = type as IMetadataReferenceType;
			// A reference shares its target's hash; Equals still tells the two apart.
			if (refType != null) return GetHashCode(refType.Type);
			IMetadataGenericArgumentReferenceType genericType = type as IMetadataGenericArgumentReferenceType;
			if (genericType != null)
			{
				IMetadataGenericArgument arg =  genericType.Argument;
				return arg.Index.GetHashCode()*27 + arg.Kind.GetHashCode();
			}
			IMetadataFunctionPointerType functionPointerType = type as IMetadataFunctionPointerType;
			if (functionPointerType != null) return functionPointerType.MethodSignature.GetHashCode();
			return 0;
		}

		#endregion
	}
}
