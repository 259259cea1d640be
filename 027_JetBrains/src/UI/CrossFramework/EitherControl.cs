using System;
using System.Windows;
using JetBrains.Annotations;
using Control = System.Windows.Forms.Control;

namespace JetBrains.UI.CrossFramework
{
  /// <summary>
  /// A piece of UI that is either a Windows Forms control or a WPF element, for the places that host both kinds.
  /// Exactly one of <see cref="Control"/> and <see cref="Element"/> is set.
  /// </summary>
  public sealed class EitherControl
  {
    [CanBeNull] private readonly Control myControl;
    [CanBeNull] private readonly UIElement myElement;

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

    public static implicit operator EitherControl([CanBeNull] Control control)
    {
      return control == null ? null : new EitherControl(control);
    }

    public static implicit operator EitherControl([CanBeNull] UIElement element)
    {
      return element == null ? null : new EitherControl(element);
    }

    /// <summary>
    /// Throws <see cref="InvalidCastException"/> when this is a WPF element.
    /// </summary>
    public static explicit operator Control([NotNull] EitherControl either)
    {
      if (either.myControl == null)
        throw new InvalidCastException("The control is a WPF element, not a Windows Forms control.");
      return either.myControl;
    }

    /// <summary>
    /// Throws <see cref="InvalidCastException"/> when this is a Windows Forms control.
    /// </summary>
    public static explicit operator UIElement([NotNull] EitherControl either)
    {
      if (either.myElement == null)
        throw new InvalidCastException("The control is a Windows Forms control, not a WPF element.");
      return either.myElement;
    }

    public override bool Equals(object obj)
    {
      var other = obj as EitherControl;
      return other != null && Equals(myControl, other.myControl) && Equals(myElement, other.myElement);
    }

    public override int GetHashCode()
    {
      return myControl != null ? myControl.GetHashCode() : myElement.GetHashCode();
    }

    public override string ToString()
    {
      return myControl != null ? myControl.ToString() : myElement.ToString();
    }
  }
}
