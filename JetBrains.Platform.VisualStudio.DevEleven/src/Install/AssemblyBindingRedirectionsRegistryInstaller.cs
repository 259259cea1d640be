/*
 * For Visual Studio 11 and later, builds registry installation data that records one binding
 * redirection per installable product assembly under the HKLM Visual Studio registry path of the
 * installer's hive. Each assembly gets a subkey named by a name-based UUID of product and assembly
 * name, so the same pair always yields the same key. That subkey holds name, publicKeyToken,
 * culture, codeBase, oldVersion and newVersion values. Nothing is produced when the Visual Studio
 * version is older or the executing assembly has no strong name.
 */
namespace JetBrains.VsIntegration.DevEleven.Src.Install
{
  using System;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.Application.Install;
  using static JetBrains.Application.Install.BindingRedirectionsInstaller;
  using JetBrains.Application.Install.InstallationData;
  using JetBrains.Build.AllAssemblies;
  using JetBrains.Metadata.Utils;
  using JetBrains.VsIntegration.Application;
  using JetBrains.Util;

  [StaticInstaller(InstallerVsVersionAffinity.Specific)]
  public class AssemblyBindingRedirectionsRegistryInstaller : IStaticInstaller
  {
    /// <summary>
    /// Namespace for the name-based UUIDs; changing it changes every generated subkey name.
    /// </summary>
    private static readonly Guid UuidNamespace = new Guid("{CD3EEB0F-8632-4B95-AC49-ACCE1E1DE7BA}");

    private static Guid GenerateBindingRedirectionSectionGuid([NotNull] Installer installer,
      [NotNull] AssemblyNameInfo assembly)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");
      if (assembly == null)
        throw new ArgumentNullException("assembly");

      // For product P and assembly A the hashed name is "P::A", so reinstalling the same product
      // writes to the same subkey.
      return Uuid.NewUuid(UuidNamespace, installer.ApplicationDescriptor.ProductName + "::" + assembly.Name);
    }

    [NotNull]
    private static InstalledRegistryKey GetBindingRedirectionRegistryKey([NotNull] Installer installer)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");

      // The path depends on installer.VsHive, so each hive gets its own redirection keys.
      var registryPath = VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive);
      return new InstalledRegistryKey(InstalledRegistryHive.Hklm, registryPath).
        CreateKey("RuntimeConfiguration\\dependentAssembly\\bindingRedirection");
    }

    [CanBeNull]
    InstallationData IStaticInstaller.InstallStatic([NotNull] Installer installer)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");

      // For example, version 10.0 returns null and nothing is written.
      if (installer.VsVersion.Major < 11)
      {
        return null;
      }

      var assemblyname = System.Reflection.Assembly.GetExecutingAssembly().GetNameInfo();
      var publicKeyToken = assemblyname.GetPublicKeyToken();
      // A null or empty token means the executing assembly is not strong-named; the installer logs
      // and writes nothing.
      if (publicKeyToken == null || publicKeyToken.Length == 0)
      {
        Logger.LogMessage(
          "Skipping writing Assembly Binding Redirections to the Registry because the current assembly does not have a strong name.");
        return null;
      }

      var result = new InstalledRegistry();
      var bindingRedirectionRegistryKey = GetBindingRedirectionRegistryKey(installer);

      // Flattens every installable kind's configured assemblies into items carrying their kind and
      // resolved source folder; the folder is resolved once per assembly, not once per kind.
      foreach (var i in
        AssemblyKind.AllInstallableKinds(installer).SelectMany(kind => kind.GetAssembliesInConfiguration(installer).
          Select(assxml =>
          new
            {
              Kind = kind,
              Folder = kind.ResolveFolder(installer.SourceFoldersResolver),
              Assembly = assxml
            }
          )))
      {
        var assemblyPath = i.Folder.FindAssemblyFile(i.Assembly.Name);
        var assemblyName = assemblyPath.GetAssemblyName();
        // An unreadable assembly aborts the whole installation rather than skipping that assembly.
        if (assemblyName == null)
          throw new InvalidOperationException(string.Format("Assembly name cannot be obtained from {0}.",
            assemblyPath.QuoteIfNeeded()));

        var bindingRedirection = new AssemblyBindingRedirections(assemblyName, i.Kind);
        // The "B" format wraps the GUID in braces, giving key names such as {xxxxxxxx-...}.
        var section = bindingRedirectionRegistryKey.CreateKey(
          GenerateBindingRedirectionSectionGuid(installer, assemblyName).ToString("B"));
        result.Keys.Add(section);

        result.Values.Add(section.CreateValue("name", assemblyName.Name));
        result.Values.Add(section.CreateValue("publicKeyToken", bindingRedirection.PublicKeyTokenString));
        result.Values.Add(section.CreateValue("culture", bindingRedirection.Culure));
        // Points at the product binaries macro plus the file name, not at the source folder the
        // file was found in.
        result.Values.Add(
          section.CreateValue("codeBase", string.Format("$({0})\\{1}", InstallationMacroName.ProductBinariesDir,
            assemblyPath.Name)));
        result.Values.Add(section.CreateValue("oldVersion", bindingRedirection.OldVersionString));
        result.Values.Add(section.CreateValue("newVersion", bindingRedirection.NewVersionString));
      }

      return result.ToInstallationData();
    }
  }
}
