/*
 * Custom strip item whose text and image can be read and replaced.
 */
using System.Drawing;

namespace JetBrains.ActionManagement
{
  public interface ICustomStripLabel : ICustomStripItem
  {
    string Text { get; set; }
    Image Image { get; set; }
  }
}
