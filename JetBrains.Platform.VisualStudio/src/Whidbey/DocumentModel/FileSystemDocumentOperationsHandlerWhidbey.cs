/*
 * Serves document operations straight from a project file on disk instead of an editor buffer.
 * Text is read from the file, there are never pending changes or read-only regions, and loading
 * always counts as complete. SetDocument must be called before ReplaceText or SynchronizeDocument,
 * because both act on the stored document.
 */
using System;
using System.IO;
using System.Text;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.VsIntegration.DocumentModel.Whidbey;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  public class FileSystemDocumentOperationsHandlerWhidbey : IDocumentOperationsHandlerWhidbey
  {
    private DocumentBase myDocumentBase;
    private readonly IProjectFile myProjectFile;
    /// <summary>
    /// Set as a side effect of each GetText call, so it reflects the latest read and is null before
    /// the first one.
    /// </summary>
    private Encoding myDetectedEncoding;
    private readonly IShellLocks myLocks;

    public FileSystemDocumentOperationsHandlerWhidbey(IProjectFile projectFile, IShellLocks locks)
    {
      myProjectFile = projectFile;
      myLocks = locks;
    }

    public Encoding DetectedEncoding
    {
      get { return myDetectedEncoding; }
    }

    public bool ContainsReadOnlyRegions()
    {
      return false;
    }

    public void Dump(TextWriter to)
    {
      to.WriteLine("File:{0}", myProjectFile.Location);
    }

    public void ExecutePendingChanges()
    {
    }

    public event Action PendingChangesExecuted;

    public IDisposable ExpectChangeCallbackForOurActivity(TextRange? oldrange, TextRange? newrange)
    {
      return Disposable.Empty;
    }


    public string GetText(out Encoding encoding)
    {
      string fileContent = ProjectFileUtil.ReadTextFromFile(myProjectFile, out myDetectedEncoding);
      encoding = myDetectedEncoding;
      return fileContent;
    }

    public int GetTextLength()
    {
      // The length is the text length in characters, read the same way as GetText.
      Encoding encoding;
      // Reads the whole file again just to count its characters, which also refreshes
      // DetectedEncoding.
      return GetText(out encoding).Length;
    }

    public void ReplaceText(TextRange range, string newText)
    {
      // The change is applied under the write lock, stamped with the document's last modification
      // stamp and a fresh time stamp.
      using (myLocks.UsingWriteLock())
      {
        myDocumentBase.HandleExternalChange(new DocumentChange((IDocument)myDocumentBase,  range.StartOffset, range.Length, newText, myDocumentBase.LastModificationStamp,  TextModificationSide.NotSpecified), TimeStamp.NextValue, true);
      }
    }

    public void SetDocument(VsDocumentWhidbey value)
    {
      myDocumentBase = value;
    }

    public void SynchronizeDocument()
    {
      // Hands off to the solution's VsDocumentOperationsWhidbey component, which brings the stored
      // document's contents in line with the file.
      myProjectFile.GetSolution().GetComponent<VsDocumentOperationsWhidbey>().SynchronizeDocumentContentsWithFile_Standalone(myDocumentBase);
    }

    #region IDocumentOperationsHandlerWhidbey Members


    public bool ContainsPendingChanges
    {
      get { return false;  }
    }



    #endregion

    public bool IsLoadCompleted
    {
      get { return true; }
    }

    public string Moniker
    {
      get { return myProjectFile.Location.FullPath; }
    }
  }
}
