/*
 * Immutable description of one icon next to item text: icon, tooltip and left/right placement,
 * plus a settable Tag for caller data.
 */
using System;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.CommonControls
{
  public class PresentableItemImage
  {
    public PresentableItemImage([NotNull] IconId icon, RichText toolTipText = null , ImagePlacement placement = ImagePlacement.LEFT )
    {
      if (icon == null)
        throw new ArgumentNullException("icon");

      // A null tooltip becomes empty rich text, so ToolTipText is never null for callers such as
      // the dumper.
      if ( toolTipText == null )
        toolTipText = "";

      Icon = icon;
      ToolTipText = toolTipText;
      Placement = placement;
    }

    [NotNull]
    public IconId Icon { get; private set; }

    public RichText ToolTipText { get; private set; }
    public ImagePlacement Placement { get; private set; }
    [CanBeNull]
    public object Tag { get; set; }
  }
}
