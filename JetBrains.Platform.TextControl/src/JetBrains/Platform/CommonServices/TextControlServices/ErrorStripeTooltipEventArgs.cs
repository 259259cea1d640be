using System;
using System.Drawing;
using JetBrains.Annotations;

namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// Asks an error stripe for the tooltip at a point of its client area; the stripe answers with
  /// <see cref="SetTooltip"/>.
  /// </summary>
  public class ErrorStripeTooltipEventArgs : EventArgs
  {
    private readonly Point myClientPoint;

    public ErrorStripeTooltipEventArgs(Point clientPoint)
    {
      myClientPoint = clientPoint;
    }

    /// <summary>
    /// The point asked about, in client coordinates of the stripe.
    /// </summary>
    public Point ClientPoint
    {
      get { return myClientPoint; }
    }

    /// <summary>
    /// True once a tooltip was given.
    /// </summary>
    public bool HasTooltip { get; private set; }

    [CanBeNull]
    public string TooltipPlainTextContent { get; private set; }

    /// <summary>
    /// A painter of the rich presentation of the tooltip, or null for plain text only.
    /// </summary>
    [CanBeNull]
    public object TooltipRichContent { get; private set; }

    /// <summary>
    /// The area of the stripe, in client coordinates, where the tooltip applies.
    /// </summary>
    public Rectangle ToolArea { get; private set; }

    public void SetTooltip([NotNull] string plainTextContent, [CanBeNull] object richContent, Rectangle toolArea)
    {
      if (plainTextContent == null)
        throw new ArgumentNullException("plainTextContent");
      TooltipPlainTextContent = plainTextContent;
      TooltipRichContent = richContent;
      ToolArea = toolArea;
      HasTooltip = true;
    }
  }
}
