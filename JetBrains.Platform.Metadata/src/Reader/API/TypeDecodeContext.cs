/*
 * Holds the generic parameters in scope while decoding a signature: those of a type, and
 * optionally those of a method. Arrays are stored as passed, and the one-argument constructor
 * leaves MethodArguments null, as CreateContextFromType does.
 */
#region Using Directives

using JetBrains.Util;

#endregion

namespace JetBrains.Metadata.Reader.API
{
	public class TypeDecodeContext
	{
		private readonly IMetadataGenericArgument[] myTypeArguments;
		private readonly IMetadataGenericArgument[] myMethodArguments;

		public TypeDecodeContext(IMetadataGenericArgument[] typeArguments)
		{
			myTypeArguments = typeArguments;
		}

		public TypeDecodeContext(IMetadataGenericArgument[] typeArguments, IMetadataGenericArgument[] methodArguments)
			: this(typeArguments)
		{
			myMethodArguments = methodArguments;
		}

		public IMetadataGenericArgument[] TypeArguments
		{
			get { return myTypeArguments; }
		}

		public IMetadataGenericArgument[] MethodArguments
		{
			get { return myMethodArguments; }
		}

		public static TypeDecodeContext CreateContextFromType(IMetadataTypeInfo type)
		{
			return new TypeDecodeContext(type.GenericParameters);
		}

		public static TypeDecodeContext CreateContextFromMethod(IMetadataMethod method)
		{
			// The type parameters come from the declaring type, and the method's own come from the
			// method.
			return new TypeDecodeContext(method.DeclaringType.GenericParameters, method.GenericArguments);
		}
	}
}
