/*
 * Adapts a pair of delegates to IActionHandler: Update and Execute forward all their arguments,
 * including the next-handler delegates, to the functions given to the constructor.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;

namespace JetBrains.ActionManagement
{
  public class DelegateActionHandler : IActionHandler
  {
    [NotNull] private readonly Func<IDataContext, ActionPresentation, DelegateUpdate, Boolean> myFUpdate;
    [NotNull] private readonly Action<IDataContext, DelegateExecute> myFExecute;

    public DelegateActionHandler([NotNull] Func<IDataContext, ActionPresentation, DelegateUpdate, Boolean> FUpdate, [NotNull] Action<IDataContext, DelegateExecute> FExecute)
    {
      // Both delegates are required; a null for either one throws ArgumentNullException.
      if (FUpdate == null) throw new ArgumentNullException("FUpdate");
      if (FExecute == null) throw new ArgumentNullException("FExecute");

      myFUpdate = FUpdate;
      myFExecute = FExecute;
    }

    /// <summary>
    /// Implemented explicitly, so these methods are reachable only through an IActionHandler
    /// reference.
    /// </summary>
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return myFUpdate(context, presentation, nextUpdate);
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      myFExecute(context, nextExecute);
    }
  }
}
