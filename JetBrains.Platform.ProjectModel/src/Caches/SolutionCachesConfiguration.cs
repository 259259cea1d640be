/*
 * Decides where a solution's caches live on disk and prunes stale ones. At construction it binds
 * the settings store to the solution's data context, reads the cache location type once, and
 * deletes entries older than 30 days from the per-user non-roaming SolutionCaches folder.
 * GetSolutionCacheFolder then picks a path. It returns one shared temporary directory when caches
 * are not persisted, or when the solution-folder mode meets a non-absolute solution path.
 * Otherwise it builds a folder name from the product name and solution name, adding a path hash in
 * the temp and appdata modes. Lazily set fields are guarded by locking on the instance.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Configuration;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Caches
{
  [SolutionInstanceComponent]
  public class SolutionCachesConfiguration : ISolutionCachesConfiguration
  {
    /// <summary>
    /// Entries whose modification time is older than this many days are deleted by
    /// ClearObsoleteCaches.
    /// </summary>
    private const int UnusedCachesLifetimeInDays = 30;
    private readonly Lifetime myLifetime;
    private readonly ISettingsStore mySettingsStore;
    private readonly ISolution mySolution;
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStoreLive;
    /// <summary>
    /// Null until PersistCaches is first read, then holds that answer for the rest of the
    /// instance's life.
    /// </summary>
    private bool? myPersistCaches;
    private readonly CachesLocationType myCachesLocationType;
    private readonly ProductSettingsLocation myProductSettingsLocation;

    /// <summary>
    /// Created on first need and disposed with myLifetime; every call that falls back to a
    /// temporary folder returns this same directory.
    /// </summary>
    private TemporaryDirectoryCookie myTempFolderIfCachesPersistenceIsForbidden;

    public SolutionCachesConfiguration(Lifetime lifetime,
      ISettingsStore settingsStore,
      ISolution solution,
      IApplicationDescriptor applicationDescriptor,
      ProductSettingsLocation productSettingsLocation,

      // to make sure that settings are loaded up from the disk
      ProjectModel.Settings.Storages.SolutionSettingsStoragePersonal needToBeReady,
      ProjectModel.Settings.Storages.SolutionSettingsStorageShared needToBeReady2
      )
    {
      myLifetime = lifetime;
      mySettingsStore = settingsStore;
      mySolution = solution;
      myApplicationDescriptor = applicationDescriptor;
      myContextBoundSettingsStoreLive = mySettingsStore.BindToContextLive(
        myLifetime,
        ContextRange.Smart(mySolution.ToDataContext()));
      // Read once here into a readonly field, so a later change to the setting does not move this
      // instance's caches.
      myCachesLocationType =
        myContextBoundSettingsStoreLive.GetValue<PsiConfigurationSettingsKey, CachesLocationType>(key => key.LocationType);
                  myProductSettingsLocation = productSettingsLocation;

      ClearObsoleteCaches();
    }

    protected virtual CachesLocationType CacheLocation
    {
      get { return myCachesLocationType; }
    }

    private void ClearObsoleteCaches()
    {
      try
      {
        // Prunes the appdata folder whatever location type is configured. Example: an entry last
        // modified 31 days ago is deleted, one modified 29 days ago is kept. An exception from
        // listing or from any delete is logged and ends the pass, so entries not yet visited
        // remain.
        GetAppdataCachesFolder()
          .GetDirectoryEntries("*", false)
          .Where(a => DateTime.UtcNow - a.FileModificationTimeUtc > TimeSpan.FromDays(UnusedCachesLifetimeInDays))
          .ForEach(a => a.Delete());
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    public virtual bool PersistCaches
    {
      get
      {
        lock (this)
        {
          if (myPersistCaches == null)
          {
            // A temporary solution never persists caches; the value is computed once under the
            // lock and reused afterwards.
            myPersistCaches = !mySolution.IsTemporary;
              // caching makes sense only if solution has a valid FS location
          }
        }

        return myPersistCaches.Value;
      }
    }

    public virtual FileSystemPath GetSolutionCacheFolder(FileSystemPath solutionFilePath, string name)
    {
      // Not persisting: the same temporary directory serves every request, whatever the location
      // type.
      if (!PersistCaches)
      {
        lock (this)
        {
          if (myTempFolderIfCachesPersistenceIsForbidden == null)
          {
            myTempFolderIfCachesPersistenceIsForbidden = new TemporaryDirectoryCookie();
            myLifetime.AddDispose(myTempFolderIfCachesPersistenceIsForbidden);
          }
        }
        return myTempFolderIfCachesPersistenceIsForbidden.Path;
      }

      string solutionName = mySolution.Name;
      string productName = myApplicationDescriptor.ProductName;

      switch (CacheLocation)
      {
        case CachesLocationType.SOLUTION_FOLDER:
          // A relative solution path gives no directory to place caches beside, so this mode falls
          // back to the shared temporary directory.
          if (!mySolution.SolutionFilePath.IsAbsolute)
          {
            lock (this)
            {
              if (myTempFolderIfCachesPersistenceIsForbidden == null)
              {
                myTempFolderIfCachesPersistenceIsForbidden = new TemporaryDirectoryCookie();
                myLifetime.AddDispose(myTempFolderIfCachesPersistenceIsForbidden);
              }
            }
            return myTempFolderIfCachesPersistenceIsForbidden.Path;
          }

          // Example: product name Prod and solution name App give a folder named _Prod.App beside
          // the solution file.
          return mySolution.SolutionFilePath.Directory.Combine(string.Format("_{0}.{1}", productName, solutionName));


        case CachesLocationType.TEMP_FOLDER:
          // Example: <temp>\ProdCache\_Prod.App.<hash>, where the hash comes from the upper-cased
          // full path, so same-named solutions in different folders normally get separate folders,
          // while paths differing only in letter case share one.
          return FileSystemDefinition.GetTempPath().Combine(productName + "Cache").Combine(string.Format("_{0}.{1}.{2}",
            productName, solutionName, mySolution.SolutionFilePath.FullPath.ToUpperInvariant().GetHashCode()));

        case CachesLocationType.LOCAL_APPDATA_FOLER:
          // Same name pattern as the temp case, placed under the SolutionCaches folder that
          // ClearObsoleteCaches prunes.
          return GetAppdataCachesFolder()
            .Combine(string.Format("_{0}.{1}.{2}", productName, solutionName,
              mySolution.SolutionFilePath.FullPath.ToUpperInvariant().GetHashCode()));

        default:
          // Reached for any enum value outside the three handled cases, including one returned by
          // an override of CacheLocation.
          throw new InvalidOperationException(string.Format("Unknown cache folder location type: {0}", CacheLocation));
      }
    }

    /// <summary>
    /// Shared by cache placement and pruning, so both refer to the same folder.
    /// </summary>
    private FileSystemPath GetAppdataCachesFolder()
    {
      return myProductSettingsLocation.GetUserSettingsNonRoamingDir()
        .Combine("SolutionCaches");
    }
  }
}
