/*
 * Finds BizTalk assemblies that exist on disk and turns them into assembly reference descriptors
 * for a project. GetHiddenReferences resolves each name in a fixed table to a file path. It tries
 * the BizTalk install path read from the registry, a folder under Common Program Files, or the
 * project's platform folders. AddBizTalkHiddenReferences then wraps each file it found, skipping
 * names already in the caller's set and adding new ones to it. The only state kept is the platform
 * manager, used to look up platform folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;
using Microsoft.Win32;

namespace JetBrains.VsIntegration.ProjectModel
{
  [ShellComponent]
  public class BizTalkReferencesHelper
  {
    /// <summary>
    /// Supplies the platform folders of a project's target platform, through GetSystemDirectory.
    /// </summary>
    private readonly PlatformManager myPlatformManager;

    public BizTalkReferencesHelper(PlatformManager platformManager)
    {
      myPlatformManager = platformManager;
    }

    private IEnumerable<FileSystemPath> GetHiddenReferences(IProject project)
    {
      // Each key is an assembly file name without ".dll", possibly with a subfolder. A true value
      // sends the lookup to the BizTalk install path first, and a false value never does.
      var knownBizTalkHiddenReferences = new Dictionary<string, bool>
                                           {
                                             {"Microsoft.XLANGs.BaseTypes", true},
                                             {"Microsoft.XLANGs.RuntimeTypes", true},
                                             {"Microsoft.BizTalk.Interop.Agent", true},
                                             {"Microsoft.BizTalk.Pipeline", true},
                                             {"Microsoft.BizTalk.Messaging", true},
                                             {"Microsoft.XLANGs.Engine", true},
                                             {"Microsoft.XLANGs.BizTalk.Engine", true},
                                             {"Microsoft.BizTalk.GlobalPropertySchemas", true},
                                             {"Microsoft.RuleEngine", false},
                                             {"Microsoft.XLANGs.BizTalk.ProcessInterface", true},
                                             {"System", false},
                                             {"System.Xml", false},
                                             {"System.Data", false},
                                             {"System.Web.Services", false},
                                             {"Developer Tools\\Microsoft.BizTalk.TestTools", true},
                                             {"Microsoft.BizTalk.TOM", false},
                                           };

      var bizstudioDirectory = GetBizStudioDirectory();
      var systemFolders = GetSystemDirectory(project).ToList();
      var commonProgramFilesMicrosoftBizTalkPath = Environment.SpecialFolder.CommonProgramFiles.ToFileSystemPath().Combine(@"Microsoft BizTalk");

      var paths = new List<FileSystemPath>();
      foreach (string assembly in knownBizTalkHiddenReferences.Keys)
      {
        FileSystemPath systemPath;

        // For example, with InstallPath set, "Microsoft.XLANGs.Engine" becomes
        // InstallPath\Microsoft.XLANGs.Engine.dll. When the install path is unknown, true entries
        // fall through to the branches below.
        if (knownBizTalkHiddenReferences[assembly] && !bizstudioDirectory.IsEmpty)
        {
          systemPath = bizstudioDirectory.Combine(assembly + ".dll");
        }
        // Добавляем хаки:
        //   add redist assembly: %CommonProgramFiles%\Microsoft BizTalk\Microsoft.RuleEngine.dll
        //   add redist assembly: %CommonProgramFiles%\Microsoft BizTalk\Microsoft.BizTalk.TOM.dll
        else if (assembly == "Microsoft.RuleEngine" || assembly == "Microsoft.BizTalk.TOM")
        {
          systemPath = commonProgramFilesMicrosoftBizTalkPath.Combine(assembly + ".dll");
        }
        else
        {
          // Takes the first platform folder that holds the file, for example System.Xml.dll. If no
          // folder does, the path is Empty.
          systemPath = systemFolders.Select(x => x.Combine(assembly + ".dll")).
            Where(path => path.ExistsFile).FirstOrDefault(FileSystemPath.Empty);
        }

        // Whichever branch chose the path, a file that doesn't exist is dropped, so only existing
        // files are returned.
        if (systemPath.ExistsFile)
        {
          paths.Add(systemPath);
        }
      }

      return paths;
    }

    public IEnumerable<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>
      AddBizTalkHiddenReferences(ProjectImpl project, JetHashSet<string> referencedAssemblyNames)
    {
      var result = new List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>();

      // referencedAssemblyNames is both read and updated: a name already in it is skipped, and
      // each name added here also blocks later duplicates within this loop.
      foreach (FileSystemPath filePath in GetHiddenReferences(project))
      {
        // When no assembly name can be read from the file, its file name without extension is used
        // as the name.
        AssemblyNameInfo assemblyName = filePath.GetAssemblyName() ?? new AssemblyNameInfo {Name = filePath.NameWithoutExtension};

        if (referencedAssemblyNames.Contains(assemblyName.Name))
          continue;

        referencedAssemblyNames.Add(assemblyName.Name);
        var descriptor = new ProjectToAssemblyReferenceDescriptor(assemblyName, filePath);
        result.Add(new Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>(descriptor,
          new ProjectReferenceProperties()));
      }

      return result;
    }

    [NotNull]
    private static FileSystemPath GetBizStudioDirectory()
    {
      try
      {
        // Reads InstallPath under the BizTalk Server key of HKLM. A missing key, or any exception
        // while reading, yields Empty.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\BizTalk Server\3.0"))
          if (key != null)
            return FileSystemPath.TryParse((string) key.GetValue("InstallPath"));
      }
      catch
      {
      }
      return FileSystemPath.Empty;
    }

    private IEnumerable<FileSystemPath> GetSystemDirectory(IProject project)
    {
      // Uses the default platform when the project's platform ID has no info.
      PlatformInfo platform = myPlatformManager.GetPlatformInfo(project.PlatformID) ??
                              myPlatformManager.GetDefaultPlatformInfo();
      return platform.PlatformFolders;
    }
    }
}
