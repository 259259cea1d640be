/*
 * Constructor of the interruptable read activity: passes the locks and the optional interrupt
 * check to the base class, then fills each step field with an empty delegate and sets a default
 * name.
 */
using JetBrains.Annotations;
using JetBrains.Application.Progress;

namespace JetBrains.Application
{
  public partial class InterruptableReadActivityThe
  {
    /// <summary>
    /// All the steps do nothing until they are set.
    /// </summary>
    public InterruptableReadActivityThe([NotNull] IShellLocks locks, [CanBeNull] CheckForInterrupt checkForInterrupt)
      : base(locks, checkForInterrupt)
    {
      myFuncCancelled = () => { };
      myFuncCompleted = () => { };
      myFuncCompletedOrCancelled = isCompleted => { };
      myFuncRun = () => { };
      myFuncStart = () => { };
      myName = "InterruptableReadActivity";
    }
  }
}
