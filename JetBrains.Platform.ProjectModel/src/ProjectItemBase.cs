/*
 * Defines visitor bases for walking the project model and the abstract base class for project
 * items. Each ProjectVisitor method falls back to a more general one, ending at
 * VisitProjectModelElement. RecursiveProjectVisitor descends from a solution through its projects,
 * folders and sub-items, and optionally into module references, and stops once
 * ProcessingIsFinished turns true. ProjectItemBase keeps a parent-folder link, a lazily created
 * property store, a cached persistent id and a file-system watch cookie. Its remove and move
 * operations take the shell write lock, change the tree and the file watches, then report change
 * deltas to the solution's batch change manager.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using System.Linq;


using JetBrains.Application.Threading;
using JetBrains.ProjectModel.impl;
using System.Collections.Generic;
using JetBrains.Threading;


namespace JetBrains.ProjectModel {
/// <summary>
/// The fallback chains run project to folder to item to element, so overriding VisitProjectItem
/// also catches files, folders and projects.
/// </summary>
public abstract class ProjectVisitor {
  public virtual void VisitProjectModelElement (IProjectModelElement element)
  {
  }

  public virtual void VisitProjectItem (IProjectItem projectItem)
  {
    VisitProjectModelElement(projectItem);
  }

  public virtual void VisitProjectFile (IProjectFile projectFile)
  {
    VisitProjectItem(projectFile);
  }

  public virtual void VisitProjectFolder (IProjectFolder projectFolder)
  {
    VisitProjectItem(projectFolder);
  }

  public virtual void VisitProject (IProject project)
  {
    VisitProjectFolder(project);
  }

  public virtual void VisitSolution (ISolution solution)
  {
    VisitProjectModelElement(solution);
  }

  /// <summary>
  /// Assembly references and project references both route through VisitModuleToModuleReference.
  /// </summary>
  public virtual void VisitProjectAssemblyReference (IProjectToAssemblyReference reference)
  {
    VisitModuleToModuleReference(reference);
  }

  public virtual void VisitProjectSdkReference(JetBrains.ProjectModel.References.Impl.SdkReferenceImpl sdkReferenceImpl)
  {
    VisitProjectModelElement(sdkReferenceImpl);
  }

  public virtual void VisitProjectToProjectReference (IProjectToProjectReference reference)
  {
    VisitModuleToModuleReference(reference);
  }

  public virtual void VisitAssemblyToAssemblyReference (Model2.References.IModuleToAssemblyReference reference)
  {
    VisitModuleToModuleReference(reference);
  }

  public virtual void VisitModuleToModuleReference (Model2.References.IModuleToModuleReference reference)
  {
    VisitProjectModelElement(reference);
  }
}

public abstract class RecursiveProjectVisitor : ProjectVisitor
{
  private readonly bool myVisitReferences;

  /// <summary>
  /// When visitReferences is false, VisitProject does not walk the project's module references.
  /// </summary>
  protected RecursiveProjectVisitor(bool visitReferences)
  {
    myVisitReferences = visitReferences;
  }

  protected RecursiveProjectVisitor() : this(false)
  {
  }

  public override void VisitSolution(ISolution solution)
  {
    base.VisitSolution(solution);

    foreach (IProject project in solution.GetTopLevelProjects())
    {
      // The flag is checked before each child, so an override of ProcessingIsFinished can stop the
      // walk in the middle of a loop.
      if (ProcessingIsFinished)
        break;

      project.Accept(this);
    }
  }

  public override void VisitProjectFolder(IProjectFolder projectFolder)
  {
    if (ProcessingIsFinished)
      return;

    base.VisitProjectFolder(projectFolder);

    foreach (IProjectItem subItem in projectFolder.GetSubItems())
    {
      if (ProcessingIsFinished)
        break;

      subItem.Accept(this);
    }
  }

  /// <summary>
  /// base.VisitProject reaches VisitProjectFolder, which already walks the project's sub-items, so
  /// references are visited only after the whole item tree.
  /// </summary>
  public override void VisitProject(IProject project)
  {
    if (ProcessingIsFinished)
      return;

    base.VisitProject(project);

    if (!myVisitReferences)
      return;

    foreach (IProjectToModuleReference reference in project.GetModuleReferences())
    {
      if (ProcessingIsFinished)
        break;

      reference.Accept(this);
    }
  }

  /// <summary>
  /// This base version always returns false; subclasses override it to end the walk early.
  /// </summary>
  public virtual bool ProcessingIsFinished
  {
    get { return false; }
  }
}



public abstract class ProjectItemBase : UserDataHolder, IProjectItem {

  protected ProjectItemBase(ProjectFolderImpl parentFolder) {
    myFileSystemTracker = PlatformObsoleteStatics.Instance.GetComponent<IFileSystemTracker>();
    myParentFolder = parentFolder; 
  }
  [CanBeNull]
  private UserDataHolder myUserDataHolder;
  [CanBeNull]
  protected internal ProjectFolderImpl myParentFolder;
  [CanBeNull]
  private FileSystemTrackerRequestCookie myFileSystemTrackerRequestCookie;
  [NotNull]
  private readonly IFileSystemTracker myFileSystemTracker;
  
  public abstract bool IsLinked { get; }
  
  /// <summary>
  /// The last argument provides the parent folder's SubItemsStateTimestamp as the cache stamp, or 0
  /// when the item has no parent.
  /// </summary>
  protected CachedProjectItemValue<ProjectItemBase, string> CreateCachedPersistentId() {
    return new CachedProjectItemValue<ProjectItemBase, string>((SolutionElement) GetSolution(), this, ourGetCachedPersistentId, null, x => myParentFolder == null ? 0 : myParentFolder.SubItemsStateTimestamp);
  }

  internal void IncrementPathsCacheState() {
    ((SolutionElement) GetSolution()).IncrementPathsCacheState();
  }

  protected abstract void AdviseFileSystemChanges();
  
  /// <summary>
  /// When nothing is advised, this does nothing, and clearing the cookie makes a second call do
  /// nothing as well.
  /// </summary>
  protected void UnadviseFileSystemChanges() {
    if (myFileSystemTrackerRequestCookie == null)
      return;
    myFileSystemTracker.UnadviseChanges(myFileSystemTrackerRequestCookie);
    myFileSystemTrackerRequestCookie = null;
  }
  
  /// <summary>
  /// The old cookie is released in finally, so it is unadvised even when Location is empty or the
  /// new advise throws. Linked physical files watch their containing directory, other physical
  /// files watch the file itself, and any other kind watches its own location recursively.
  /// </summary>
  protected void DoAdviseFileSystemChanges() {
    var cookieToUnadvice = myFileSystemTrackerRequestCookie;
    myFileSystemTrackerRequestCookie = null;
    try {
      var location = Location;
      if (location.IsEmpty)
        return;

      if (Kind == ProjectItemKind.PHYSICAL_FILE) {
        if (IsLinked)
          myFileSystemTrackerRequestCookie = myFileSystemTracker.AdviseDirectoryChanges(location.Directory, true);
        else
          myFileSystemTrackerRequestCookie = myFileSystemTracker.AdviseFileChanges(location);
      } else {
        myFileSystemTrackerRequestCookie = myFileSystemTracker.AdviseDirectoryChanges(location, true);
      }
    } finally {
      if(cookieToUnadvice != null)
        myFileSystemTracker.UnadviseChanges(cookieToUnadvice);
    }
  }

  private static readonly Func<ProjectItemBase, string> ourGetCachedPersistentId = item => ProjectUtil.GetPersistentID(item);




  public IProjectFolder ParentFolder {
    get { return myParentFolder; }
  }
  
  [NotNull]
  public virtual ProjectModelChange GetChangeDelta (ProjectModelChangeType changeType)
  {
    // This delta carries no nested child changes.
    var changes = EmptyList<ProjectModelChange>.InstanceList;
    return new ProjectItemChange(changes, this, ParentFolder, changeType, Location, GetPersistentID());
  }
  
  /// <summary>
  /// The visitor calls OnRemove on this item and then on its descendants, parents first, while the
  /// tree is still attached; only after that is the item detached.
  /// </summary>
  internal void RemoveInternal() {
    Accept(new MyRemoveVisitor());
    RemoveFromParentFolder();
  }
  
  class MyRemoveVisitor : RecursiveProjectVisitor {
    public override void VisitProjectItem(IProjectItem projectItem) {
      base.VisitProjectItem(projectItem);
                
      // The cast assumes every item in the subtree derives from ProjectItemBase; any other type
      // throws InvalidCastException.
      var that = (ProjectItemBase) projectItem;
      that.OnRemove();
    }
  }

  protected class MyOpenVisitor : RecursiveProjectVisitor {
    public override void VisitProjectItem(IProjectItem projectItem) {
      var that = (ProjectItemBase) projectItem;
      that.OnOpen();
        
      base.VisitProjectItem(projectItem);
    }
  }
  
  /// <summary>
  /// Only an item that still has a parent is detached and cleared, so a second call does nothing.
  /// </summary>
  private void RemoveFromParentFolder() {
    if (myParentFolder != null) {
      myParentFolder.RemoveSubItem(this);
      myParentFolder = null;
      ClearData();
    }
  }

  protected IShellLocks myLocks;
  public IShellLocks Locks {
    get { return myLocks ?? (myLocks = PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>()); }
  }
  
  public string GetPresentableProjectPath() {
    return ProjectUtil.GetPresentableProjectPath(this);
  }
  
  /// <summary>
  /// The current parent must be non-null, because it is dereferenced without a check.
  /// </summary>
  protected virtual void DoMoveImpl(IProjectFolder newParentItem) {
    if (newParentItem == null) throw new ArgumentNullException("newParentItem");

    myParentFolder.RemoveSubItem(this);

    var folder = ((ProjectFolderImpl) newParentItem);
    myParentFolder = folder;

    // The paths cache state is incremented after the parent changes and before the item joins the
    // new folder.
    IncrementPathsCacheState();
    
    folder.AddSubItem(this);
  }

  
  
  /// <summary>
  /// An item is valid only while it has a parent whose own chain reports valid.
  /// </summary>
  public virtual bool IsValid() {
    return ParentFolder != null && ParentFolder.IsValid();
  }

  public virtual void AssertIsValid() {}
  
  private CachedProjectItemValue<ProjectItemBase, string> myCachedPersistentId;

  [NotNull]
  public string GetPersistentID() {
    // The cache is created on the first request because it needs GetSolution, which throws for a
    // detached item.
    if (myCachedPersistentId == null)
      myCachedPersistentId = CreateCachedPersistentId();

    return myCachedPersistentId.GetValue();
  }

  public virtual IProject GetProject() {
    // The walk goes up the parents and returns the nearest IProject. If it reaches a root folder
    // that is not a project, it defers to that folder's GetProject.
    for (var folder = ParentFolder; folder != null; folder = folder.ParentFolder)
    {
      var project = folder as IProject;
      if (project != null) return project;

      if(folder.ParentFolder == null)
        return folder.GetProject();
    }
    return null;
  }
  
  public virtual void Accept (ProjectVisitor projectVisitor) {
    projectVisitor.VisitProjectItem(this);
  }

  /// <summary>
  /// The loop climbs to the topmost ancestor. An item with no parent at all throws, and otherwise
  /// the root answers.
  /// </summary>
  public virtual ISolution GetSolution() {
    IProjectItem current = this;
    while(current.ParentFolder != null)
      current = current.ParentFolder;

    if(ReferenceEquals(current, this))
      throw new InvalidOperationException("Can not calculate Solution of this project item because it is detached from the project hierarchy.");

    return current.GetSolution();
  }

  /// <summary>
  /// Returns null when no property has ever been set. A key that is not a Key&lt;object&gt; fails
  /// the cast.
  /// </summary>
  public virtual object GetProperty (Key propertyName) {
    return myUserDataHolder == null
      ? null
      : myUserDataHolder.GetData((Key<object>) propertyName);
  }

  public virtual void SetProperty (Key propertyName, object propertyValue) {
    // The store is created and written under the shell write lock, but GetProperty reads it
    // without taking that lock.
    using (Locks.UsingWriteLock()) {
      if (myUserDataHolder == null)
        myUserDataHolder = new UserDataHolder();

      myUserDataHolder.PutData((Key<object>) propertyName, propertyValue);
    }
  }
  
  public abstract string Name { get; }
  public abstract FileSystemPath Location { get; }
  public abstract ProjectItemKind Kind { get; }
  
  internal virtual void DumpInternal(System.IO.TextWriter to, int indent)
  {
    // Each indent level adds two spaces.
    to.Write(new String(' ', indent*2));
    to.WriteLine(ToString());
  }

  public virtual void Dump(System.IO.TextWriter to) {
    DumpInternal(to, 0);
  }

  public virtual void OnRemove() {
    UnadviseFileSystemChanges();
  }

  public virtual void OnOpen() {
    AdviseFileSystemChanges();
  }
  
  /// <summary>
  /// The solution and the REMOVED delta are taken before removal, while the item is still attached,
  /// because GetSolution throws afterwards. The notification is sent after the write lock is
  /// released.
  /// </summary>
  public virtual void DoRemove()
  {
    var solution = GetSolution();
    var change = GetChangeDelta(ProjectModelChangeType.REMOVED)
      .Propagate();

    using (Locks.UsingWriteLock()) 
      RemoveInternal();

    ProjectModelChangeUtil.OnChange(solution.BatchChangeManager, change);
  }

  internal abstract void ApplyFileSystemChange(FileSystemChangeDelta rootDelta, FileSystemChangeDelta delta, JetHashSet<ProjectItemBase> visited);

  public void DoMove(IProjectFolder newParentItem) {
    using (Locks.UsingWriteLock()) {
      var solution = GetSolution();
      // If this item is in the target's path chain, the target is this item or one of its
      // descendants, so the method asserts and returns without changing anything.
      if (newParentItem.GetPathChain().Any(x => ReferenceEquals(x, this))) {
        Assertion.Fail("Attempt to move folder into itself");
        return;
      }
      // The batch cookie groups the MOVED_OUT and MOVED_IN notifications into one batch.
      using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance)) {
        // MOVED_OUT is captured with the old location before the move. File watches are then moved
        // to the new location, and MOVED_IN is built afterwards.
        var sourceDelta = GetChangeDelta(ProjectModelChangeType.MOVED_OUT).Propagate();

        UnadviseFileSystemChanges();
        DoMoveImpl(newParentItem);
        AdviseFileSystemChanges();

        var destinationDelta = GetChangeDelta(ProjectModelChangeType.MOVED_IN);

        ProjectModelChangeUtil.OnChange(solution.BatchChangeManager, sourceDelta);
        ProjectModelChangeUtil.OnChange(solution.BatchChangeManager, destinationDelta);
      }
    }
  }

  public abstract void DoRename(string oldName);
}
}
