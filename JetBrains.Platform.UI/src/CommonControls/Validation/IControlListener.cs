using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  /// Lightweight listener that allows subscription to control's events. 
  /// </summary>
  /// <remarks>
  /// You should not keep the reference to it. 
  /// </remarks>
  public interface IControlListener
  {
    /// <summary>
    /// Never null; handlers get the listener back through the event args.
    /// </summary>
    [NotNull]
    Control Control { get; }

    event EventHandler<EventArgs<IControlListener>> ControlStateChanged;
  }
}
