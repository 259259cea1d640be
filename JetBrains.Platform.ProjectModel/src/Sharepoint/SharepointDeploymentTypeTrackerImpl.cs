/*
 * Tracks the SharePoint deployment type of project files, as declared in the
 * SharePointProjectItem.spdata file in the same folder. Each spdata path maps to a cached
 * SharepointData holding a case-insensitive table from file name to deployment type, loaded on
 * first query by GetDeploymentType. While at least one SharePoint workflow project is in the
 * solution, project-model changes are walked by ChangeVisistor. It forwards added, moved-in or
 * externally changed files to OnFileAdded and removed or moved-out files to OnFileDeleted. These
 * reload or drop the cached table, compare old and new entries, and hand the differences to
 * NotifyAboutFiles, which publishes property changes once the current change has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl.Build;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Sharepoint
{
  [SolutionComponent]
  public class SharepointDeploymentTypeTrackerImpl : ISharepointDeploymentTypeTracker
  {
    /// <summary>
    /// Parsed contents of one spdata file; the table is filled once in the constructor and not
    /// changed afterwards.
    /// </summary>
    private class SharepointData
    {
      private readonly Dictionary<string, SharepointDeploymentType> myDeploymentTypes;

      public FileSystemPath SpdataFilePath { get; private set; }

      public SharepointData([NotNull] FileSystemPath spdataFilePath)
      {
        SpdataFilePath = spdataFilePath;
        myDeploymentTypes = Load(spdataFilePath);
      }

      [NotNull]
      public IDictionary<string, SharepointDeploymentType> DeploymentTypes
      {
        get
        {
          return myDeploymentTypes;
        }
      }

      /// <summary>
      /// Reads ProjectItem/Files/ProjectItemFile elements and maps each non-empty Source attribute
      /// to its Type. A missing file gives an empty table. Any exception while reading or parsing
      /// is logged silently, and whatever entries were collected before it are returned. Keys
      /// compare case-insensitively, and a later element with the same Source overwrites an earlier
      /// one.
      /// </summary>
      [NotNull]
      public static Dictionary<string, SharepointDeploymentType> Load([NotNull] FileSystemPath spdataFilePath)
      {
        Dictionary<string, SharepointDeploymentType> result = new Dictionary<string, SharepointDeploymentType>(
          StringComparer.OrdinalIgnoreCase);
        if (!spdataFilePath.ExistsFile)
          return result;
        try
        {
          using (var stream = spdataFilePath.OpenFileForReading())
          {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(stream);
            var documentElement = xmlDocument.DocumentElement;
            if (documentElement!=null && "ProjectItem".Equals(documentElement.Name, StringComparison.Ordinal))
            {
              //ProjectItem
              foreach (var childNode in documentElement.ChildNodes.OfType<XmlElement>())
              {
                //Files
                if ("Files".Equals(childNode.Name, StringComparison.Ordinal))
                {
                  foreach (var elementsChildNodes in childNode.ChildNodes.OfType<XmlElement>())
                  {
                    //ProjectItemFile
                    if ("ProjectItemFile".Equals(elementsChildNodes.Name, StringComparison.Ordinal))
                    {
                      var source = elementsChildNodes.GetAttribute("Source");
                      if (!string.IsNullOrEmpty(source))
                      {
                        string typeName = elementsChildNodes.GetAttribute("Type");
                        // A Type that converts to NoDeployment (also the fallback passed to
                        // ToEnum) is left out of the table, so lookups of such files yield
                        // NoDeployment anyway.
                        var type = typeName.ToEnum(SharepointDeploymentType.NoDeployment);
                        if (type!=SharepointDeploymentType.NoDeployment)
                        {
                          result[source] = type;
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }

        return result;
      }

      /// <summary>
      /// Files absent from the table report NoDeployment.
      /// </summary>
      public SharepointDeploymentType GetDeploymentType(string fileName)
      {
        SharepointDeploymentType result;
        if (myDeploymentTypes.TryGetValue(fileName, out result))
          return result;
        return SharepointDeploymentType.NoDeployment;
      }
    }

    private const string SharepointProjecIitemSpdata = "SharePointProjectItem.spdata";
    private readonly ISolution mySolution;

    private readonly ChangeManager myChangeManager;
    private readonly IShellLocks myLocks;
    private readonly IProjectModelBatchChangeManager myBatchChangeManager;

    /// <summary>
    /// Cache keyed by spdata file path. Entries are created lazily by GetEntry and replaced or
    /// removed by the change handlers, always under myLockObject.
    /// </summary>
    private readonly Dictionary<FileSystemPath, SharepointData> myEntries =
      new Dictionary<FileSystemPath, SharepointData>();
    private readonly object myLockObject = new object();
  
    public SharepointDeploymentTypeTrackerImpl(
      Lifetime lifetime, ISolution solution, ChangeManager changeManager, IShellLocks locks, IProjectModelBatchChangeManager batchChangeManager, ViewableProjectsCollection projectsCollection)
    {
      mySolution = solution;
      myChangeManager = changeManager;
      myLocks = locks;
      myBatchChangeManager = batchChangeManager;

      // Counts SharePoint workflow projects currently in the solution: the view adds one when such
      // a project enters the collection and subtracts one when it leaves.
      var numberOfSharepointProjectsProperty = new Property<int>(lifetime, "Number of Sharepoint projects", 0);
      projectsCollection.Projects.View(lifetime,
        pEntered =>
          {
            if (pEntered.IsSharepointWorkflow())
            {
              numberOfSharepointProjectsProperty.SetValue(numberOfSharepointProjectsProperty.Value + 1);
            }
          },
        pLeft =>
        {
          if (pLeft.IsSharepointWorkflow())
          {
            numberOfSharepointProjectsProperty.SetValue(numberOfSharepointProjectsProperty.Value - 1);
          }
        });

      var hasSharepointProjectProperty = new Property<bool>(lifetime, "Is there Sharepoint project in the solution");

      // Derived flag that is true while the count is above zero.
      numberOfSharepointProjectsProperty.FlowInto(lifetime, hasSharepointProjectProperty, i => i > 0);

      // The change subscription lives only while the flag is true, so with no SharePoint workflow
      // projects no change processing happens. Changes that close the solution are ignored.
      hasSharepointProjectProperty.WhenTrue(lifetime, whenTrueLifetime =>
      {
        changeManager.Changed2.Advise(whenTrueLifetime, args =>
          {
            var change = args.ChangeMap.GetChange<ProjectModelChange>(solution);
            if (change != null && !change.IsClosingSolution)
              change.Accept(new ChangeVisistor(this));
          });
      });
    }

    /// <summary>
    /// Called for any added or changed file, but acts only on a file named
    /// SharePointProjectItem.spdata, compared case-insensitively. The previous table for that path,
    /// or an empty one, is kept; a fresh table is loaded and stored, and the two are diffed against
    /// the files of the spdata's parent folder.
    /// </summary>
    private void OnFileAdded([NotNull] IProjectFile spdataFile)
    {
      if (!SharepointProjecIitemSpdata.Equals(spdataFile.Name, StringComparison.OrdinalIgnoreCase))
        return;
      var spdataFilePath = spdataFile.Location;
      IDictionary<string, SharepointDeploymentType> oldItems;
      SharepointData oldData;
      lock (myLockObject)
      {
        if (myEntries.TryGetValue(spdataFilePath, out oldData))
          oldItems = oldData.DeploymentTypes;
        else
          oldItems = new Dictionary<string, SharepointDeploymentType>(StringComparer.OrdinalIgnoreCase);

        SharepointData newData = new SharepointData(spdataFilePath);

        myEntries[spdataFilePath] = newData;

        List<JetTuple<IProjectFile, SharepointDeploymentType, SharepointDeploymentType>> filesToNotify =
          new List<JetTuple<IProjectFile, SharepointDeploymentType, SharepointDeploymentType>>();

        IProjectFolder projectFolder = spdataFile.ParentFolder;

        // Check modified or deleted
        foreach (var pair in oldItems)
        {
          string fileName = pair.Key;
          var projectFileToInvalidate = projectFolder.GetSubItem(fileName) as IProjectFile;
          if (projectFileToInvalidate != null)
          {
            //Property was deleted or changed
            var oldDeploymentType = newData.GetDeploymentType(fileName);
            var newDeploymentType = pair.Value;
            if (oldDeploymentType != newDeploymentType)
            {
              filesToNotify.Add(new JetTuple<IProjectFile, SharepointDeploymentType, SharepointDeploymentType>(projectFileToInvalidate, newDeploymentType, oldDeploymentType));
            }
          }
        }

        // Check new items
        foreach (var pair in newData.DeploymentTypes)
        {
          string fileName = pair.Key;
          var projectFileToInvalidate = projectFolder.GetSubItem(fileName) as IProjectFile;
          // Names that don't resolve to a project file in the folder are skipped, here and in the
          // loop above.
          if (projectFileToInvalidate != null)
          {
            if (!oldItems.ContainsKey(fileName))
            {
              // New item
              var newDeploymentType = newData.GetDeploymentType(fileName);
              //Property was added (any -> not NoDeployment)
              filesToNotify.Add(new JetTuple<IProjectFile, SharepointDeploymentType, SharepointDeploymentType>(projectFileToInvalidate, SharepointDeploymentType.NoDeployment, newDeploymentType));
            }
          }
        }

        NotifyAboutFiles(filesToNotify);
      }
    }

    /// <summary>
    /// Tuples are (file, previous type, current type), and an empty list posts nothing. The work is
    /// deferred until the current change completes, then done under the write lock inside a
    /// batch-change cookie. Each tuple becomes a change of SharepointDeploymentTypeProperty from
    /// previous to current.
    /// </summary>
    private void NotifyAboutFiles(IList<JetTuple<IProjectFile, SharepointDeploymentType, SharepointDeploymentType>> projectFiles)
    {
      if (projectFiles.IsEmpty())
        return;

      myChangeManager.ExecuteAfterChange(() =>
        myLocks.ExecuteWithWriteLock(() =>
          {
            //Use ProjectModelBatchChangeCookie instead of ProjectModelBatchChangeUtil 
            //to plan events to execute after (maybe) receiving of new OnFileAdded
            //and don't do anything (we will get new OnFileAdded later)
            using (var cookie = new ProjectModelBatchChangeCookie(myBatchChangeManager, true, SimpleTaskExecutor.Instance))
            {
              foreach (var projectFile in projectFiles)
              {
                var updatedFile = projectFile.A;
                var prevType = projectFile.B;
                var currentType = projectFile.C;
                ProjectModelChangeUtil.AddPropertyChange(
                  myBatchChangeManager, updatedFile, typeof(SharepointDeploymentTypeProperty), prevType, currentType);
              }
            }
          }));
    }

    /// <summary>
    /// Receives the old location of every removed or moved-out file and does nothing unless that
    /// path is a cached spdata file. The entry is dropped. If a project folder exists at the
    /// spdata's directory, every listed file found there is reported as going from its cached type
    /// to NoDeployment.
    /// </summary>
    private void OnFileDeleted([NotNull] FileSystemPath deletedFilePath)
    {
      SharepointData oldData;
      lock (myLockObject)
      {
        if (!myEntries.TryGetValue(deletedFilePath, out oldData))
          return;

        myEntries.Remove(deletedFilePath);

        List<JetTuple<IProjectFile, SharepointDeploymentType, SharepointDeploymentType>> filesToInvalidate =
          new List<JetTuple<IProjectFile, SharepointDeploymentType, SharepointDeploymentType>>();

        var projectFolder =
          mySolution.FindProjectItemsByLocation(deletedFilePath.Directory).OfType<IProjectFolder>().FirstOrDefault();
        if (projectFolder != null)
        {
          foreach (var pair in oldData.DeploymentTypes)
          {
            var projectFileToInvalidate = projectFolder.GetSubItem(pair.Key) as IProjectFile;
            if (projectFileToInvalidate != null)
            {
              //Property was deleted
              filesToInvalidate.Add(new JetTuple<IProjectFile, SharepointDeploymentType, SharepointDeploymentType>(
                projectFileToInvalidate, pair.Value, SharepointDeploymentType.NoDeployment));
            }
          }
        }

        NotifyAboutFiles(filesToInvalidate);
      }
    }

    /// <summary>
    /// Looks up the file's name in the spdata file beside it. A first query for a folder loads and
    /// caches its spdata, and a folder without one yields an empty table and thus NoDeployment.
    /// </summary>
    public SharepointDeploymentType GetDeploymentType(IProjectFile projectFile)
    {
      var spdataFilePath = GetSpdataFilePath(projectFile.Location);
     
      SharepointData data;
      SharepointDeploymentType type;
      lock (myLockObject)
      {
        data = GetEntry(spdataFilePath);
        type = data.GetDeploymentType(projectFile.Name);
        //note that solution may be not opened yet, so we can't check project type
      }
      return type;
    }
    
    /// <summary>
    /// Callers hold myLockObject, since on a miss this adds to myEntries, even when the spdata file
    /// doesn't exist.
    /// </summary>
    [NotNull]
    private SharepointData GetEntry([NotNull] FileSystemPath spdataFilePath)
    {
      SharepointData result;
      if (!myEntries.TryGetValue(spdataFilePath, out result))
      {
        result = new SharepointData(spdataFilePath);
        myEntries.Add(spdataFilePath, result);
      }
      return result;
    }

    [NotNull]
    protected FileSystemPath GetSpdataFilePath([NotNull] FileSystemPath location)
    {
      return location.Directory.Combine(SharepointProjecIitemSpdata);
    }

    private class ChangeVisistor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly SharepointDeploymentTypeTrackerImpl myTracker;

      public ChangeVisistor(SharepointDeploymentTypeTrackerImpl tracker)
      {
        myTracker = tracker;
      }

      /// <summary>
      /// A project that isn't a SharePoint workflow is returned from without calling the base
      /// visitor, so its subtree is skipped. For files, removals and moves out go to OnFileDeleted
      /// with the old location. Additions, moves in and external changes of a valid file go to
      /// OnFileAdded, which reloads the table when the file is an spdata file. Other items, and
      /// files matching none of these cases, fall through to the base visitor.
      /// </summary>
      public override void VisitItemDelta(ProjectItemChange change)
      {
        var project = change.ProjectItem as IProject;
        if (project != null && !project.IsSharepointWorkflow())
        {
          return;
        }

        var file = change.ProjectItem as IProjectFile;
        if (file != null)
        {
          if (change.IsMovedOut || change.IsRemoved)
          {
            myTracker.OnFileDeleted(change.OldLocation);
            return;
          }
          if (change.IsAdded || change.IsMovedIn)
          {
            if (file.IsValid())
            {
              myTracker.OnFileAdded(file);
              return;
            }
          }
          if (change.IsExternallyChanged || change.IsContentsExternallyChanged)
          {
            if (file.IsValid())
            {
              myTracker.OnFileAdded(file);
              return;
            }
          }
        }

        base.VisitItemDelta(change);
      }
    }
  }
}
