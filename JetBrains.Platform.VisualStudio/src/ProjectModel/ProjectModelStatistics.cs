/*
 * Counts projects and files and tallies how often each project GUID combination and each file
 * extension occurs. AddProject skips an empty type GUID; otherwise it bumps the project count and
 * adds a ProjectGuids key to a counting set. AddFile bumps the file count and adds the extension
 * without its dot. ProjectGuids is a value key made of the type GUID plus an unordered set of
 * flavour GUIDs with the type GUID removed, so equal combinations collapse into one tallied entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.Collections;

namespace JetBrains.VsIntegration.ProjectModel
{
  internal class ProjectModelStatistics
  {
    /// <summary>
    /// The hash is computed once in the constructor; the GUID and set are not changed afterwards,
    /// which keeps the cached value valid.
    /// </summary>
    internal class ProjectGuids
    {
      private readonly int myHashCode;
      private readonly Guid myProjectTypeGuid;
      [NotNull, ItemNotNull]
      private readonly JetHashSet<Guid> myFlavourGuids;

      public ProjectGuids(Guid projectTypeGuid, [NotNull, ItemNotNull] IEnumerable<Guid> flavourGuids)
      {
        myProjectTypeGuid = projectTypeGuid;
        myFlavourGuids = new JetHashSet<Guid>(flavourGuids);
        // Removing the type GUID makes type A with flavours {A, B} equal to type A with flavours
        // {B}.
        myFlavourGuids.Remove(myProjectTypeGuid);
        myHashCode = CalculateHashCode();
      }

      public bool Equals(ProjectGuids other)
      {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        // The cached hashes are compared first, which rejects most unequal keys before the set
        // comparison runs.
        return other.myHashCode == myHashCode && other.myProjectTypeGuid.Equals(myProjectTypeGuid) && other.myFlavourGuids.SetEquals(myFlavourGuids);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // This is an exact type check, so an instance of a derived type never equals a
        // ProjectGuids.
        if (obj.GetType() != typeof (ProjectGuids)) return false;
        return Equals((ProjectGuids) obj);
      }

      public override int GetHashCode()
      {
        return myHashCode;
      }

      private int CalculateHashCode()
      {
        // Flavour hashes are summed, so equal sets hash alike whatever their iteration order.
        var hc = myProjectTypeGuid.GetHashCode();
        foreach (var flavourGuid in myFlavourGuids)
          hc += flavourGuid.GetHashCode();
        return hc;
      }

      public override string ToString()
      {
        return myFlavourGuids.IsEmpty()
               ? myProjectTypeGuid.ToUpperString()
               : StringBuilderEx.BuildString((sb) =>
               {
                 // Capacity reserves 36 characters per GUID plus 2 per ", " separator; one flavour
                 // gives 2*36 + 2 = 74.
                 sb.Capacity = (myFlavourGuids.Count + 1)*36 + 2*myFlavourGuids.Count;
                 
                 sb.Append(myProjectTypeGuid.ToUpperString());
                 var flavours = myFlavourGuids.Select(g => g.ToUpperString()).ToList();
                 // Sorting makes equal keys print identical text whatever the hash set's iteration
                 // order.
                 flavours.Sort();
                 foreach (var flavourGuidString in flavours)
                   sb.AppendFormat(", {0}", flavourGuidString);
               });
      }
    }

    private int myTotalFiles = 0;
    internal int TotalFiles
    {
      get { return myTotalFiles; }
    }

    private int myTotalProjects = 0;
    internal int TotalProjects
    {
      get { return myTotalProjects; }
    }

    private readonly CountingSet<string> myFileExtensionsNoDotSet = new CountingSet<string>();
    internal CountingSet<string> FileExtensionsNoDot
    {
      get { return myFileExtensionsNoDotSet; }
    }
    private readonly CountingSet<ProjectGuids> myProjectGuidsSet = new CountingSet<ProjectGuids>();
    internal CountingSet<ProjectGuids> ProjectGuidsSet
    {
      get { return myProjectGuidsSet; }
    }

    public void AddProject(Guid projectTypeGuid, [NotNull, ItemNotNull] IEnumerable<Guid> projectTypeGuids)
    {
      // A project with an empty type GUID is neither counted nor tallied.
      if (projectTypeGuid == Guid.Empty)
        return;
      myTotalProjects++;
      ProjectGuids guids = new ProjectGuids(projectTypeGuid, projectTypeGuids);
      myProjectGuidsSet.Add(guids);
    }

    public void AddFile(FileSystemPath fileSystemPath)
    {
      myTotalFiles++;
      myFileExtensionsNoDotSet.Add(fileSystemPath.ExtensionNoDot);
    }
  }
}
