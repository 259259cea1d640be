/*
 * Resolves referenced assemblies first through the base class's lookup in the given GAC folders,
 * then by looking for Name.dll in the directory of the assembly whose references are being
 * resolved.
 */
#region Using Directives


using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

#endregion

namespace JetBrains.Metadata.Reader.API
{
	public class ReferencesAssemblyResolver : GacAssemblyResolver
	{
		private readonly FileSystemPath myOriginalAssembly;

		public ReferencesAssemblyResolver([NotNull] FileSystemPath originalAssembly, FileSystemPath gacPath, FileSystemPath gacPath40)
			: base(gacPath, gacPath40)
		{
			if (originalAssembly == null)
				throw new System.ArgumentNullException("originalAssembly");
			myOriginalAssembly = originalAssembly;
		}

		protected override FileSystemPath Resolve(AssemblyNameInfo name)
		{
			FileSystemPath asmPath = base.Resolve(name);
			if (asmPath != null) return asmPath;

			FileSystemPath localPath = myOriginalAssembly.Directory.Combine(name.Name + ".dll");
			if (localPath.ExistsFile)
			{
				AssemblyNameInfo nameInfo = localPath.GetAssemblyName();
				// A file found there is accepted only when its name and version match the request;
				// otherwise null is returned.
				if (nameInfo.CompareNameAndVersion(name)) return localPath;
			}
			return null;
		}
	}
}
