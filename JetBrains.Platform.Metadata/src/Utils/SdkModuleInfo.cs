/*
 * Holds what is known about one SDK: its name, version, identity, platform flag and applicability,
 * taken from its manifest, plus file collections filled as files are discovered. AddContentItem
 * sorts each discovered file. Files that resolve to an assembly name go to NestedAssemblies, and
 * all others go to both ContentFiles and HierarchyItems. The collections are exposed as live
 * mutable objects, so callers can also add parent directories straight to HierarchyItems.
 * RetriveAdditionalInfo records manifest dependencies, and the dump methods print the data
 * relative to the manifest path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
{
  public class SdkModuleInfo
  {
    private readonly string myIdentity;
    private readonly string myVersion;
    private readonly bool myIsPlatformSdk;
    private readonly SdkAppliesTo myAppliesTo;

    private readonly FileSystemPath myManifestPath;
    private readonly string mySdkName;
    private readonly FileSystemPath myRootFolderForContentFiles;
    /// <summary>
    /// A plain list, so adding the same assembly twice keeps both copies. The two hash sets below
    /// drop repeats.
    /// </summary>
    private readonly ICollection<FileSystemPath> myNestedAssemblies = new List<FileSystemPath>();

    private readonly JetHashSet<FileSystemPath> myContentFiles = new JetHashSet<FileSystemPath>();
    private readonly JetHashSet<FileSystemPath> myHierarchyItems = new JetHashSet<FileSystemPath>();
    private readonly List<string> mySdkDependencies = new List<string>();

    public SdkModuleInfo(string sdkName, FileSystemPath sdkManifestPath, FileSystemPath contentRootPath, string identity,
                         string version, bool isPlatformSdk, SdkAppliesTo appliesTo)
    {
      myManifestPath = sdkManifestPath;
      myIdentity = identity;
      myVersion = version;
      myIsPlatformSdk = isPlatformSdk;
      myAppliesTo = appliesTo;
      mySdkName = sdkName;
      myRootFolderForContentFiles = contentRootPath;
    }

    public string Identity { get { return myIdentity; } }
    public FileSystemPath ManifestPath { get { return myManifestPath; } }
    public ICollection<FileSystemPath> NestedAssemblies { get { return myNestedAssemblies; } }

    /// <summary>
    /// Root folder needed only for synchronous SDK import
    /// </summary>
    [CanBeNull]
    public FileSystemPath RootFolderForContentFiles { get { return myRootFolderForContentFiles; } }

    public JetHashSet<FileSystemPath> ContentFiles
    {
      get { return myContentFiles; }
    }

    public JetHashSet<FileSystemPath> HierarchyItems
    {
      get { return myHierarchyItems; }
    }

    public string SdkName
    {
      get { return mySdkName; }
    }

    public string Version
    {
      get { return myVersion; }
    }

    public bool IsPlatformSdk
    {
      get { return myIsPlatformSdk; }
    }

    public List<string> SdkDependencies
    {
      get { return mySdkDependencies; }
    }

    public SdkAppliesTo AppliesTo
    {
      get { return myAppliesTo; }
    }

    /// <summary>
    /// A non-null GetAssemblyName is the sole test for an assembly. Such files never reach
    /// ContentFiles or HierarchyItems.
    /// </summary>
    public void AddContentItem(FileSystemPath absoluteFilePath)
    {
      if (absoluteFilePath.GetAssemblyName() != null)
      {
        myNestedAssemblies.Add(absoluteFilePath);
        return;
      }

      ContentFiles.Add(absoluteFilePath);
      myHierarchyItems.Add(absoluteFilePath);
    }

    public void DumpShort(TextWriter to)
    {
      to.WriteLine("Name: {0}", mySdkName);
      to.WriteLine("Version: {0}", myVersion);
      to.WriteLine("Identity: {0}", myIdentity);
    }

    /// <summary>
    /// Appends the whole DependsOn attribute value as one string, unsplit, and adds nothing when it
    /// is missing or empty. Repeated calls can therefore add duplicates.
    /// </summary>
    public void RetriveAdditionalInfo(XmlElement fileListElement)
    {
      string dependsOn = fileListElement.GetAttribute("DependsOn");
      if (!string.IsNullOrEmpty(dependsOn))
        mySdkDependencies.Add(dependsOn);
    }

    /// <summary>
    /// Every path is printed relative to the manifest path, in each collection's enumeration order.
    /// </summary>
    public void DumpFull(TextWriter to)
    {
      to.WriteLine("Name: {0}", mySdkName);
      to.WriteLine("Version: {0}", myVersion);
      to.WriteLine("Identity: {0}", myIdentity);

      to.WriteLine("Hierarchy items:");
      foreach (FileSystemPath path in myHierarchyItems)
        to.WriteLine(path.ConvertToRelativePath(myManifestPath).FullPath);

      to.WriteLine("Content files:");
      foreach (FileSystemPath path in myContentFiles)
        to.WriteLine(path.ConvertToRelativePath(myManifestPath).FullPath);

      to.WriteLine("Nested asemblies:");
      foreach (FileSystemPath path in myNestedAssemblies)
        to.WriteLine(path.ConvertToRelativePath(myManifestPath).FullPath);
    }
  }
}
