/*
 * Wraps one assembly file on disk. Its metadata is held in an IAssemblyFileData that starts as an
 * AssemblyFileData built from the path and a cache, and the values are exposed under the shell
 * read lock. Each file belongs to at most one Assembly, through a back-pointer set by that
 * Assembly. Dispose ends the file's lifetime, which detaches it from its assembly if that assembly
 * is still valid. The file system tracker is advised of changes at the file's location with that
 * same lifetime.
 */
using System;
using System.Diagnostics;
using System.IO;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  [DebuggerDisplay("AssemblyFile: Assembly = {Assembly}, Path = {myData.Location}")]
  internal class AssemblyFile : UserDataHolder, IAssemblyFile
  {
    private readonly UserDataHolder myProperties = new UserDataHolder();
    private readonly IShellLocks myLocks;
    /// <summary>
    /// Replaceable through the Data setter, which takes no lock.
    /// </summary>
    private IAssemblyFileData myData;
    private readonly LifetimeDefinition myLifetimeDefinition;

    public AssemblyFile(FileSystemPath location, IShellLocks locks,
                        AssemblyInfoCache assemblyInfoCache)
    {
      myLocks = locks;
      myData = new AssemblyFileData(location, assemblyInfoCache);

      // The lifetime label uses the assembly name read at construction.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance,"AssemblyFile." + myData.AssemblyName);
      var lifetime = myLifetimeDefinition.Lifetime;
      LifetimeEx.AssertEverTerminated(lifetime, "AssemblyFile." + myData.AssemblyName);
      
      lifetime.AddAction(() =>
                           {
                             // Detaches only if an owner is set and still valid; the cast requires
                             // the concrete Assembly type.
                             if (Assembly != null && Assembly.IsValid())
                             ((Assembly)Assembly).RemoveAssemblyFile(this);
                           });
      Application.PlatformObsoleteStatics.Instance.GetComponent<IFileSystemTracker>()
        .AdviseFileChanges(lifetime, myData.Location);
    }

    public IAssembly Assembly { get; internal set; }

    public IAssemblyFileData Data
    {
      get { return myData; }
      set
      {
        myData = value;
      }
    }

    private void AssertDisposed()
    {
      // Throws once the lifetime has been terminated; SetProperty calls this.
      if (myLifetimeDefinition.IsTerminated)
        throw new InvalidOperationException(string.Format("Assembly file is disposed {0}", Name));
    }

    public void Dispose()
    {
      myLocks.Dispatcher.AssertAccess();

      myLifetimeDefinition.Terminate();
    }

    public bool IsValid()
    {
      // Valid only when the owning assembly still lists a file at this location and belongs to a
      // valid solution's assemblies.
      if (Assembly == null || Assembly.FindFileByLocation(Location) == null)
        return false;

      ISolution solution = GetSolution();
      return solution != null && solution.IsValid() && solution.GetAllAssemblies().Contains(Assembly);
    }

    public void AssertIsValid()
    {
      ISolution solution = GetSolution();
    }

    public FileSystemPath Location
    {
      get
      {
        using (myLocks.UsingReadLock())
          return myData.Location;
      }
    }

    public bool IsMissing
    {
      get
      {
        using (myLocks.UsingReadLock())
          return myData.IsMissing;
      }
    }

    public DateTime LastWriteTimeUtc
    {
      get
      {
        using (myLocks.UsingReadLock())
          return myData.LastWriteTimeUtc;
      }
    }

    public AssemblyNameInfo AssemblyName
    {
      get
      {
        using (myLocks.UsingReadLock())
          return myData.AssemblyName;
      }
    }

    public Guid Mvid
    {
      get
      {
        using (myLocks.UsingReadLock())
          return myData.Mvid;
      }
    }

    public FileAttributes FileAttributes
    {
      get
      {
        using (myLocks.UsingReadLock())
          return myData.FileAttributes;
      }
    }

    public string Name
    {
      get
      {
        using (myLocks.UsingReadLock())
        {
          var assemblyName = myData.AssemblyName;
          // Falls back from the file's own name to the owning assembly's name, then to a fixed
          // placeholder when neither is available.
          return assemblyName != null
                   ? assemblyName.Name
                   : this.Assembly != null ? Assembly.AssemblyName.Name : "<UNKNOWN ASSEMBLY FILE>";
        }
      }
    }

    public void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProjectModelElement(this);
    }

    public ISolution GetSolution()
    {
      // Returns null while the file is not attached to an assembly.
      using (myLocks.UsingReadLock())
        return Assembly == null ? null : Assembly.GetSolution();
    }

    public object GetProperty(Key propertyName)
    {
      using (myLocks.UsingReadLock())
        return myProperties.GetData((Key<object>) propertyName);
    }

    public void SetProperty(Key propertyName, object propertyValue)
    {
      AssertDisposed();

      // Writes take the write lock, matching the read lock taken in GetProperty.
      using (myLocks.UsingWriteLock())
        myProperties.PutData((Key<object>) propertyName, propertyValue);
    }
  }
}
