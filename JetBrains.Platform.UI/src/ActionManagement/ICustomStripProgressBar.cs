/*
 * Custom strip item over a WinForms ProgressBar, exposing its text, current value, minimum and
 * maximum bounds and fill colour as settable properties.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.UI.CrossFramework;

namespace JetBrains.ActionManagement
{
  public interface ICustomStripProgressBar : ICustomStripItem
  {
    string Text { set; get; }
    int Value { set; get; }
    int Minimum { set; get; }
    int Maximum { set; get; }
    Color ProgressColor { set; get; }

    ProgressBar ProgressBar { get; }
  }
}
