using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  ///   Represents an aggregate of <see cref="IControlListener" />-s.
  /// </summary>
  internal class CompositeListener : IControlListener
  {
    [NotNull]
    readonly Control myControl;

    /// <summary>
    ///   Constructs an instance.
    /// </summary>
    /// <param name="control">The <see cref="Control" /> to wrap listeners around.</param>
    /// <param name="listeners">The list of <see cref="IControlListener" />-s.</param>
    /// <exception cref="ArgumentNullException">(<paramref name="control" />,<paramref name="listeners" />) is <c>null</c>.</exception>
    public CompositeListener([NotNull] Control control, [NotNull] IEnumerable<IControlListener> listeners)
    {
      if (control == null) throw new ArgumentNullException("control");
      if (listeners == null) throw new ArgumentNullException("listeners");

      // The listener array is not stored; the inner listeners stay reachable through the
      // subscriptions made below.
      myControl = control;
      foreach (var controlListener in listeners)
        controlListener.ControlStateChanged += Listener_OnControlStateChanged;
    }

    /// <summary>
    /// Forwards the inner listener's arguments unchanged, so handlers see the originating listener,
    /// not this composite.
    /// </summary>
    void Listener_OnControlStateChanged(object sender, EventArgs<IControlListener> args)
    {
      // Copied to a local so a concurrent unsubscribe cannot null it between the check and the
      // call.
      var controlStateChanged = ControlStateChanged;
      if (controlStateChanged != null) controlStateChanged(this, args);
    }

    #region IControlListener Members

    /// <summary>
    ///   Gets the <see cref="Control" /> that is being listened to.
    /// </summary>
    /// <value>
    ///   The <see cref="Control" />.
    /// </value>
    public Control Control
    {
      get { return myControl; }
    }

    /// <summary>Occurs when the listener notices that the <see cref="CompositeListener.Control" /> state has changed.</summary>
    public event EventHandler<EventArgs<IControlListener>> ControlStateChanged;

    #endregion
  }
}
