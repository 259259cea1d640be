using System;
using System.Reflection;
using System.Windows.Forms;
using JetBrains.DataFlow;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  ///   Represents a control listener that attaches to 'SelectedIndexChanged' event.
  /// </summary>
  public class ComboBoxListener : IControlListener
  {
    /// <summary>
    /// The control whose SelectedIndexChanged event is observed.
    /// </summary>
    readonly Control myControl;

    /// <summary>
    ///   Constructs the listener.
    /// </summary>
    /// <param name="control">The <see cref="ComboBox" />.</param>
    /// <exception cref="ArgumentNullException"><paramref name="control" /> is <c>null</c>.</exception>
    /// <exception cref="ArgumentNullException">'SelectedIndexChanged' event was not found on the <paramref name="control" />.</exception>
    public ComboBoxListener(Control control)
    {
      if (control == null) throw new ArgumentNullException("control");

      myControl = control;
      // Found by reflection, so any control type exposing a public SelectedIndexChanged event is
      // accepted, not only ComboBox.
      var selfIndexChangedEvent = GetSelectedIndexChangedEvent(control);
      // A missing event is reported as ArgumentNullException, with a parameter name that is not a
      // constructor parameter.
      if (selfIndexChangedEvent == null)
        throw new ArgumentNullException("selectedIndexChangedEvent");

      // The handler is never removed, so the control keeps this listener alive.
      selfIndexChangedEvent.AddEventHandler(myControl, new EventHandler(CheckedChanged));
    }

    /// <summary>
    ///   Gets the 'SelectedIndexChanged' event from the <paramref name="control" />.
    /// </summary>
    /// <param name="control">The <see cref="Control" />.</param>
    /// <returns>The <see cref="EventInfo" />.</returns>
    private static EventInfo GetSelectedIndexChangedEvent(Control control)
    {
      return control.GetType().GetEvent("SelectedIndexChanged");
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

    void CheckedChanged(object sender, EventArgs e)
    {
      // Copied to a local so a concurrent unsubscribe cannot null it between the check and the
      // call.
      var controlStateChanged = ControlStateChanged;
      if (controlStateChanged != null)
        controlStateChanged(this, new EventArgs<IControlListener>(this));
    }

    /// <summary>Occurs when the listener notices that the <see cref="ComboBoxListener.Control" /> state has changed.</summary>
    public event EventHandler<EventArgs<IControlListener>> ControlStateChanged;

    /// <summary>
    ///   Gets a value indicating whether this instance is applicable to the <paramref name="control"/>.
    /// </summary>
    /// <param name="control">The <see cref="Control" />.</param>
    /// <returns>
    ///   <c>true</c> if this instance is applicable to the <paramref name="control"/>; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsApplicable(Control control)
    {
      // Same reflection lookup as the constructor, so a control that passes here does not make the
      // constructor throw.
      return GetSelectedIndexChangedEvent(control) != null;
    }

    /// <summary>
    ///   Provides <see cref="ComboBoxListener" />-s.
    /// </summary>
    public class Provider : IControlListenerProvider
    {
      /// <summary>
      /// Creates a control listener.
      /// </summary>
      /// <param name="control">The control.</param>
      /// <returns>The listener.</returns>
      public IControlListener CreateListener(Control control)
      {
        return new ComboBoxListener(control);
      }

      /// <summary>
      ///   Determines whether this instance is available for the specified <paramref name="control" />; otherwise, <c>false</c>.
      /// </summary>
      /// <param name="control">The <see cref="Control" />.</param>
      /// <returns>
      ///   Determines whether this instance is available for the specified <paramref name="control" />.
      /// </returns>
      public bool IsAvailable(Control control)
      {
        return ComboBoxListener.IsApplicable(control);
      }
    }

    #endregion
  }
}
