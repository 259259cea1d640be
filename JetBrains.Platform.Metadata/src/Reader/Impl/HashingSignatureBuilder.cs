/*
 * Implements the signature and type builders over Hash values, so decoding a method or type
 * signature yields a fingerprint instead of objects. Leaf types seed a new hash: well-known
 * element types from their code, generic parameters from their index plus a 'T' or 'M' marker, and
 * class types through the supplied token callback. Each wrapping constructor appends a marker
 * character and any nested hashes to the hash it wraps. The same instance serves as both builders.
 */
#region Using Directives

using System;

using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.ReSharper.Psi.Dependencies;

#endregion

namespace JetBrains.Metadata.Reader.Impl
{
	public class HashingSignatureBuilder : IMethodSignatureBuilder<Hash, Hash>, ITypeBuilder<Hash, Hash>
	{
		private readonly Func<MetadataToken, Hash> myTypeTokenPresenter;

		public HashingSignatureBuilder(Func<MetadataToken, Hash> typeTokenPresenter)
		{
			myTypeTokenPresenter = typeTokenPresenter;
		}

		#region IMethodSignatureBuilder<Hash,Hash> Members

		/// <summary>
		/// The count is ignored; method generic parameters are told apart by the 'M' marker
		/// instead.
		/// </summary>
		public ITypeBuilder<Hash, Hash> GetTypeBuilder(uint methodGenericArgumentsCount)
		{
			return this;
		}

		public Hash BuildMethodSignature(bool isVararg, bool hasThis, uint genericArgumentsCount, Hash returnType, Hash[] parameterTypes, Hash[] varargParameterTypes)
		{
			// Starts from the return type, then mixes in both flags, the generic count, and each
			// parameter and vararg parameter hash in order.
			Hash hash = returnType;
			hash.PutBool(isVararg);
			hash.PutBool(hasThis);
			hash.PutInt((int)genericArgumentsCount);
			for (int i = 0; i < parameterTypes.Length; i++)
			{
				hash.PutHash(parameterTypes[i]);
			}
			for (int i = 0; i < varargParameterTypes.Length; i++)
			{
				hash.PutHash(varargParameterTypes[i]);
			}
			return hash;
		}

		public IMethodSignatureBuilder<Hash, Hash> MethodSignatureBuilder
		{
			get { return this; }
		}

		#endregion

		#region ITypeBuilder<Hash,Hash> Members

		public Hash BuildWellKnownType(ElementType type)
		{
			return new Hash((int)(byte)type);
		}

		public Hash BuildPointerType(Hash type)
		{
			type.PutChar('*');
			return type;
		}

		public Hash BuildReferenceType(Hash type)
		{
			type.PutChar('&');
			return type;
		}

		public Hash BuildClassType(MetadataToken typeDefOrRefOrSpecToken)
		{
			// The caller's callback decides how a class token becomes a hash.
			return myTypeTokenPresenter(typeDefOrRefOrSpecToken);
		}

		public Hash BuildGenericInst(Hash type, Hash[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				type.PutHash(args[i]);
			}
			return type;
		}

		public Hash BuildTypeGenericArgument(uint index)
		{
			Hash hash = new Hash((int)index);
			hash.PutChar('T');
			return hash;
		}

		public Hash BuildMethodGenericArgument(uint index)
		{
			Hash hash = new Hash((int)index);
			hash.PutChar('M');
			return hash;
		}

		public Hash BuildFunctionPointer(Hash fnsig)
		{
			fnsig.PutChar('*');
			return fnsig;
		}

		public Hash BuildArrayType(Hash elementType, uint rank, uint[] sizes, int[] lBounds)
		{
			Hash hash = elementType;
			hash.PutChar('A');
			// Rank, then each size, then each lower bound are fed in; null size or bound arrays
			// are skipped.
			hash.PutInt((int)rank);
			if (sizes != null)
			{
				for (int i = 0; i < sizes.Length; i++)
				{
					hash.PutInt((int)sizes[i]);
				}
			}
			if (lBounds != null)
			{
				for (int i = 0; i < lBounds.Length; i++)
				{
					hash.PutInt((int)lBounds[i]);
				}
			}
			return hash;
		}

		public Hash BuildArrayType(Hash elementType)
		{
			elementType.PutChar('A');
			return elementType;
		}

		public Hash AddRequiredModifier(Hash type, Hash modifier)
		{
			type.PutChar('R');
			type.PutHash(modifier);
			return type;
		}

		public Hash AddOptionalModifier(Hash type, Hash modifier)
		{
			type.PutChar('O');
			type.PutHash(modifier);
			return type;
		}

		public Hash AddPinnedConstraint(Hash type)
		{
			type.PutChar('P');
			return type;
		}

		public Hash BuildUndecodedType()
		{
			// Every undecodable type gets this same fixed hash.
			return new Hash(0x181CD);
		}

		#endregion
	}
}
