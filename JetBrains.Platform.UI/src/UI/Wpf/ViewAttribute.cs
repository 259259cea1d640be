using System;

namespace JetBrains.UI.Wpf
{
  /// <summary>
  /// Marks a class as a view (<see cref="IView{TAutomation}"/>) of the given kind for its automation type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
  public class ViewAttribute : Attribute
  {
    public ViewAttribute(ViewKind viewkind)
    {
      ViewKind = viewkind;
    }

    public ViewKind ViewKind { get; private set; }
  }
}
