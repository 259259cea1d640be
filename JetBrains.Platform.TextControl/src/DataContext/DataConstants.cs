/*
 * Declares typed data-context keys, each identified by a string name, for a text control and for a
 * position inside it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.TextControl.Coords;
using JetBrains.UI;
using JetBrains.UI.WindowManagement;

namespace JetBrains.TextControl.DataContext
{
  public static class DataConstants
  {    
    public static readonly DataConstant<ITextControl> TEXT_CONTROL = new DataConstant<ITextControl>("TextControl");
    [Obsolete("Wtf?? Nobody's suppplying it.")] public static readonly DataConstant<ITextControl> NEAREST_TEXT_CONTROL = new DataConstant<ITextControl>("NearestTextControl");

    /// <summary>
    /// Filled by the TextControlPosFromCursorOrCaret rule from the screen point when one is
    /// present, and otherwise from the caret.
    /// </summary>
    public static readonly DataConstant<ITextControlPos> TextControlPosition = new DataConstant<ITextControlPos>("TextControlPosition");
  }
}
