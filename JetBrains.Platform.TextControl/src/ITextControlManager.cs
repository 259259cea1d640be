using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Impl;
using JetBrains.Threading;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Manager of existing <see cref="ITextControl"/>-s, access point for text controls.
  /// </summary>
  public interface ITextControlManager
  {
    /// <summary>
    /// Text control of the current window frame; the value may be null when there is none.
    /// </summary>
    [NotNull]
    IProperty<ITextControl> CurrentFrameTextControl { get; }
    /// <summary>
    /// Text control that has keyboard focus; the value may be null.
    /// </summary>
    [NotNull]
    IProperty<ITextControl> FocusedTextControl { get; }
    /// <summary>
    /// Last focused text control, kept after focus leaves it.
    /// </summary>
    [NotNull]
    IProperty<ITextControl> LastFocusedTextControl { get; }
    /// <summary>
    /// Older derived views over the managed text controls.
    /// </summary>
    [NotNull]
    TextControlManagerDerivativesLegacy Legacy { get; }
    /// <summary>
    /// All live text controls, with add and remove events.
    /// </summary>
    [NotNull]
    ICollectionEvents<ITextControl> TextControls { get; }
    /// <summary>
    /// Only the text controls now visible on screen.
    /// </summary>
    [NotNull]
    ICollectionEvents<ITextControl> VisibleTextControls { get; }

    /// <summary>
    /// For the specified <paramref name="lifetime"/> intercepts the typing events passed to the text controls with the given <paramref name="priority"/>. Use <see cref="ITextControlHandlerContext.CallNext"/> to pass the event on along the chain.
    /// </summary>
    /// <param name="lifetime">
    /// The lifetime of the handler.
    /// </param>
    /// <param name="priority">
    /// The handler priority.
    /// </param>
    /// <param name="FHandler">
    /// Passed a <see cref="ITypingContext"/>, that provides access to the text control and the typed character.
    /// </param>
    void AddTypingHandler([NotNull] Lifetime lifetime, [NotNull] Action<ITypingContext> FHandler, int priority = 0);

    /// <summary>
    /// Creates a full editor control for the document, hosted in the given frame.
    /// </summary>
    [NotNull]
    IWinFormTextControl CreateShellTextControl(
      [NotNull]
      IDocument document,
      [NotNull]
      WindowFrame frame);

    /// <summary>
    /// Creates a plain editor control for the document in the given frame.
    /// </summary>
    [NotNull]
    IWinFormTextControl CreateSimpleTextControl(
      [NotNull]
      IDocument document,
      [NotNull]
      WindowFrame frame);

    /// <summary>
    /// Creates a text control of the requested type; must run where the document may be written.
    /// </summary>
    [NotNull, Guard(Rgc.Writing)]
    TTextControl CreateTextControl<TTextControl>(
      [NotNull]
      CreateTextControlParams<TTextControl> param) where TTextControl : ITextControl;
  }
}
