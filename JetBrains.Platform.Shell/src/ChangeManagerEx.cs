/*
 * Scopes a change provider's registration with a ChangeManager: opening the bracket registers the
 * provider, and disposing the returned object unregisters it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Application
{
  public static class ChangeManagerEx
  {
    [NotNull]
    public static IDisposable PushRegisterChangeProvider([NotNull] this ChangeManager changeManager, [NotNull] IChangeProvider changeProvider)
    {
      if (changeProvider == null) throw new ArgumentNullException("changeProvider");
      return Disposable.CreateBracket(
        () => changeManager.RegisterChangeProvider(changeProvider),
        () => changeManager.UnregisterChangeProvider(changeProvider));
    }
  }
}
