/*
 * Chains several resolvers, asking each in the order given and returning the first non-null access
 * together with the location that resolver reported.
 */
#region Using Directives


using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

#endregion

namespace JetBrains.Metadata.Reader.Impl
{
	public class CombiningAssemblyResolver : IAssemblyResolver
	{
		private readonly IAssemblyResolver[] myResolvers;

		public CombiningAssemblyResolver(params IAssemblyResolver[] resolvers)
		{
			myResolvers = resolvers;
		}

		#region IAssemblyResolver Members

		IMetadataAccess IAssemblyResolver.ResolveAssembly(AssemblyNameInfo name, out FileSystemPath assemblyLocation)
		{
			foreach (IAssemblyResolver resolver in myResolvers)
			{
				IMetadataAccess access = resolver.ResolveAssembly(name, out assemblyLocation);
				if (access != null) return access;
			}
			// When none succeeds, or there are no resolvers, the location is set to null alongside
			// the null result.
			assemblyLocation = null;
			return null;
		}

		#endregion
	}
}
