/*
 * Base class for documents backed by Visual Studio. It adds a required document-manager events
 * object and an observable slot for the IVsPersistDocData2 behind the document. It also makes the
 * modification check require dispatcher access as well.
 */
using System;
using JetBrains.Application;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.DocumentModel
{
  public abstract class VsDocumentCommon : ManagedDocumentBase
  {
    [NotNull]
    public readonly DocumentModelDocumentManagerEvents DocumentManager;

    [NotNull]
    public readonly IProperty<IVsPersistDocData2> PersistDocData = new JetBrains.DataFlow.Property<IVsPersistDocData2>("VsDocument/PersistDocData");

    protected VsDocumentCommon(
      [NotNull] DocumentModelDocumentManagerEvents documentManager, [NotNull] DocumentTransactionManager transactionManager,
      [NotNull] string text,
      [NotNull] Func<IDocument, ModificationCookie> ensureWritableHandler, IShellLocks locks, DocumentChangeManager documentChangeManager)
      : base(transactionManager, text,ensureWritableHandler, locks, documentChangeManager)
    {
      // A null documentManager is rejected at construction, because the field is marked NotNull
      // and is read from it directly.
      if (documentManager == null)
        throw new ArgumentNullException("documentManager");
      DocumentManager = documentManager;
      // Changes to PersistDocData are logged only when the trace option is on, and that
      // subscription is bound to the eternal lifetime.
      if (DocumentManagers.DocumentManager.OptionTrace)
        PersistDocData.LogChanges(EternalLifetime.Instance, this);
    }

    public override void AssertOnDocumentModification()
    {
      base.AssertOnDocumentModification();
      myLocks.Dispatcher.AssertAccess();
    }
  }
}
