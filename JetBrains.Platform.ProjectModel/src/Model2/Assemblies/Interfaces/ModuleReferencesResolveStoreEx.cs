namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  using System;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.ProjectModel.Model2.References;

  public static class ModuleReferencesResolveStoreEx
  {
    /// <summary>Resolves module to module reference.</summary>
    [CanBeNull]
    public static IModule ResolveResult([NotNull] this IModuleToModuleReference reference)
    {
      // Checked eagerly because GetSolution is an extension-style call that would otherwise fail
      // later with a less clear exception.
      if (reference == null)
      {
        throw new ArgumentNullException("reference");
      }

      //Not cross-solution.
      var solution = reference.GetSolution();
      // The store is taken from the reference's own solution, so the result reflects only that
      // solution's resolve state.
      var moduleReferencesResolveStore = solution.GetComponent<IModuleReferencesResolveStore>();
      return moduleReferencesResolveStore.GetResolveResult(reference);
    }

    /// <summary>Indicates that module to module reference is resolved.</summary>
    public static bool IsResolved([NotNull] this IModuleToModuleReference reference)
    {
      if (reference == null)
      {
        throw new ArgumentNullException("reference");
      }

      //Not cross-solution.
      var solution = reference.GetSolution();
      var moduleReferencesResolveStore = solution.GetComponent<IModuleReferencesResolveStore>();
      // A null resolve result is the only signal of an unresolved reference; no exception is
      // raised for it.
      return moduleReferencesResolveStore.GetResolveResult(reference) != null;
    }

    /// <summary>Resolves module to assembly reference. Also you can be get path to resolved assembly file via <see cref="IModuleReferencesResolveStore.GetAssemblyPathResolveResult"/>.</summary>
    [CanBeNull]
    public static IAssembly ResolveResult([NotNull] this IModuleToAssemblyReference reference)
    {
      if (reference == null)
      {
        throw new ArgumentNullException("reference");
      }

      //Not cross-solution.
      var solution = reference.GetSolution();
      var moduleReferencesResolveStore = solution.GetComponent<IModuleReferencesResolveStore>();      
      return moduleReferencesResolveStore.GetResolveResult(reference);
    }

    /// <summary>Resolves module to project reference. Also you can be get path to resolved project file via <see cref="IModuleReferencesResolveStore.GetProjectFilePathResolveResult"/>.</summary>
    [CanBeNull]
    public static IProject ResolveResult([NotNull] this IProjectToProjectReference reference)
    {
      if (reference == null)
      {
        throw new ArgumentNullException("reference");
      }

      //Not cross-solution.
      var solution = reference.GetSolution();
      var moduleReferencesResolveStore = solution.GetComponent<IModuleReferencesResolveStore>();
      return moduleReferencesResolveStore.GetResolveResult(reference);
    }

    /// <summary>Resolves module to assembly reference. Also you can be get path to resolved assembly file via <see cref="IModuleReferencesResolveStore.GetAssemblyPathResolveResult"/>.</summary>
    [CanBeNull]
    public static IAssemblyFile ResolveResultAssemblyFile([NotNull] this IModuleToAssemblyReference reference)
    {
      if (reference == null)
      {
        throw new ArgumentNullException("reference");
      }

      //Not cross-solution.
      var solution = reference.GetSolution();
      var moduleReferencesResolveStore = solution.GetComponent<IModuleReferencesResolveStore>();
      // Unlike ResolveResult, this returns the assembly file rather than the IAssembly, and may be
      // null when the reference is unresolved.
      return moduleReferencesResolveStore.GetAssemblyFileResolveResult(reference);
    }

    /// <summary>
    /// Returns true only when one of the project's own references resolves to the given module; a
    /// module that is neither an IProject nor an IAssembly always yields false, and a null module
    /// also yields false.
    /// </summary>
    public static bool IsReferences(this IProject project, IModule module)
    {
      var projectModule = module as IProject;
      if (projectModule != null)
      {
        // Matching is by reference identity against the store's resolve result, so an unresolved
        // reference (null result) never matches.
        if (project.GetProjectReferences().Any(reference => reference.ResolveResult() == projectModule))
        {
          return true;
        }
      }

      // Checked independently of the project branch, so a module implementing both IProject and
      // IAssembly can match through either reference kind.
      var assemblyModule = module as IAssembly;
      if (assemblyModule != null)
      {
        if (project.GetAssemblyReferences().Any(reference => reference.ResolveResult() == assemblyModule))
        {
          return true;
        }
      }

      return false;
    }
  }
}
