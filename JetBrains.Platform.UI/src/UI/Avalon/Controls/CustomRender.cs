/*
 * A framework element whose content is drawn by the callback given to its constructor, invoked
 * after the base rendering on each render pass.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace JetBrains.UI.Avalon.Controls
{
  public class CustomRender : FrameworkElement
  {
    private readonly Action<DrawingContext> myRender;

    public CustomRender(Action<DrawingContext> render)
    {
      myRender = render;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      base.OnRender(drawingContext);

      myRender(drawingContext);
    }
  }
}
