/*
 * Extension methods that classify projects and modules by flavour, kind and properties, collect
 * project files under a folder, filter module references by type or name, and resolve a project's
 * output assembly path, file and name. The output assembly file is read from the cookie that
 * ProjectOutputFileManager keeps on ProjectImpl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using JetBrains.Annotations;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Common;
using JetBrains.ProjectModel.Properties.Flavours;
using JetBrains.ProjectModel.Properties.JavaScriptMetroStyle;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.ProjectModel.References;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.ProjectModel
{
  public static class ProjectExtensions
  {
    public static bool IsWebApplication(this IProject project)
    {
      return project.HasFlavour<WebApplicationFlavorBase>();
    }

    [ContractAnnotation("null => false")]
    public static bool IsSharepointWorkflow(this IProject project)
    {
      return project.HasFlavour<SharepointWorkflowFlavorBase>();
    }

    [ContractAnnotation("null => false")]
    public static bool IsWinJSProjectKind([CanBeNull] this IProject project)
    {
      if (project == null)
        return false;

      return project.ProjectProperties is JavaScriptMetroStyleProjectProperties;
    }

    /// <summary>
    /// Solution-level, miscellaneous, SDK and unsupported kinds never get implicit references.
    /// Other kinds get them unless their properties are unknown or unsupported.
    /// </summary>
    public static bool ShouldHaveImplicitReferences(this IProject project)
    {
      switch (project.ProjectKind)
      {
        case ProjectKind.UNSUPPORTED:
        case ProjectKind.MISC_FILES_PROJECT:
        case ProjectKind.SOLUTION_FOLDER:
        case ProjectKind.SOLUTION_PROJECT:
        case ProjectKind.SDK_MODULE:
          return false;
      }

      IProjectProperties properties = project.ProjectProperties;
      return !(properties is UnknownProjectProperties) && !(properties is UnsupportedProjectProperties);
    }

    public static bool IsMetroStyleProject(this IProject project)
    {
      return project.HasFlavour<MetroStyleAppFlavor>();
    }

    public static bool CanBeWindowsWebProject([CanBeNull] this IProjectFile projectFile)
    {
      if (projectFile == null)
        return false;
      // Hands off to the project overload, which also handles a null project.
      return projectFile.GetProject().CanBeWindowsWebProject();
    }

    public static bool CanBeWindowsWebProject([CanBeNull] this IProject project)
    {
      if (project == null)
        return false;
      // A WinJS project qualifies directly; otherwise only an SDK module that reports a
      // Metro-style SDK qualifies.
      if (project.IsWinJSProjectKind())
        return true;
      var sdkModule = project as ISdkModule;
      return sdkModule != null && sdkModule.IsMetroStyleSdk();
    }

    /// <summary>
    /// Projects are judged by a WINMDOBJ output type in their build settings. Assemblies are judged
    /// by any file with a winmd extension in any case, such as "Foo.WinMD". Any other module
    /// returns false.
    /// </summary>
    public static bool IsWinmdModule(this IModule module)
    {
      var project = module as IProject;
      if (project != null)
      {
        var projectBuildSettings = project.BuildSettings as IManagedProjectBuildSettings;
        return projectBuildSettings != null && projectBuildSettings.OutputType == ProjectOutputType.WINMDOBJ;
      }

      var assembly = module as IAssembly;
      if (assembly != null)
        return assembly.GetFiles().Any(file => file.Location.ExtensionNoDot.Equals("winmd", StringComparison.OrdinalIgnoreCase));

      return false;
    }

    public static IEnumerable<IProjectFile> GetAllProjectFiles([CanBeNull] this IProjectFolder projectFolder, Predicate<IProjectFile> predicate = null)
    {
      // A null folder yields the shared empty list instead of throwing.
      if (projectFolder == null) return EmptyList<IProjectFile>.InstanceList;

      // A null predicate means every file is collected.
      var collector = new ProjectFileCollector(predicate ?? JetPredicate<IProjectFile>.True);
      projectFolder.Accept(collector);
      return collector.ProjectFiles;
    }

    /// <summary>
    /// Gathers matching files in visit order into a list that it exposes directly.
    /// </summary>
    private class ProjectFileCollector : RecursiveProjectVisitor
    {
      private readonly Predicate<IProjectFile> myPredicate;
      private readonly List<IProjectFile> myProjectFiles = new List<IProjectFile>();

      public ProjectFileCollector(Predicate<IProjectFile> predicate)
      {
        myPredicate = predicate;
      }

      public IEnumerable<IProjectFile> ProjectFiles
      {
        get { return myProjectFiles; }
      }

      public override void VisitProjectFile(IProjectFile projectFile)
      {
        if (myPredicate(projectFile))
          myProjectFiles.Add(projectFile);
        // Calling the base keeps the recursive traversal going below the file.
        base.VisitProjectFile(projectFile);
      }
    }

    /// <summary>
    /// Materialized into a new list, so later reference changes do not affect the result.
    /// </summary>
    public static ICollection<IProjectToAssemblyReference> GetAssemblyReferences(this IProject project)
    {
      return project.GetModuleReferences().OfType<IProjectToAssemblyReference>().ToList();
    }

    public static ICollection<IProjectToProjectReference> GetProjectReferences(this IProject project)
    {
      return project.GetModuleReferences().OfType<IProjectToProjectReference>().ToList();
    }

    public static IProjectToModuleReference GetModuleReference(this IProject project, [NotNull] string moduleName)
    {
      // Returns the first reference whose name matches, ignoring case, or null if none does.
      return project.GetModuleReferences().FirstOrDefault(reference => String.Equals(moduleName, reference.Name, StringComparison.OrdinalIgnoreCase));
    }

    public static bool HasReferenceToWindowsWinmd(this IProject project)
    {
      return project.GetModuleReference("Windows") != null;
    }

    /// <summary>
    /// Returns an empty path unless both the build settings and the active configuration are
    /// managed.
    /// </summary>
    [NotNull]
    public static FileSystemPath GetOutputAssemblyPath(this IProject project)
    {
      var buildSettings = project.BuildSettings as IManagedProjectBuildSettings;
      if (buildSettings == null)
        return FileSystemPath.Empty;

      var configuration = project.ActiveConfiguration as IManagedProjectConfiguration;
      if (configuration == null)
        return FileSystemPath.Empty;

      return configuration.OutputAssemblyFilePath;
    }

    /// <summary>
    /// Null for non-ProjectImpl projects, and when no cookie is held, for example because the
    /// output path was empty or the project is being closed.
    /// </summary>
    [CanBeNull]
    public static IAssemblyFile GetOutputAssemblyFile(this IProject project)
    {
      var projectImpl = project as ProjectImpl;
      if (projectImpl == null)
        return null;
      if (projectImpl.OutputAssemblyFileCookie == null)
        return null;

      return projectImpl.OutputAssemblyFileCookie.AssemblyFile;
    }

    /// <summary>
    /// Tries AssemblyShortName first, then the registered output file name without its extension,
    /// then the project name. Example: with an empty short name and output "bin\Foo.dll", the
    /// result is "Foo".
    /// </summary>
    public static string GetOutputAssemblyName(this IProject project)
    {
      var buildSettings = project.BuildSettings as IManagedProjectBuildSettings;
      string shortName;
      if (buildSettings != null)
      {
        shortName = buildSettings.AssemblyShortName;
        if (!string.IsNullOrEmpty(shortName))
          return shortName;
      }

      var file = project.GetOutputAssemblyFile();
      if (file != null)
        return file.Location.NameWithoutExtension;

      return project.Name;
    }
  }
}
