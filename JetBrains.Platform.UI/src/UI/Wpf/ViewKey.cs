using System;
using JetBrains.Annotations;

namespace JetBrains.UI.Wpf
{
  /// <summary>
  /// Key of a registered view in <see cref="IAutomationViewsRegistry"/>: the automation type and the kind of the
  /// view. Equal when both are equal.
  /// </summary>
  public sealed class ViewKey : IEquatable<ViewKey>
  {
    public ViewKey([NotNull] Type typeAutomation, ViewKind viewkind)
    {
      if (typeAutomation == null) throw new ArgumentNullException("typeAutomation");
      TypeAutomation = typeAutomation;
      ViewKind = viewkind;
    }

    [NotNull]
    public Type TypeAutomation { get; private set; }

    public ViewKind ViewKind { get; private set; }

    public bool Equals(ViewKey other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return TypeAutomation == other.TypeAutomation && ViewKind == other.ViewKind;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as ViewKey);
    }

    public override int GetHashCode()
    {
      return (TypeAutomation.GetHashCode() * 397) ^ (int)ViewKind;
    }

    public override string ToString()
    {
      return string.Format("{0} ({1})", TypeAutomation.Name, ViewKind);
    }
  }
}
