/*
 * Factory for documents over project files that adds no members to
 * StandaloneDocumentOverProjectFileFactory; its constructor forwards the writable handler, locks
 * and change manager to the base constructor.
 */
using JetBrains.Application;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.VsIntegration.DocumentModel;

namespace JetBrains.VsIntegration.DevTen.DocumentModel {
  public class VsDocumentOverProjectFileFactoryDevTen :
    StandaloneDocumentOverProjectFileFactory {
    public VsDocumentOverProjectFileFactoryDevTen(IShellLocks locks, IEnsureWritableHandler ensureWritableHandler, DocumentChangeManager documentChangeManager, DocumentTransactionManager documentTransactionManager) :
      base(ensureWritableHandler, locks, documentChangeManager) {
    }
  }
}
