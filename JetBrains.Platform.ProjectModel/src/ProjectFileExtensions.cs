using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [ShellComponent]
  public class ProjectFileExtensions : IProjectFileExtensions
  {
    private readonly IEnumerable<IFileExtensionMapping> myMappings;

    private readonly IProjectFileTypes myProjectFileTypes;
    private IDictionary<string, ProjectFileType> myCache;

    public ProjectFileExtensions(Lifetime lifetime, IViewable<IFileExtensionMapping> extensionMappings, IProjectFileTypes projectFileTypes)
    {
      // Whenever the mapping set changes during the lifetime, the cache is dropped so lookups
      // reflect the new mappings.
      myMappings = extensionMappings.ToLiveEnumerableAndInvalidate(lifetime, Invalidate);
      myProjectFileTypes = projectFileTypes;
    }

    private void Invalidate()
    {
      myCache = null;
    }

    #region Implementation of IProjectFileExtensions

    [Obsolete("Inject me")]
    public static IProjectFileExtensions Instance { get { return Application.PlatformObsoleteStatics.Instance.GetComponent<IProjectFileExtensions>(); } }

    /// <summary>
    /// Get project file type by filename extension
    /// </summary>
    /// <param name="extension">Filename extension</param>
    /// <returns>Corresponding project file type</returns>
    /// <returns>Unknown ProjectFileType in case file extension is not recognized</returns>
    public ProjectFileType GetFileType(string extension)
    {
      // basically we need a get-or-add dictionary here
      var cache = myCache;
      // Double-checked creation under a lock, so concurrent first callers end up sharing one
      // dictionary.
      if (cache == null)
      {
        lock (this)
        {
          cache = myCache;
          if (cache == null)
            myCache = cache = new Dictionary<string, ProjectFileType>();
        }
      }

      // The dictionary reads and writes below are locked separately; concurrent callers may compute the
      // same extension twice, and the last write wins.
      ProjectFileType type;
      lock (cache)
      {
        if (cache.TryGetValue(extension, out type))
          return type;
      }

      var value = CalcValue(extension);
      lock (cache)
        cache[extension] = value;
      return value;
    }

    /// <summary>
    /// Collects the types every mapping offers for the extension, keeping only registered ones;
    /// with none it yields Unknown.
    /// </summary>
    private ProjectFileType CalcValue(string extension)
    {
      var projectFileTypes = myMappings
        .SelectMany(mapping => mapping.GetFileTypes(extension))
        .Intersect(myProjectFileTypes.All) // only take file types that are registered
        .Distinct()
        .ToList();

      if (projectFileTypes.Count == 0)
        return UnknownProjectFileType.Instance;

      if (projectFileTypes.Count == 1)
        return projectFileTypes[0];

      // one of a kind - take the derived one
      if (projectFileTypes.Count == 2)
      {
        // With exactly two candidates where one derives from the other, the more derived one wins.
        // For example, Razor and RazorCSharp give RazorCSharp.
        if (projectFileTypes[0].GetType().IsInstanceOfType(projectFileTypes[1]))
          return projectFileTypes[1];

        if (projectFileTypes[1].GetType().IsInstanceOfType(projectFileTypes[0]))
          return projectFileTypes[0];
      }
      // ambiguity - take anything
      return projectFileTypes.First();
    }

    /// <summary>
    /// Get file extensions defined for given project file type.
    /// </summary>
    /// <param name="fileType">Project file type</param>
    /// <returns>Returns file extensions defined for given project file type</returns>
    public IEnumerable<string> GetExtensions(ProjectFileType fileType)
    {
      // Unregistered types get no extensions, even when a mapping lists some for them.
      if (!myProjectFileTypes.All.Contains(fileType))
        return EmptyList<string>.InstanceList;
      return myMappings.SelectMany(mapping => mapping.GetExtensions(fileType));
    }

    #endregion
  }
}
