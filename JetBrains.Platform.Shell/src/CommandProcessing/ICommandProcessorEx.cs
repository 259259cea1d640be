/*
 * Wrappers around ICommandProcessor that tie command scopes to lifetimes. WithCommand opens a
 * command around a single action. UsingCommand and UsingBatchTextChange hand back a disposable
 * whose disposal closes the scope. ExecuteOutsideCommandScope defers an action until no command is
 * running.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.CommandProcessing
{
  public static class ICommandProcessorEx
  {
    public static void WithCommand([NotNull] this ICommandProcessor thіs, [NotNull] string commandName, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (String.IsNullOrEmpty(commandName)) throw new ArgumentException("Command name shouldn't be null or empty.", "commandName");
      if (action == null) throw new ArgumentNullException("action");

      // The temporary lifetime ends when the action returns or throws, which closes the command
      // opened on it.
      Lifetimes.Using(lt =>
                        {
                          thіs.BeginCommand(lt, commandName);
                          action();
                        });
    }

    [Guard(Rgc.Guarded)]
    public static void ExecuteOutsideCommandScope(
      [NotNull] this ICommandProcessor thіs, [NotNull] Lifetime lifetime, [NotNull] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (F == null) throw new ArgumentNullException("F");

      // Outside any command, the action runs at once on the calling thread.
      if (!thіs.IsExecutingCommand.Value)
      {
        F();
        return;
      }

      // Otherwise, a nested lifetime under the caller's lifetime holds a subscription to
      // command-state changes. If the caller's lifetime ends first, F never runs.
      Lifetimes.Define(lifetime, null, (defNested, lifeNested) =>
                                            thіs.IsExecutingCommand.Change.Advise(lifeNested, args =>
                                                                                              {
                                                                                                // On the first switch to not executing, the nested
                                                                                                // lifetime is terminated before F runs. This drops
                                                                                                // the subscription, so F runs once even if F itself
                                                                                                // starts and ends another command.
                                                                                                if (args.HasNew && !args.New)
                                                                                                {
                                                                                                  defNested.Terminate();
                                                                                                  F();
                                                                                                }
                                                                                              }),
                                     null);
    }

    [NotNull]
    public static IDisposable UsingBatchTextChange(
      [NotNull] this ICommandProcessor thіs, [NotNull] string commandName)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (commandName == null) throw new ArgumentNullException("commandName");

      // Disposing the result ends the atomic lifetime, and with it the batch change and its
      // command.
      return Lifetimes.CreateAtomic(lt => thіs.BeginBatchTextChange(lt, commandName));
    }

    [NotNull]
    public static IDisposable UsingCommand(
      [NotNull] this ICommandProcessor thіs, [NotNull] string commandName)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (commandName == null) throw new ArgumentNullException("commandName");

      return Lifetimes.CreateAtomic(lt => thіs.BeginCommand(lt, commandName));
    }
  }
}
