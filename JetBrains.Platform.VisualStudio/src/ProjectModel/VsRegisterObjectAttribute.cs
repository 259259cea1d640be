/*
 * Declares two assembly-level attributes and an installer for the first of them.
 * VSRegisterExtenderAttribute only carries a name and two GUIDs parsed from strings. For each
 * VSRegisterObjectAttribute, the installer produces HKCR registry values under the Visual Studio
 * hive's CLSID key for the type's GUID. These describe an in-process COM server hosted through
 * mscoree.dll, with the class name, threading model and a code base in the product binaries
 * directory.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.VsIntegration.Application;

namespace JetBrains.VsIntegration.ProjectModel
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class VSRegisterObjectAttribute : Attribute
  {
    private readonly Type myType;

    public VSRegisterObjectAttribute(Type type)
    {
      myType = type;
    }

    public Type Type
    {
      get { return myType; }
    }
  }


  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class VSRegisterExtenderAttribute : Attribute
  {
    private readonly string myName;
    private readonly Guid myCATID;
    private readonly Guid myGuid;


    /// <summary>
    /// Both GUID strings are parsed at construction, guid before catid, so a badly formatted string
    /// throws FormatException here rather than when the properties are read.
    /// </summary>
    public VSRegisterExtenderAttribute(string name, string catid, string guid)
    {
      myName = name;
      myGuid = new Guid(guid);
      myCATID = new Guid(catid);
    }

    public string Name
    {
      get { return myName; }
    }

    public Guid CATID
    {
      get { return myCATID; }
    }

    public Guid Guid
    {
      get { return myGuid; }
    }
  }


  [AssemblyAttributeInstaller(typeof (VSRegisterObjectAttribute), InstallerVsVersionAffinity.Specific)]
  public sealed class VsRegisterObjectInstaller : IAssemblyAttributeInstaller<VSRegisterObjectAttribute>
  {
    public const string RegExtenderSuffix = "CLSID";

    JetBrains.Application.Install.InstallationData.InstallationData IAssemblyAttributeInstaller<VSRegisterObjectAttribute>.Install([NotNull] Installer installer, System.Reflection.Assembly assembly, [NotNull] VSRegisterObjectAttribute attribute)
    {
      if (installer == null) throw new ArgumentNullException("installer");
      if (attribute == null) throw new ArgumentNullException("attribute");

      // The key path has the form <VS registry path for installer.VsHive>\CLSID\{type GUID}, where
      // the "B" format wraps the GUID in braces.
      string registryLocation = string.Format(@"{0}\{1}\{2}", VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive), RegExtenderSuffix, attribute.Type.GUID.ToString("B"));

      // No keys are listed, only values, and every value goes to HKCR under the one key. Paths use
      // $(…) installation macros for the system and product binaries directories rather than
      // literal locations. The code base is the defining assembly's simple name plus .dll.
      return new InstalledRegistry(
        EmptyList<InstalledRegistryKey>.InstanceList,
        new[]
          {
            new InstalledRegistryValue(InstalledRegistryHive.Hkcr, registryLocation, "", attribute.Type.FullName),
            new InstalledRegistryValue(InstalledRegistryHive.Hkcr, registryLocation, "InProcServer32", String.Format("$({0})\\mscoree.dll", InstallationMacroName.SystemDir)),
            new InstalledRegistryValue(InstalledRegistryHive.Hkcr, registryLocation, "Class", attribute.Type.FullName),
            new InstalledRegistryValue(InstalledRegistryHive.Hkcr, registryLocation, "Assembly", ""),
            new InstalledRegistryValue(InstalledRegistryHive.Hkcr, registryLocation, "CodeBase",
              String.Format("$({0})\\{1}.dll", InstallationMacroName.ProductBinariesDir, attribute.Type.Assembly.GetName().Name)),
            new InstalledRegistryValue(InstalledRegistryHive.Hkcr, registryLocation, "ThreadingModel", "Both")
          }).ToInstallationData();
    }
  }
}
