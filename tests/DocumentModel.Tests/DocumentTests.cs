/*
 * Exercises a managed document through its edits. Each test builds a fresh TestDocument over
 * "first line\r\nsecond\nthird", with its own shell locks and change managers, and edits it under
 * the write lock. It then checks the events raised, the modification stamp, line and offset
 * arithmetic, range markers, and the change that the change manager hands on to ChangeListener.
 * The constructor wires the listener into the change manager before the document exists, so every
 * edit's DocumentChange can reach it. Dispose ends the lifetime that all of these were created in.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Changes;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Xunit;

namespace DocumentModel.Tests
{
  /// <summary>A document of the tests: its text is its own store.</summary>
  public class TestDocument : ManagedDocumentBase
  {
    public TestDocument(string text, IShellLocks locks, DocumentChangeManager changeManager)
      : base(new DocumentTransactionManager(), text, null, locks, changeManager)
    {
    }

    public override string Moniker
    {
      get { return "test.txt"; }
    }
  }

  /// <summary>Records the document changes the shell's change manager hands on.</summary>
  public class ChangeListener : IChangeProvider
  {
    private readonly DocumentChangeManager myDocumentChangeManager;
    public readonly List<DocumentChange> Changes = new List<DocumentChange>();

    public ChangeListener(DocumentChangeManager documentChangeManager)
    {
      myDocumentChangeManager = documentChangeManager;
    }

    /// <summary>
    /// Called by the change manager with a map of changes. Only a DocumentChange from this test's
    /// document change manager is kept; when that source has no change the lookup gives null and
    /// nothing is recorded.
    /// </summary>
    public object Execute(IChangeMap changeMap)
    {
      var change = changeMap.GetChange<DocumentChange>(myDocumentChangeManager);
      if (change != null)
        Changes.Add(change);
      return null;
    }
  }

  public class DocumentTests : IDisposable
  {
    private readonly LifetimeDefinition myLifetime = Lifetimes.Define(EternalLifetime.Instance, "DocumentTests");
    private readonly ShellLocks myLocks;
    private readonly ChangeListener myListener;
    private readonly TestDocument myDocument;

    public DocumentTests()
    {
      myLocks = new ShellLocks(myLifetime.Lifetime);
      var changeManager = new ChangeManagerImpl(myLocks);
      var documentChangeManager = new DocumentChangeManager(myLifetime.Lifetime, changeManager);
      myListener = new ChangeListener(documentChangeManager);
      // Registered as a provider and made to depend on the document change manager, so that its
      // Execute is run with the changes that manager contributes.
      changeManager.RegisterChangeProvider(myListener);
      changeManager.AddDependency(myListener, documentChangeManager);
      // Offsets of this text: "first line" is 0–9, "\r\n" is 10–11, "second" is 12–17, "\n" is 18
      // and "third" is 19–23, for a length of 24. The tests' ranges are worked from these.
      myDocument = new TestDocument("first line\r\nsecond\nthird", myLocks, documentChangeManager);
    }

    public void Dispose()
    {
      // xUnit builds the class anew for each test and disposes it afterwards, so each test's
      // locks, managers and document end here.
      myLifetime.Terminate();
    }

    [Fact]
    public void ReplaceRaisesChangeEventsBeforeAndAfterAndMovesLines()
    {
      var seen = new List<string>();
      int stampBefore = myDocument.LastModificationStamp;
      // The handlers read the document itself: before the change, OldExtent still covers the old
      // text, and after it, NewExtent covers the inserted text.
      myDocument.BeforeDocumentChanged += (sender, args) => seen.Add("before:" + myDocument.GetText(args.Value.OldExtent));
      myDocument.DocumentChanged += (sender, args) => seen.Add("after:" + myDocument.GetText(args.Value.NewExtent));

      using (myLocks.UsingWriteLock())
        myDocument.ReplaceText(new TextRange(12, 18), "2nd line");

      Assert.Equal(new[] {"before:second", "after:2nd line"}, seen);
      Assert.Equal("first line\r\n2nd line\nthird", myDocument.GetText());
      Assert.NotEqual(stampBefore, myDocument.LastModificationStamp);
      Assert.Single(myListener.Changes);
      Assert.Equal(6, myListener.Changes[0].OldLength);
      Assert.Equal(3, (int) myDocument.GetLineCount());
      Assert.Equal("2nd line", myDocument.GetLineText((Int32<DocLine>) 1));
      Assert.Equal(new DocumentCoords((Int32<DocLine>) 2, (Int32<DocColumn>) 1), myDocument.GetCoordsByOffset(22));
      Assert.Equal(22, myDocument.GetOffsetByCoords(new DocumentCoords((Int32<DocLine>) 2, (Int32<DocColumn>) 1)));
    }

    [Fact]
    public void RangeMarkerMovesWithEditBeforeItAndDiesWhenItsTextIsDeleted()
    {
      var marker = myDocument.CreateRangeMarker(new TextRange(12, 18)); // "second"

      using (myLocks.UsingWriteLock())
      {
        // Inserting ">> " (3 chars) ahead of the marker shifts it from 12–18 to 15–21, with its
        // text unchanged.
        myDocument.InsertText(0, ">> ");
        Assert.Equal(new TextRange(15, 21), marker.Range);
        Assert.Equal("second", myDocument.GetText(marker.Range));

        // The text is now 27 long. Deleting 18–27 cuts off the marker's end, leaving it valid over
        // 15–18.
        myDocument.DeleteText(new TextRange(18, 27)); // "ond\nthird": the marker loses its end
        Assert.True(marker.IsValid);
        Assert.Equal("sec", myDocument.GetText(marker.Range));

        // Removes 13–18, that is "\r\n" and "sec", so none of the marker's text is left.
        myDocument.DeleteText(new TextRange(13, 18)); // the rest of the marker's text
      }

      Assert.False(marker.IsValid);
      // Once the edits are done, the stamp stored under the range markers manager's key equals the
      // document's latest stamp.
      Assert.Equal((object) myDocument.LastModificationStamp, myDocument.GetData(RangeMarkersManager.RangeMarkerTimeStampKey));
    }

    [Fact]
    public void EditOutsideTheDocumentIsRefusedAndChangesNothing()
    {
      bool announced = false;
      myDocument.BeforeDocumentChanged += (sender, args) => announced = true;
      int stamp = myDocument.LastModificationStamp;

      // The range 20–40 runs past the 24-char text, so DeleteText throws before
      // BeforeDocumentChanged is raised, and the stamp and text stay as they were.
      using (myLocks.UsingWriteLock())
        Assert.Throws<ArgumentOutOfRangeException>(() => myDocument.DeleteText(new TextRange(20, 40)));

      Assert.False(announced);
      Assert.Equal(stamp, myDocument.LastModificationStamp);
      Assert.Equal("first line\r\nsecond\nthird", myDocument.GetText());
    }
  }
}
