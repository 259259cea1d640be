/*
 * Two non-null observable boolean properties, IsEnabled and IsApplicationActive.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Application
{
  public interface IIsApplicationActiveState
  {
    [NotNull]
    IProperty<bool> IsEnabled { get; }

    [NotNull]
    IProperty<bool> IsApplicationActive { get; }
  }
}
