using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;

namespace JetBrains.TextControl.BaseImpl.ErrorStripeProto
{
  /// <summary>
  /// The look of the error stripes: whether they draw in the editor's colors, what they fill their
  /// background with and where they stand beside the editor.
  /// </summary>
  public sealed class ErrorStripeStyle
  {
    [NotNull]
    private readonly Func<Brush> myBackgroundBrusher;
    private readonly AnchorStyles myLocation;

    public ErrorStripeStyle(bool isInEditorColorsMode, [NotNull] Func<Brush> backgroundBrusher, AnchorStyles location)
    {
      if (backgroundBrusher == null)
        throw new ArgumentNullException("backgroundBrusher");
      myBackgroundBrusher = backgroundBrusher;
      myLocation = location;
    }

    /// <summary>
    /// Makes a new brush for the background each time, in the colors current at paint time.
    /// </summary>
    [NotNull]
    public Func<Brush> BackgroundBrusher
    {
      get { return myBackgroundBrusher; }
    }

    public AnchorStyles Location
    {
      get { return myLocation; }
    }
  }
}
