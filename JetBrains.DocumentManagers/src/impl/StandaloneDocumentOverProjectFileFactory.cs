using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DocumentManagers.Transactions;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction;

namespace JetBrains.DocumentManagers.impl
{
  /// <summary>
  /// Makes the document of a project file outside an editor host: a <see cref="ProjectFileDocument"/>
  /// with the file's text, in the solution's document transactions, made writable through the
  /// solution's ensure-writable handler. A host with editor buffers derives from this.
  /// </summary>
  [SolutionComponent(ProgramConfigurations.NOT_VS_ADDIN)]
  public class StandaloneDocumentOverProjectFileFactory : IDocumentOverProjectFileFactory
  {
    [NotNull] protected readonly IEnsureWritableHandler myEnsureWritableHandler;
    [NotNull] protected readonly IShellLocks myLocks;
    [NotNull] protected readonly DocumentChangeManager myDocumentChangeManager;

    public StandaloneDocumentOverProjectFileFactory([NotNull] IEnsureWritableHandler ensureWritableHandler, [NotNull] IShellLocks locks,
      [NotNull] DocumentChangeManager documentChangeManager)
    {
      if (ensureWritableHandler == null) throw new ArgumentNullException("ensureWritableHandler");
      if (locks == null) throw new ArgumentNullException("locks");
      if (documentChangeManager == null) throw new ArgumentNullException("documentChangeManager");
      myEnsureWritableHandler = ensureWritableHandler;
      myLocks = locks;
      myDocumentChangeManager = documentChangeManager;
    }

    public IDocument CreateNewDocument(IProjectFile projectFile)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      return CreateNewDocumentCore(projectFile, projectFile.GetSolution().GetComponent<SolutionDocumentTransactionManager>());
    }

    [NotNull]
    protected virtual IDocument CreateNewDocumentCore([NotNull] IProjectFile projectFile, [NotNull] SolutionDocumentTransactionManager documentTransactionManager)
    {
      Encoding encoding;
      string text = ProjectFileUtil.ReadTextFromFile(projectFile, out encoding);
      var document = new ProjectFileDocument(projectFile, documentTransactionManager, text,
        delegate { return myEnsureWritableHandler.CreateCollection().AddFiles(projectFile).CreateCookie(); },
        myLocks, myDocumentChangeManager);
      document.Encoding = encoding;
      // The document starts at the stamp of the file's in-memory version.
      document.LastModificationStamp = projectFile.LastInMemoryModificationStamp;
      return document;
    }
  }
}
