/*
 * Extracts project-to-project references from MSBuild project XML and keeps them in the project
 * file data cache in a compact binary form. The constructor registers the instance with that cache
 * for the given lifetime. The cache then hands parsed project documents to BuildData and persists
 * the resulting entry lists through Write and Read. Read must consume fields in exactly the order
 * Write produces them, and Version labels that layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  [SolutionInstanceComponent]
  public class ProjectReferencesProvider : IProjectFileDataCache
  {
    public ProjectReferencesProvider(Lifetime lifetime, ProjectFileDataCache cache)
    {
      cache.RegisterCache(lifetime, this);
    }

    public int Version
    {
      get { return 2; }
    }

    public object Read(BinaryReader reader)
    {
      // Count prefix written by Write; zero yields the shared empty array, since Write emits
      // nothing after a zero count.
      int count = reader.ReadInt32();
      if (count == 0)
        return EmptyArray<ProjectReferenceEntry>.Instance;

      var list = new List<ProjectReferenceEntry>(count);
      for (int i = 0; i < count; i++)
      {
        string name = reader.ReadString();
        // Sixteen bytes is the length Guid.ToByteArray writes for each entry.
        byte[] guidBytes = reader.ReadBytes(16);
        string relativeOutputPath = reader.ReadString();
        bool isIgnored = reader.ReadBoolean();

        // If the stream is short, ReadBytes returns fewer bytes and the Guid constructor throws;
        // that entry is then dropped silently and reading continues with the next.
        Logger.CatchSilent(() =>
          {
            Guid guid = new Guid(guidBytes);
            var entry = new ProjectReferenceEntry(guid, name, relativeOutputPath, isIgnored);
            list.Add(entry);
          });
      }

      return list;
    }

    public void Write(BinaryWriter writer, object data)
    {
      // Data must be an IList of entries, as BuildData returns; the cast throws otherwise.
      var entries = (IList<ProjectReferenceEntry>) data;
      writer.Write(entries.Count);
      if (entries.Count == 0)
        return;

      for (int i = 0; i < entries.Count; i++)
      {
        ProjectReferenceEntry entry = entries[i];
        // BinaryWriter rejects null strings, so names and paths must be non-null;
        // GetProjectReferenceEntry substitutes empty strings for missing values.
        writer.Write(entry.ProjectName);
        writer.Write(entry.ProjectGuid.ToByteArray());
        writer.Write(entry.RelativeOutputPath);
        writer.Write(entry.IsIgnored);
      }
    }

    public bool CanHandle(IProjectFile projectFile)
    {
      return true;
    }

    public object BuildData(XmlDocument document)
    {
      var root = document.DocumentElement;
      if (root == null || root.Name != "Project")
        return EmptyArray<ProjectReferenceEntry>.Instance;

      var result = new List<ProjectReferenceEntry>();
      // Only ProjectReference elements that are direct children of ItemGroup elements directly
      // under the Project root are considered.
      foreach (var itemGroup in root.ChildElements().Where(e => e.Name == "ItemGroup"))
        foreach (var projectReference in itemGroup.ChildElements().Where(e => e.Name == "ProjectReference"))
        {
          var entry = GetProjectReferenceEntry(projectReference);
          if (entry != null)
            result.Add(entry);
        }

      return result;
    }

    /// <summary>
    /// Include becomes the path, the first Project child the GUID text, the first Name child the
    /// name, and a ReferenceOutputAssembly child equal to False in any case marks the entry
    /// ignored. For example a reference with Include but no Project child gives empty GUID text,
    /// new Guid throws, the exception is logged and null is returned.
    /// </summary>
    [CanBeNull]
    static ProjectReferenceEntry GetProjectReferenceEntry([NotNull] XmlElement projectReferenceNode)
    {
      var children = projectReferenceNode.ChildElements().ToList();
      var refOuputAssembly = children.Any(element => element.Name == "ReferenceOutputAssembly" && string.Equals("False", element.InnerText, StringComparison.OrdinalIgnoreCase));
      var relativePath = projectReferenceNode.GetAttribute("Include", string.Empty) ?? string.Empty;
      var guidText = children.Where(e => e.Name == "Project").Select(e => e.InnerText).FirstOrDefault() ?? string.Empty;
      var projectName = children.Where(e => e.Name == "Name").Select(e => e.InnerText).FirstOrDefault() ?? string.Empty;

      if (string.IsNullOrEmpty(relativePath) && string.IsNullOrEmpty(guidText) && string.IsNullOrEmpty(projectName))
        return null;

      try
      {
        var guid = new Guid(guidText);
        return new ProjectReferenceEntry(guid, projectName, relativePath, refOuputAssembly);
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }

      return null;
    }

    public Action OnDataChanged(IProjectFile projectFile, object oldData, object newData)
    {
      return null;
    }
  }

  public class ProjectReferenceEntry
  {
    public Guid ProjectGuid { get; private set; }
    public string ProjectName { get; private set; }
    public string RelativeOutputPath { get; private set; }
    public bool IsIgnored { get; set; }

    public ProjectReferenceEntry(Guid projectGuid, string projectName, string relativeOutputPath, bool isIgnored)
    {
      ProjectGuid = projectGuid;
      ProjectName = projectName;
      RelativeOutputPath = relativeOutputPath;
      IsIgnored = isIgnored;
    }
  }
}
