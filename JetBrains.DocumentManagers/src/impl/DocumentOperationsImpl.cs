using System;
using System.IO;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.DocumentManagers.impl
{
  /// <summary>
  /// The document operations done on the files themselves: a document is saved by writing its text
  /// to its project file (in the encoding it was read with), and synchronized by reading the file
  /// again into it as an external change. A host with its own editor buffers overrides these.
  /// </summary>
  public abstract class DocumentOperationsImpl : DocumentManagerOperations
  {
    [NotNull] protected readonly ISolution mySolution;
    [NotNull] protected readonly IShellLocks myLocks;
    [NotNull] protected readonly DocumentToProjectFileMappingStorage myDocumentToProjectFileMappingStorage;

    /// <summary>A document was written to its file.</summary>
    public event EventHandler<DocumentSavedEventArgs> AfterDocumentSaved;

    protected DocumentOperationsImpl([NotNull] Lifetime lifetime, [NotNull] ISolution solution, [NotNull] IShellLocks locks,
      [NotNull] ChangeManager changeManager, [NotNull] DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage)
    {
      if (solution == null) throw new ArgumentNullException("solution");
      if (locks == null) throw new ArgumentNullException("locks");
      if (documentToProjectFileMappingStorage == null) throw new ArgumentNullException("documentToProjectFileMappingStorage");
      mySolution = solution;
      myLocks = locks;
      myDocumentToProjectFileMappingStorage = documentToProjectFileMappingStorage;
    }

    /// <summary>A document is saved or read again only between its transactions.</summary>
    public static void AssertNoDocumentTransaction([NotNull] IDocument document)
    {
      var managedDocument = document as ManagedDocumentBase;
      if (managedDocument == null)
        return;
      DocumentTransaction transaction = managedDocument.DocumentTransactionManager.CurrentTransaction;
      Logger.Assert(transaction == null, "The document {0} is in the transaction '{1}'.", document.Moniker, transaction == null ? "" : transaction.CommandName);
    }

    public override void SaveDocument(IDocument document)
    {
      AssertNoDocumentTransaction(document);
      SaveDocumentInternal(document);
    }

    public override void SaveDocumentAfterModification(IDocument document)
    {
      SaveDocument(document);
    }

    public override void SynchronizeDocumentContentsWithFile(IDocument document)
    {
      AssertNoDocumentTransaction(document);
      SynchronizeDocumentContentsWithFile_Standalone((DocumentBase) document);
    }

    /// <summary>Writes the document's text to its project file; a document of no project file is not saved.</summary>
    protected void SaveDocumentInternal([NotNull] IDocument document)
    {
      if (document == null) throw new ArgumentNullException("document");
      IProjectFile projectFile = myDocumentToProjectFileMappingStorage.TryGetProjectFile(document);
      if (projectFile == null)
      {
        Logger.LogMessage(LoggingLevel.NORMAL, "The document {0} has no project file to save to.", document.Moniker);
        return;
      }
      var managedDocument = document as ManagedDocumentBase;
      Encoding encoding = (managedDocument != null ? managedDocument.Encoding : null) ?? Encoding.UTF8;
      // Closing the project file's stream marks the file as reconciled with its in-memory version.
      using (Stream stream = projectFile.CreateWriteStream())
      {
        if (stream == null)
        {
          Logger.LogMessage(LoggingLevel.NORMAL, "The file {0} cannot be written.", projectFile.Location);
          return;
        }
        using (var writer = new StreamWriter(stream, encoding))
          writer.Write(document.GetText());
      }
      OnAfterDocumentSaved(new DocumentSavedEventArgs(document));
    }

    /// <summary>Reads the document's file again and replaces the document's text with it, as a change from outside.</summary>
    public void SynchronizeDocumentContentsWithFile_Standalone([NotNull] DocumentBase document)
    {
      if (document == null) throw new ArgumentNullException("document");
      IProjectFile projectFile = myDocumentToProjectFileMappingStorage.TryGetProjectFile(document);
      if (projectFile == null)
        return;
      Encoding encoding;
      string text = ProjectFileUtil.ReadTextFromFile(projectFile, out encoding);
      if (text == document.GetText())
        return;
      using (myLocks.UsingWriteLock())
        document.HandleExternalChange(new DocumentChange(document, 0, document.GetTextLength(), text, document.LastModificationStamp), TimeStamp.NextValue, true);
      var managedDocument = document as ManagedDocumentBase;
      if (managedDocument != null && encoding != null)
        managedDocument.Encoding = encoding;
      projectFile.MarkReconciledWithInMemoryVersion();
    }

    protected void OnAfterDocumentSaved([NotNull] DocumentSavedEventArgs args)
    {
      var handler = AfterDocumentSaved;
      if (handler != null)
        handler(this, args);
    }
  }
}
