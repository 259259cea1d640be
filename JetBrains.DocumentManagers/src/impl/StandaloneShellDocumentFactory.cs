using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.CommandProcessing;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.Util;

namespace JetBrains.DocumentManagers.impl
{
  /// <summary>
  /// The base of the shell's factory of documents that belong to no project file: it holds what such
  /// documents are made with, and their one transaction manager for the whole shell. The host makes the
  /// document itself (over its own text buffers).
  /// </summary>
  public abstract class StandaloneShellDocumentFactory : IShellDocumentFactory
  {
    [NotNull] protected readonly Lifetime myLifetime;
    [NotNull] protected readonly IShellLocks myShellLocks;
    [NotNull] protected readonly DocumentSettings myDocumentSettings;
    [NotNull] protected readonly DocumentChangeManager myShellDocumentChangeManager;
    [NotNull] protected readonly ChangeManager myChangeManager;
    [NotNull] protected readonly ICommandProcessor myCommandProcessor;
    [NotNull] protected readonly DocumentCommandProcessor myDocumentCommandProcessor;
    [NotNull] private readonly DocumentTransactionManager myShellProjectDocumentTransactionManager = new DocumentTransactionManager();

    protected StandaloneShellDocumentFactory([NotNull] Lifetime lifetime, [NotNull] IShellLocks locks, [NotNull] DocumentSettings documentSettings,
      [NotNull] DocumentChangeManager documentChangeManager, [NotNull] ChangeManager changeManager, [NotNull] ICommandProcessor commandProcessor,
      [NotNull] DocumentCommandProcessor documentCommandProcessor)
    {
      if (locks == null) throw new ArgumentNullException("locks");
      if (documentChangeManager == null) throw new ArgumentNullException("documentChangeManager");
      if (commandProcessor == null) throw new ArgumentNullException("commandProcessor");
      if (documentCommandProcessor == null) throw new ArgumentNullException("documentCommandProcessor");
      myLifetime = lifetime;
      myShellLocks = locks;
      myDocumentSettings = documentSettings;
      myShellDocumentChangeManager = documentChangeManager;
      myChangeManager = changeManager;
      myCommandProcessor = commandProcessor;
      myDocumentCommandProcessor = documentCommandProcessor;
    }

    /// <summary>
    /// The transactions of all the documents this factory makes.
    /// </summary>
    [NotNull]
    protected DocumentTransactionManager ShellProjectDocumentTransactionManager
    {
      get { return myShellProjectDocumentTransactionManager; }
    }

    public abstract IDocument CreateIdeDocumentFromText(string text, string moniker, Func<IDocument, ModificationCookie> ensureWritableHandler);
  }
}
