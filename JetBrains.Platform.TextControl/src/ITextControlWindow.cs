using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Window the associated text control is displayed in, and its state in GUI terms.
  /// </summary>
  public interface ITextControlWindow
  {
    /// <summary>
    /// Frame that hosts the control; may be null for a control without a frame.
    /// </summary>
    WindowFrame Frame { get; }

    /// <summary>
    /// True while the window has keyboard focus.
    /// </summary>
    [NotNull]
    IProperty<bool> IsFocused { get; }

    /// <summary>
    /// True while any part of the window shows on screen.
    /// </summary>
    [NotNull]
    IProperty<bool> IsVisibleOnScreen { get; }

    /// <summary>
    /// Fires on keyboard input to the control.
    /// </summary>
    ISignal<EventArgs<ITextControl>> Keyboard { get; }

    /// <summary>
    /// Mouse signals carry positions already mapped to the text control.
    /// </summary>
    ISignal<TextControlMouseEventArgs> MouseDown { get; }

    ISignal<TextControlMouseEventArgs> MouseMove { get; }

    ISignal<TextControlMouseEventArgs> MouseUp { get; }

    /// <summary>
    /// The control shown in this window.
    /// </summary>
    [NotNull]
    ITextControl TextControl { get; }

    /// <summary>
    /// Creates an anchor that follows the viewport until the lifetime ends.
    /// </summary>
    [NotNull]
    IAnchoringRect CreateViewportAnchor([NotNull] Lifetime lifetime);

    /// <summary>
    /// Transfers the focus to this window.
    /// </summary>
    void Focus();

    /// <summary>
    /// Reveals a text control window frame.
    /// </summary>
    void Show();
  }
}
