/*
 * A located tooltip target that holds its point in WPF client and screen coordinates, plus its
 * tooltip info. It converts screen points to client points, checks validity and can attach data to
 * exceptions.
 */
using JetBrains.Annotations;

namespace JetBrains.UI.Tooltips
{
  using System;
  using System.Windows;

  public interface ITooltipElement
  {
    /// <summary>
    /// Point in WPF coordinates.
    /// </summary>
    Point OriginalPointClient { get; }
    System.Drawing.Point OriginalPointScreen { get; }
    [NotNull] ITooltipInfo TooltipInfo { get; }

    void AddExceptionData(Exception ex);
    bool IsValid();
    Point ScreenToClient(System.Drawing.Point ptScreen);
  }
}
