using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.DocumentManagers.impl
{
  /// <summary>
  /// The document of a project file where no editor holds the file: its text is read from the file
  /// and kept in memory. An edit made through it is the file's in-memory version (the file is
  /// marked changed in memory with the edit's stamp) until the document is saved.
  /// </summary>
  public class ProjectFileDocument : ManagedDocumentBase
  {
    [NotNull] private readonly IProjectFile myProjectFile;

    public ProjectFileDocument([NotNull] IProjectFile projectFile, [NotNull] DocumentTransactionManager documentTransactionManager,
      [NotNull] string text, [CanBeNull] Func<IDocument, ModificationCookie> ensureWritableHandler, [NotNull] IShellLocks locks,
      [NotNull] DocumentChangeManager documentChangeManager)
      : base(documentTransactionManager, text, ensureWritableHandler, locks, documentChangeManager)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      myProjectFile = projectFile;
    }

    public override string Moniker
    {
      get { return myProjectFile.Location.FullPath; }
    }

    protected override void ApplyInternalDocumentChange(DocumentChange documentChange, bool underWriteLock, int timestamp)
    {
      myProjectFile.LastInMemoryModificationStamp = timestamp;
    }
  }
}
