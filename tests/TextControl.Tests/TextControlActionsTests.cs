using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.DocumentModel.Impl;
using JetBrains.TextControl;
using JetBrains.TextControl.Actions;
using JetBrains.TextControl.DataConstants;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using Xunit;

namespace TextControl.Tests
{
  /// <summary>The text control's editing actions, run through the action manager on a context holding the control.</summary>
  public class TextControlActionsTests
  {
    /// <summary>Text typed, part of it selected and deleted, then undo: the deleted text comes back.</summary>
    [Fact]
    public void UndoAfterDeletingASelectionBringsTheTextBack()
    {
      TestProduct.InProduct(container =>
      {
        var document = new TestDocument("first line", container.GetComponent<IShellLocks>(), container.GetComponent<DocumentChangeManager>());
        var scheme = container.GetComponent<DefaultTextControlSchemeManager>().GetScheme().Copy();
        var textControl = container.GetComponent<TextControlManager>().CreateTextControl(new CreateWinFormsTextControlParams(document, WindowFrame.CreateDummyFrame(), scheme));
        try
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
        }
        finally
        {
          textControl.Dispose();
        }
        return 0;
      });
    }
  }
}
