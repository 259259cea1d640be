/*
 * Names a type by assembly, namespace and simple name; Nil has no assembly and empty names.
 * FullName joins namespace and name with a dot, e.g. "System" and "String" give "System.String".
 * It uses the bare name when the namespace is null or empty.
 */
#region Using Directives

using System.Runtime.InteropServices;

using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util.dataStructures;

#endregion

namespace JetBrains.Metadata.Reader.API
{
	[StructLayout(LayoutKind.Auto)]
	public struct MetadataTypeReference
	{
		public static readonly MetadataTypeReference Nil = new MetadataTypeReference(null, string.Empty, string.Empty);

		[CanBeNull]
		public readonly AssemblyNameInfo AssemblyName;

		[NotNull]
		public readonly string NamespaceName;

		[NotNull]
		public readonly string TypeName;

		public MetadataTypeReference([CanBeNull] AssemblyNameInfo assemblyName, [NotNull] string namespaceName, [NotNull] string typeName)
		{
			AssemblyName = assemblyName;
			NamespaceName = namespaceName;
			TypeName = typeName;
		}

		public StringConcat FullName
		{
			get
			{
				if (!string.IsNullOrEmpty(NamespaceName)) return new StringConcat(NamespaceName, ".", TypeName);
				return new StringConcat(TypeName);
			}
		}
	}
}
