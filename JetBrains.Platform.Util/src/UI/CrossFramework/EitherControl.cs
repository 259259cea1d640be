using System;
using System.Windows;
using JetBrains.Annotations;
using Control = System.Windows.Forms.Control;

namespace JetBrains.UI.CrossFramework
{
  /// <summary>
  /// A piece of UI that is either a Windows Forms control or a WPF element, for the places that host both kinds,
  /// or an automation object (a view model) whose view the host makes.
  /// Exactly one of <see cref="Control"/>, <see cref="Element"/> and <see cref="Automation"/> is set.
  /// </summary>
  public sealed class EitherControl
  {
    [CanBeNull] private readonly Control myControl;
    [CanBeNull] private readonly UIElement myElement;
    [CanBeNull] private readonly object myAutomation;

    public EitherControl([NotNull] Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");
      myControl = control;
    }

    public EitherControl([NotNull] UIElement element)
    {
      if (element == null)
        throw new ArgumentNullException("element");
      myElement = element;
    }

    public EitherControl([NotNull] object automation)
    {
      if (automation == null)
        throw new ArgumentNullException("automation");
      myAutomation = automation;
    }

    /// <summary>
    /// The automation object, whose view the host makes.
    /// </summary>
    [NotNull]
    public static EitherControl FromAutomation([NotNull] object automation)
    {
      return new EitherControl(automation);
    }

    public bool IsWinForms
    {
      get { return myControl != null; }
    }

    public bool IsAvalon
    {
      get { return myElement != null; }
    }

    /// <summary>
    /// The Windows Forms control, or null when this is a WPF element.
    /// </summary>
    [CanBeNull]
    public Control Control
    {
      get { return myControl; }
    }

    /// <summary>
    /// The WPF element, or null when this is a Windows Forms control.
    /// </summary>
    [CanBeNull]
    public UIElement Element
    {
      get { return myElement; }
    }

    /// <summary>
    /// The automation object, or null when this is a control or an element.
    /// </summary>
    [CanBeNull]
    public object Automation
    {
      get { return myAutomation; }
    }

    public static implicit operator EitherControl([CanBeNull] Control control)
    {
      return control == null ? null : new EitherControl(control);
    }

    public static implicit operator EitherControl([CanBeNull] UIElement element)
    {
      return element == null ? null : new EitherControl(element);
    }

    /// <summary>
    /// Throws <see cref="InvalidCastException"/> when this is not a Windows Forms control.
    /// </summary>
    public static explicit operator Control([NotNull] EitherControl either)
    {
      if (either.myControl == null)
        throw new InvalidCastException("The control is not a Windows Forms control.");
      return either.myControl;
    }

    /// <summary>
    /// Throws <see cref="InvalidCastException"/> when this is not a WPF element.
    /// </summary>
    public static explicit operator UIElement([NotNull] EitherControl either)
    {
      if (either.myElement == null)
        throw new InvalidCastException("The control is not a WPF element.");
      return either.myElement;
    }

    public override bool Equals(object obj)
    {
      var other = obj as EitherControl;
      return other != null && Equals(myControl, other.myControl) && Equals(myElement, other.myElement) && Equals(myAutomation, other.myAutomation);
    }

    public override int GetHashCode()
    {
      return myControl != null ? myControl.GetHashCode() : myElement != null ? myElement.GetHashCode() : myAutomation.GetHashCode();
    }

    public override string ToString()
    {
      return myControl != null ? myControl.ToString() : myElement != null ? myElement.ToString() : myAutomation.ToString();
    }
  }
}
