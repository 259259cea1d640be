using System;
using System.Drawing;

namespace JetBrains.UI
{
  /// <summary>
  /// Holds a <see cref="System.Drawing.Graphics"/> together with whatever it was made from (a window DC, a paint cycle, the screen);
  /// disposing releases both.
  /// </summary>
  public interface IGraphicsContainer : IDisposable
  {
    Graphics Graphics { get; }
  }
}
