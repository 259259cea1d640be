using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Install.InstallationData
{
  /// <summary>
  /// What an installation writes: registry keys and values, and folders of files. The installers
  /// each return a piece, and the pieces are merged into one.
  /// </summary>
  public class InstallationData
  {
    [NotNull] private readonly InstalledRegistry myRegistry = new InstalledRegistry();
    [NotNull] private readonly IList<InstalledFolder> myFolders = new List<InstalledFolder>();

    public InstallationData()
    {
    }

    public InstallationData([NotNull] InstalledRegistry registry)
    {
      if (registry == null) throw new ArgumentNullException("registry");
      myRegistry.MergeWith(registry);
    }

    public InstallationData([NotNull] InstalledRegistry registry, [NotNull] IEnumerable<InstalledFolder> folders)
      : this(registry)
    {
      if (folders == null) throw new ArgumentNullException("folders");
      myFolders.AddRange(folders);
    }

    public InstallationData([NotNull] InstalledFolder folder)
    {
      if (folder == null) throw new ArgumentNullException("folder");
      myFolders.Add(folder);
    }

    [NotNull]
    public InstalledRegistry Registry
    {
      get { return myRegistry; }
    }

    [NotNull]
    public IList<InstalledFolder> Folders
    {
      get { return myFolders; }
    }

    /// <summary>
    /// Appends the registry entries and folders of <paramref name="addon"/>.
    /// </summary>
    public void MergeWith([NotNull] InstallationData addon)
    {
      if (addon == null) throw new ArgumentNullException("addon");
      myRegistry.MergeWith(addon.Registry);
      myFolders.AddRange(addon.Folders);
    }

    public void RemoveDuplicates()
    {
      myRegistry.RemoveDuplicates();
    }

    /// <exception cref="InvalidOperationException">Incorrect installation data.</exception>
    public void AssertValid()
    {
      myRegistry.AssertValid();
      foreach (InstalledFolder folder in myFolders)
        folder.AssertValid();
      // Two folders under one Id would make the Id ambiguous.
      var duplicate = myFolders.GroupBy(folder => folder.Id).FirstOrDefault(group => group.Count() > 1);
      if (duplicate != null)
        throw new InvalidOperationException(string.Format("The folder ID {0} is used more than once.", duplicate.Key));
    }
  }
}
