/*
 * Keeps the lookups between Visual Studio project hierarchies and the VSProjectInfo objects built
 * for them, plus a lookup from hierarchy items to SDK modules. Two bidirectional maps answer
 * hierarchy-to-info and item-to-module queries in either direction. A one-to-list map keyed by a
 * wrapper around each info's EnvDTE project serves lookups that start from automation objects.
 * AddHierarchy and RemoveHierarchy update the hierarchy map and that DTE map together, so
 * registrations must go through them to keep both in step. The wrapper caches a hash of the
 * project's FullName, and Rehash rebuilds the DTE map when those hashes may be stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Sdk;
using JetBrains.Util;
using JetBrains.VsIntegration.ActionManagement;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTEProject = EnvDTE.Project;
using SystemThreading = System.Threading;

namespace JetBrains.VsIntegration.ProjectModel
{
  public class VsHierarchyToProjectInfoMap
  {
    private readonly IShellLocks myLocks;
    /// <summary>
    /// Keyed with VsHierarchyComparer, so every miscellaneous-files hierarchy shares a single
    /// entry.
    /// </summary>
    private readonly BidirectionalMap<IVsHierarchy, VSProjectInfo> myHierarchyToInfoMap;

    /// <summary>
    /// Item keys are compared through FuncCompare and hashed with VsHierarchyItem's own
    /// GetHashCode.
    /// </summary>
    private readonly BidirectionalMap<VsHierarchyItem,ISdkModule> myHitemToSdkProjectInfoMap;
    private static bool FuncCompare(VsHierarchyItem vsHitem1,VsHierarchyItem vsHitem2)
    {
      return vsHitem1.Equals(vsHitem2);
    }

    /// <summary>
    /// Rebuilds the DTE map so that a project whose FullName changed is filed under the hash of its
    /// current name; with the stale cached hash, lookups by a fresh wrapper would miss it.
    /// </summary>
    public void Rehash()
    {
      var newMap=new OneToListMap<EnvDteProjectWrapper, VSProjectInfo>();
      foreach (var pair in myProjectToProjectInfoMap)
      {
        // Reset must come before Add, because Add hashes the key and would otherwise reuse the
        // cached value.
        pair.Key.Reset();
        foreach (var info in pair.Value)
        {
          newMap.Add(pair.Key,info);
        }
      }
      this.myProjectToProjectInfoMap=newMap;
    }

    public VsHierarchyToProjectInfoMap(IShellLocks locks,VsLocalizer localizer)
    {
      myLocks = locks;
      myHierarchyToInfoMap = new BidirectionalMap<IVsHierarchy, VSProjectInfo>(
        capacity: 32,
        leftComparer: new VsHierarchyComparer(localizer),
        rightComparer: VSProjectInfoComparer.Instance
      );
      myHitemToSdkProjectInfoMap = new BidirectionalMap<VsHierarchyItem,ISdkModule>(
        capacity: 32,
        leftComparer: EqualityComparer.Create<VsHierarchyItem>(FuncCompare,
          (VsHierarchyItem item)=>item.GetHashCode()),
        rightComparer: SdkModuleComparer.Instance);
    }

    public void AddHierarchy([NotNull] IVsHierarchy hierarchy, [NotNull] VSProjectInfo projectInfo) {
      myHierarchyToInfoMap.SetMapping(hierarchy, projectInfo, bIgnoreConflicts:false);
      // The info is also indexed by its EnvDTE project so that DTE-based lookups find it; several
      // infos may sit under one project key.
      EnvDTEProject envDteProject = projectInfo.GetExtProject();
      myProjectToProjectInfoMap.Add(new EnvDteProjectWrapper(envDteProject), projectInfo);
    }

    public void RemoveHierarchy([NotNull] IVsHierarchy hierarchy, [NotNull] VSProjectInfo projectInfo) {
      myHierarchyToInfoMap.RemoveLeft(hierarchy);
      // A new wrapper still finds the entry, because wrappers match on project equality or on
      // FullName, Kind and parent item, not on wrapper identity.
      var projectWrapper=new EnvDteProjectWrapper(projectInfo.GetExtProject());
      myProjectToProjectInfoMap.RemoveValue(projectWrapper, projectInfo);
    }

    public void AddHitem([NotNull] VsHierarchyItem hItem, [NotNull] ISdkModule sdkModule)
    {
      myHitemToSdkProjectInfoMap.SetMapping(hItem,sdkModule,false);
    }

    public void RemoveHitem([NotNull] VsHierarchyItem hItem, [NotNull] VSProjectInfo projectInfo)
    {
      myHitemToSdkProjectInfoMap.RemoveLeft(hItem);
    }

    [CanBeNull]
    public ISdkModule TryGetSdkProjectInfoByHitem([CanBeNull]VsHierarchyItem vsHierarchyItem)
    {
      ISdkModule sdkProjectInfo;

      if (myHitemToSdkProjectInfoMap.TryGetRightByLeft(vsHierarchyItem, out sdkProjectInfo))
        return sdkProjectInfo;

      return null;
    }

    [CanBeNull]
    public VSProjectInfo TryGetProjectInfoByHierarchy([CanBeNull] IVsHierarchy hierarchy) {
      VSProjectInfo projectInfo;
      if (myHierarchyToInfoMap.TryGetRightByLeft(hierarchy, out projectInfo))
        return projectInfo;
      return null;
    }
    private class EnvDteProjectWrapper
    {
      public EnvDteProjectWrapper(EnvDTEProject envDteProject)
      {
        myEnvDteProject = envDteProject;
      }

      #region Equality members

      /// <summary>
      /// Two wrappers match when their DTE objects are equal, or when both report the same FullName
      /// and Kind and the same ParentProjectItem reference. A COM, access-violation or
      /// not-implemented failure while reading these properties counts as not equal.
      /// </summary>
      private bool Equals([NotNull] EnvDteProjectWrapper other)
      {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        var left = other.myEnvDteProject;
        var right = myEnvDteProject;
        if (Equals(left, right))
          return true;
        try
        {
          return left != null
                 && right != null
                 && left.FullName == right.FullName
                 && left.Kind == right.Kind
                 && left.ParentProjectItem == right.ParentProjectItem;
        }
        catch (COMException)
        {
          return false;
        }
        catch (AccessViolationException)
        {
          return false;
        }
        catch (NotImplementedException)
        {
          return false;
        }
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != typeof (EnvDteProjectWrapper)) return false;
        return Equals((EnvDteProjectWrapper) obj);
      }

      /// <summary>
      /// The hash uses only FullName, which the property comparison in Equals also requires to
      /// match. A null project or an empty name hashes to 0, and the value is computed once and
      /// cached until Reset.
      /// </summary>
      public override int GetHashCode()
      {
        if (myEnvDteProject == null)
          return 0;
        if (!myHashCode.HasValue)
        {
          string fullName = myEnvDteProject.FullName;
          myHashCode = !string.IsNullOrEmpty(fullName)
                       ? fullName.GetHashCode()
                       : 0;
        }

        return myHashCode.Value;
      }

      #endregion

      public void Reset()
      {
        myHashCode = null;
      }

      private readonly EnvDTEProject myEnvDteProject;
      private int? myHashCode;
    }

    /// <summary>
    /// Not readonly, because Rehash swaps in a rebuilt map.
    /// </summary>
    private OneToListMap<EnvDteProjectWrapper, VSProjectInfo> myProjectToProjectInfoMap = new OneToListMap<EnvDteProjectWrapper, VSProjectInfo>();

    [CanBeNull]
    public VSProjectInfo TryGetProjectInfoByProject(EnvDTEProject envDteProject)
    {
      try
      {
        // Hashing and comparing the key reads FullName through COM, so the exception can come from
        // the key itself. FirstOrDefault gives null when no info is listed.
        return myProjectToProjectInfoMap[new EnvDteProjectWrapper(envDteProject)].FirstOrDefault();
      }
      catch (COMException)
      {
        // E_POINTER means a wizard has removed default project already
        // continue as we have no info for this project anyway
        return null;
      }
    }

    [CanBeNull]
    public VSProjectInfo TryGetProjectInfoByProject([CanBeNull] IProject project) {
      // Linear scan over every registered info; IProject is an interface, so == compares
      // references.
      return GetAllProjectInfos().FirstOrDefault(info => info.Project == project);
    }

    [CanBeNull]
    public IVsHierarchy TryGetHierarchyByProjectInfo([CanBeNull] VSProjectInfo projectInfo) {
      IVsHierarchy hierarchy;
      // Reverse lookup through the same bidirectional map that AddHierarchy fills.
      if (myHierarchyToInfoMap.TryGetLeftByRight(projectInfo, out hierarchy))
        return hierarchy;
      return null;  
    }

    public IEnumerable<VSProjectInfo> GetAllProjectInfos() {
      return myHierarchyToInfoMap.RightKeys;
    }

    public IList<KeyValuePair<IVsHierarchy, VSProjectInfo>> GetAllInfos() {
      // Copies the pairs into a new list, so callers hold a snapshot rather than the live map.
      return myHierarchyToInfoMap.ToList();
    }

    #region Comparers

    private sealed class VsHierarchyComparer : IEqualityComparer<IVsHierarchy> {
      private readonly VsLocalizer myLocalizer;

      public VsHierarchyComparer(VsLocalizer localizer) {
        myLocalizer = localizer;
      }

      /// <summary>
      /// Null equals only null, and any two misc-files hierarchies are equal regardless of
      /// instance. Other hierarchies fall back to their own Equals.
      /// </summary>
      public bool Equals(IVsHierarchy x, IVsHierarchy y) {
        if (ReferenceEquals(x, null)) return ReferenceEquals(y, null);
        if (ReferenceEquals(y, null)) return ReferenceEquals(x, null);

        return VsHierarchyEx.IsMiscFilesHierarchy(x, myLocalizer)
                   ? VsHierarchyEx.IsMiscFilesHierarchy(y, myLocalizer)
                   : x.Equals(y);
      }

      public int GetHashCode(IVsHierarchy obj) {
        if (ReferenceEquals(obj, null)) return 0;
        // Every misc-files hierarchy hashes to int.MaxValue so that equal ones share a bucket,
        // matching Equals.
        return VsHierarchyEx.IsMiscFilesHierarchy(obj, myLocalizer)
                   ? int.MaxValue
                   : obj.GetHashCode();
      }
    }

    private class VSProjectInfoComparer : IEqualityComparer<VSProjectInfo> {
      public bool Equals(VSProjectInfo x, VSProjectInfo y) {
        if (ReferenceEquals(x, null)) return ReferenceEquals(y, null);
        if (ReferenceEquals(y, null)) return ReferenceEquals(x, null);
        // Null-safe wrapper around VSProjectInfo's own equality; the shared Instance serves the
        // hierarchy map.
        return x.Equals(y);
      }

      public int GetHashCode(VSProjectInfo obj) {
        return ReferenceEquals(obj, null) ? 0 : obj.GetHashCode();
      }

      public static readonly VSProjectInfoComparer Instance = new VSProjectInfoComparer();
    }
    #endregion
  }
}
