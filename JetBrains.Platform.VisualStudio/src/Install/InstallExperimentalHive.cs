/*
 * An MSBuild task that computes installation data for a product configuration and applies it with
 * LocalInstaller for a given Visual Studio version and root suffix. Execute wraps ExecuteTask,
 * which first preloads the listed assemblies and then builds an Installer inside a short lifetime
 * to obtain the data. It passes that data, the stage parsed from Operation, the macro table and
 * ResolveTargetDirRoot to LocalInstaller.Install. Any exception is logged and turns into a false
 * result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using JetBrains.Application.Install;
using JetBrains.Application.Install.InstallationData;
using JetBrains.DataFlow;
using JetBrains.Util;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.Install
{
  public class InstallExperimentalHive : Task
  {
    /// <summary>
    /// Takes the folder that holds the executing assembly, by converting its code-base URI to a
    /// local path and taking that path's parent.
    /// </summary>
    internal static readonly FileSystemPath ProductBinariesDir = new FileSystemPath(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath).Directory;

    [Required, NotNull] public string Configuration { get; set; }
    [Required] public string Operation { get; set; }
    public ITaskItem[] Preload { get; set; } // assemblies to preload
    [Required, NotNull] public string VsRootSuffix { get; set; }
    [Required, NotNull] public string VsVersion { get; set; }
    
    IEnumerable<string> GetPreload()
    {
      if (Preload != null)
        foreach (var assemblyTask in Preload)
          yield return assemblyTask.ItemSpec;
    }

    protected static IDictionary<string, string> GetMacros()
    {
      return new Dictionary<string, string>
        {
          { InstallationMacroName.SystemFolderX86.ToString(), Environment.SpecialFolder.System.ToFileSystemPath().FullPath },
          { InstallationMacroName.ProductBinariesDir.ToString(), InstallExperimentalHive.ProductBinariesDir.FullPath },
          { InstallationMacroName.OperationTimestamp.ToString(), DateTime.Now.ToString("s") },
        };
    }

    string GetVsRootSuffix()
    {
      // "-" stands for an empty suffix, so a required property can still ask for no suffix.
      return VsRootSuffix == "-" ? "" : VsRootSuffix;
    }
    
    Version GetVsVersion()
    {
      var version = new Version(VsVersion);
      if (version.Major < 0 || version.Minor < 0)
        throw new InvalidOperationException("The Major and Minor components of the VS Version must be specified.");
      if (version.Build >= 0 || version.Revision >= 0)
        throw new InvalidOperationException("The Build and Revision components of the VS Version must not be specified.");
      return new Version(version.Major, version.Minor, 0, 0);
    }

    void ExecuteTask()
    {
      foreach (var filePath in GetPreload())
      {
        // Loads each listed assembly into the current AppDomain before the Installer is built.
        Assembly.LoadFrom(filePath);
      }

      // The Installer lives only for the duration of the lambda; only the InstallationData it
      // returns is used afterwards.
      var installationData = Lifetimes.Using(lifetime => new Installer(lifetime, Configuration, new Installer.InstallerBaseFolders(null, ProductBinariesDir)
          {
            VsVersion = GetVsVersion(),
            VsRootSuffix = GetVsRootSuffix()
          }).GetInstallationData());

      LocalInstaller.Install(installationData, GetOperation(), GetMacros(), ResolveTargetDirRoot, text => Log.LogMessage(MessageImportance.Low, text));
    }

    FileSystemPath ResolveTargetDirRoot(InstallationTargetDirRoot root)
    {
      switch (root)
      {
        case InstallationTargetDirRoot.Product:
          return ProductBinariesDir;
        case InstallationTargetDirRoot.VsPrivateAssemblies:
        case InstallationTargetDirRoot.VsIde:
          // The registry lookup key is the two-part version plus the suffix, for example "10.0"
          // and "Exp" give "10.0Exp".
          var result = RegistrationUtil.GetDevEnvInstallDirFromRegistry(GetVsVersion().ToString(2) + GetVsRootSuffix());
          if (root == InstallationTargetDirRoot.VsIde)
            result = result.Directory.Directory;
          return result;
        default:
          throw new ArgumentOutOfRangeException("root", root, "The target root directory identifier is unsupported.");
      }
    }

    private RegistrationStage GetOperation()
    {
      // Parses the stage name with the enum's type converter; an unknown name throws, which
      // Execute reports as a failure.
      return 
        (RegistrationStage)TypeDescriptor.GetConverter(typeof(RegistrationStage)).ConvertFromInvariantString(Operation);
    }

    public override bool Execute()
    {
      try
      {
        ExecuteTask();
        return true;
      }
      catch (Exception ex)
      {
        var text = Util.ExceptionRenderer.RenderException(ex);
        Log.LogError(text.Message);
        Log.LogMessage(MessageImportance.Normal, text.FullText);
        // Walks the whole chain of inner exceptions so that loader errors nested inside other
        // exceptions are logged too.
        for (var x = ex; x != null; x = x.InnerException)
        {
          var asTypeLoad = x as System.Reflection.ReflectionTypeLoadException;
          if (asTypeLoad != null && asTypeLoad.LoaderExceptions != null)
          {
            foreach (var le in asTypeLoad.LoaderExceptions)
            {
              Log.LogMessage(MessageImportance.Normal, le.ToString());
            }
          }
        }
        return false;
      }
    }
  }
}
