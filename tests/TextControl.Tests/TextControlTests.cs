using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.TextControl;
using JetBrains.TextControl.Actions;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.DataConstants;
using JetBrains.TextControl.Graphics;
using JetBrains.UI.ActionSystem.ShortcutManager;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Xunit;
using static JetBrains.Application.Env.RunsProducts;

namespace TextControl.Tests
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

  /// <summary>
  /// The test product's action manager. The platform's own managers belong to the IDE integration,
  /// a later layer; this one adds nothing to the base registry.
  /// </summary>
  [ShellComponent]
  public class TestActionManager : ActionManager
  {
    public TestActionManager(Lifetime lifetime, ProductConfigurations productConfigurations, DataContexts dataContexts, IShellLocks shellLocks)
      : base(lifetime, productConfigurations, dataContexts, shellLocks, null)
    {
    }
  }

  /// <summary>The test product's shortcut manager: the base class's schemes, each a map from an action to its shortcuts.</summary>
  [ShellComponent]
  public class TestShortcutManager : ShortcutManagerBase<TestShortcutManager.Entry>
  {
    public TestShortcutManager(Lifetime lifetime, IActionManager actionManager)
      : base(lifetime, actionManager)
    {
    }

    protected override Entry CreateSchemeEntry(ShortcutScheme scheme)
    {
      return new Entry();
    }

    public class Entry : ISchemeEntry
    {
      private readonly OneToListMap<IExecutableAction, Pair<ActionShortcut, ShortcutScope>> myShortcuts = new OneToListMap<IExecutableAction, Pair<ActionShortcut, ShortcutScope>>();

      public void AddShortcut(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
      {
        myShortcuts.AddValue(action, Pair.Of(shortcut, scope));
      }

      public void RemoveShortcut(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
      {
        myShortcuts.RemoveValue(action, Pair.Of(shortcut, scope));
      }

      public void RemoveAction(IExecutableAction action)
      {
        myShortcuts.RemoveKey(action);
      }

      public IEnumerable<Pair<ActionShortcut, ShortcutScope>> GetShortcuts(IExecutableAction action)
      {
        return myShortcuts[action];
      }
    }
  }

  public class TextControlTests
  {
    private static T WithTextControl<T>(string text, Func<IComponentContainer, ITextControl, T> F, bool readOnly = false)
    {
      return TestProduct.InProduct(container =>
      {
        var locks = container.GetComponent<IShellLocks>();
        var document = new TestDocument(text, locks, container.GetComponent<DocumentChangeManager>());
        var manager = container.GetComponent<TextControlManager>();
        var scheme = container.GetComponent<DefaultTextControlSchemeManager>().GetScheme().Copy();
        scheme.ReadOnly = readOnly;
        var textControl = manager.CreateTextControl(new CreateWinFormsTextControlParams(document, WindowFrame.CreateDummyFrame(), scheme));
        try
        {
          return F(container, textControl);
        }
        finally
        {
          textControl.Dispose();
        }
      });
    }

    private static string LineColumn(ITextControlPos pos)
    {
      var lineColumn = pos.ToTextControlLineColumn();
      return lineColumn.Line + ":" + lineColumn.Column;
    }

    /// <summary>
    /// A document offset, the text control's line/column and a point on the canvas name the same place
    /// through the control's coordinates: line breaks of each kind end a line, and a cell's canvas
    /// point leads back to its offset, one line lower being further down.
    /// </summary>
    [Fact]
    public void CoordinatesConvertBetweenOffsetLineColumnAndCanvas()
    {
      WithTextControl("first line\r\n  second\nthird", (container, textControl) =>
      {
        var coords = textControl.Coords;
        Assert.Equal("1:3", LineColumn(coords.FromDocOffset(15)));
        Assert.Equal("2:2", LineColumn(coords.FromDocOffset(23)));
        Assert.Equal(23, coords.FromTextControlLineColumn(new TextControlLineColumn((Int32<TextControlLine>)2, (Int32<TextControlColumn>)2)).ToDocOffset());
        var docCoords = coords.FromDocOffset(15).ToDocLineColumn();
        Assert.Equal("1:3", docCoords.Line + ":" + docCoords.Column);

        Rect cell = coords.FromDocOffset(15).ToCanvas();
        Rect below = coords.FromDocOffset(23).ToCanvas();
        Assert.True(below.Top > cell.Top);
        var inside = new PointEx(new X(cell.Left.Value + 1), new Y(cell.Top.Value + 1));
        Assert.Equal(15, coords.FromCanvas(inside).ToDocOffset());
        return 0;
      });
    }

    /// <summary>
    /// A row whose column data holds a non-offset entry between two runs ("abc", entry, "de"): the
    /// entry's column, before the line end, is virtual space.
    /// </summary>
    [Fact]
    public void ARowColumnOnANonOffsetEntryIsVirtualSpace()
    {
      var rowType = typeof(IRow).Assembly.GetType("JetBrains.TextControl.Impl.RowImpl", true);
      var row = (IRow) Activator.CreateInstance(rowType, Int32<TextControlLine>.O, new System.Collections.ArrayList {0, null, 3}, 0, 5, false);
      Assert.Equal((Int32<TextControlColumn>) 6, row.GetEOLColumnIndex());
      Assert.Equal(ColumnType.VIRTUAL_SPACE, row.GetColumn((Int32<TextControlColumn>) 3).Type);
    }

    /// <summary>A typed character goes into the document at the caret, with its change event, and the caret moves past it.</summary>
    [Fact]
    public void TypingInsertsAtTheCaretAndMovesIt()
    {
      WithTextControl("first line\nsecond", (container, textControl) =>
      {
        var changes = new List<string>();
        textControl.Document.DocumentChanged += (sender, args) => changes.Add(textControl.Document.GetText(args.Value.NewExtent));
        textControl.Caret.MoveTo(5, CaretVisualPlacement.DontScrollIfVisible);
        textControl.EmulateTyping('X');
        Assert.Equal("firstX line\nsecond", textControl.Document.GetText());
        Assert.Equal(new[] { "X" }, changes);
        Assert.Equal(6, textControl.Caret.Offset());
        return 0;
      });
    }

    /// <summary>Text deleted between a CR and an LF joins them into one line break: the next line follows the first.</summary>
    [Fact]
    public void DeletingTheTextBetweenCrAndLfJoinsTheBreaks()
    {
      WithTextControl("first\rX\nthird", (container, textControl) =>
      {
        using (container.GetComponent<IShellLocks>().UsingWriteLock())
          textControl.Document.DeleteText(new TextRange(6, 7));
        Assert.Equal("1:2", LineColumn(textControl.Coords.FromDocOffset(9)));
        return 0;
      });
    }

    /// <summary>The caret moved to a line below the view, with no placement asked for, is scrolled into the view.</summary>
    [Fact]
    public void TheCaretMovedBelowTheViewIsScrolledIntoIt()
    {
      var text = string.Join("\n", Enumerable.Range(0, 300).Select(i => "line " + i));
      WithTextControl(text, (container, textControl) =>
      {
        textControl.Scrolling.ScrollTo(new PointEx());
        textControl.Caret.MoveTo(text.IndexOf("line 250"), CaretVisualPlacement.Generic);
        Rect view = textControl.Scrolling.ViewportRect.Value;
        Rect caret = textControl.Caret.Position.Value.ToCanvas();
        Assert.True(view.Contains(caret.Left, caret.Top), view + " does not hold " + caret);
        return 0;
      });
    }

    /// <summary>The graphics a control paints with make a font once and give that one when it is asked again.</summary>
    [Fact]
    public void AFontIsMadeOnceForItsAttributes()
    {
      using (var bitmap = new Bitmap(1, 1))
      using (var graphics = new DrawingEditorGraphics(System.Drawing.Graphics.FromImage(bitmap), Color.White))
      {
        var regular = new FontAttributes(FontFamily.GenericMonospace, FontStyle.Regular, 10);
        var bold = new FontAttributes(FontFamily.GenericMonospace, FontStyle.Bold, 10);
        Assert.Same(graphics.GetEditorFont(regular), graphics.GetEditorFont(regular));
        Assert.Same(graphics.GetEditorFont(bold), graphics.GetEditorFont(bold));
      }
    }

    /// <summary>With a selection, a typed character replaces the selected text.</summary>
    [Fact]
    public void TypingReplacesTheSelection()
    {
      WithTextControl("first line\nsecond", (container, textControl) =>
      {
        textControl.Selection.SetRange(new TextRange(6, 10));
        textControl.EmulateTyping('Y');
        Assert.Equal("first Y\nsecond", textControl.Document.GetText());
        Assert.Equal(7, textControl.Caret.Offset());
        return 0;
      });
    }

    /// <summary>
    /// The actions registered for the text control are executed through the action manager on a context
    /// holding the control: Home with Shift selects back to the line's first non-blank column and
    /// Delete removes the selection; End with Shift then selects to the line's end.
    /// </summary>
    [Fact]
    public void HomeWithSelectionThenDeleteRemovesTheLineText()
    {
      WithTextControl("first line\n  second\nthird", (container, textControl) =>
      {
        var actionManager = container.GetComponent<IActionManager>();
        Lifetimes.Using(lifetime =>
        {
          var context = actionManager.DataContexts.FromTextControl(lifetime, textControl);
          textControl.Caret.MoveTo(17, CaretVisualPlacement.DontScrollIfVisible);
          Assert.True(actionManager.ExecuteActionIfAvailable(actionManager.GetExecutableAction(TextControlActions.HOME_ACTION_ID + TextControlActions.SELECTION_SUFFIX), context));
          Assert.Equal(new[] { "seco" }, textControl.Selection.GetSelectedText());
          Assert.True(actionManager.ExecuteActionIfAvailable(actionManager.GetExecutableAction(TextControlActions.DELETE_ACTION_ID), context));
          Assert.Equal("first line\n  nd\nthird", textControl.Document.GetText());
          Assert.Equal("1:2", LineColumn(textControl.Caret.Position.Value));

          Assert.True(actionManager.ExecuteActionIfAvailable(actionManager.GetExecutableAction(TextControlActions.END_ACTION_ID + TextControlActions.SELECTION_SUFFIX), context));
          Assert.Equal(new[] { "nd" }, textControl.Selection.GetSelectedText());
        });
        return 0;
      });
    }

    /// <summary>Text typed, part of it selected and deleted, then undo: the deleted text comes back.</summary>
    [Fact]
    public void UndoAfterDeletingASelectionBringsTheTextBack()
    {
      WithTextControl("first line", (container, textControl) =>
      {
        var actionManager = container.GetComponent<IActionManager>();
        Lifetimes.Using(lifetime =>
        {
          var context = actionManager.DataContexts.FromTextControl(lifetime, textControl);
          textControl.Caret.MoveTo(5, CaretVisualPlacement.DontScrollIfVisible);
          textControl.EmulateTyping('X');
          textControl.Selection.SetRange(new TextRange(0, 5));
          Assert.True(actionManager.ExecuteActionIfAvailable(actionManager.GetExecutableAction(TextControlActions.DELETE_ACTION_ID), context));
          Assert.Equal("X line", textControl.Document.GetText());
          Assert.True(actionManager.ExecuteActionIfAvailable(actionManager.GetExecutableAction(TextControlActions.UNDO_ACTION_ID), context));
          Assert.Equal("firstX line", textControl.Document.GetText());
        });
        return 0;
      });
    }

    /// <summary>A control made with a read-only scheme is a viewer: typing leaves the document as it is and editing actions are not available.</summary>
    [Fact]
    public void AViewerIgnoresTypingAndRefusesEditingActions()
    {
      WithTextControl("first line", (container, textControl) =>
      {
        var actionManager = container.GetComponent<IActionManager>();
        textControl.Caret.MoveTo(5, CaretVisualPlacement.DontScrollIfVisible);
        textControl.EmulateTyping('X');
        Lifetimes.Using(lifetime =>
        {
          var context = actionManager.DataContexts.FromTextControl(lifetime, textControl);
          Assert.False(actionManager.ExecuteActionIfAvailable(actionManager.GetExecutableAction(TextControlActions.DELETE_ACTION_ID), context));
          Assert.True(actionManager.ExecuteActionIfAvailable(actionManager.GetExecutableAction(TextControlActions.END_ACTION_ID), context));
        });
        Assert.Equal("first line", textControl.Document.GetText());
        Assert.Equal(10, textControl.Caret.Offset());
        return 0;
      }, true);
    }

    private class OtherKindParams : CreateTextControlParams<ITextControl2>
    {
      public OtherKindParams(IDocument document) : base(document, WindowFrame.CreateDummyFrame())
      {
      }
    }

    /// <summary>Parameters of a kind no implementation is made for are refused, and nothing is registered as running.</summary>
    [Fact]
    public void ParametersOfNoKnownKindAreRefused()
    {
      TestProduct.InProduct(container =>
      {
        var document = new TestDocument("text", container.GetComponent<IShellLocks>(), container.GetComponent<DocumentChangeManager>());
        var manager = container.GetComponent<TextControlManager>();
        Assert.Throws<InvalidOperationException>(() => manager.CreateTextControl(new OtherKindParams(document)));
        Assert.Empty(manager.TextControls);
        return 0;
      });
    }
  }
}
