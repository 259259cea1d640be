using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Utils;
using JetBrains.Util;

namespace JetBrains.UI.Tooltips
{
  /// <summary>
  /// Base for tooltip anchors; holds the hover point in screen space and converts it to client
  /// space on demand.
  /// </summary>
  public abstract class TooltipElement : ITooltipElement
  {
    // ReSharper disable PrivateFieldCanBeConvertedToLocalVariable
    protected readonly Lifetime myLifetime;
    // ReSharper restore PrivateFieldCanBeConvertedToLocalVariable

    System.Windows.Point? myOriginalPointClient;

    readonly Point myOriginalPointScreen;

    [NotNull] readonly ITooltipInfo myTooltipInfo;    

    // ToolTipElement objects expire as soon as the (non-UI) component declaring
    // them expires.
    protected TooltipElement([NotNull] Lifetime lifetime, Point ptScreen,
                             [NotNull] ITooltipInfo tooltipInfo)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (tooltipInfo == null) throw new ArgumentNullException("tooltipInfo");
      
      myLifetime = lifetime;
      myOriginalPointScreen = ptScreen;
      myTooltipInfo = tooltipInfo;
    }

    public virtual void AddExceptionData(Exception ex)
    {      
    }

    public abstract bool IsValid();

    /// <summary>
    /// <para>
    /// Returns the position of the hover point in the control's coordinate space.
    /// </para>
    /// <para>
    /// The implementation takes care of converting the hover point in the
    /// screen coordinate space to the control's coordinate space.
    /// </para>
    /// </summary>
    public System.Windows.Point OriginalPointClient
    {
      get
      {
        // Converted on first read and cached, so later moves of the control do not change the
        // client point.
        return myOriginalPointClient ?? (myOriginalPointClient = ScreenToClient(OriginalPointScreen)).Value;
      }
    }

    /// <summary>Returns the hover point in the screen coordinate space.</summary>
    public Point OriginalPointScreen { get { return myOriginalPointScreen; } }

    public ITooltipInfo TooltipInfo
    {
      get { return myTooltipInfo; }
    }

    public abstract System.Windows.Point ScreenToClient(Point ptScreen);
  }
}
