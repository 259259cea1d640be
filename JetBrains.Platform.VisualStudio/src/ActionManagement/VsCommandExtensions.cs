/*
 * Extension methods on EnvDTE commands that read and write their key bindings. Bindings are read
 * as an object array and normalized to strings through VsBindingsConverter. Every write clears the
 * bindings first and then assigns a new array. Failures while reading or writing are logged and
 * swallowed rather than thrown, so callers cannot tell whether a write succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ActionManagement
{
  public static class VsCommandExtensions
  {
    [NotNull]
    public static System.ComponentModel.Design.CommandID GetCommandID([NotNull] this EnvDTE.Command command)
    {
      if (command == null)
        throw new ArgumentNullException("command");
      // The DTE exposes the command's Guid as a string, which is parsed here.
      return new System.ComponentModel.Design.CommandID(new Guid(command.Guid), command.ID);
    }

    [CanBeNull]
    public static EnvDTE.Command TryGetItem([NotNull] this EnvDTE.Commands commands, [NotNull] CommandID commandid)
    {
      if (commands == null)
        throw new ArgumentNullException("commands");
      if (commandid == null)
        throw new ArgumentNullException("commandid");

      try
      {
        // The "B" format gives the braced GUID form; an ArgumentException from Item is treated as
        // "no such command", while any other exception propagates.
        return commands.Item(commandid.Guid.ToString("B"), commandid.ID);
      }
      catch (ArgumentException)
      {
        return null;
      }
    }

    [NotNull]
    public static IList<object> GetBindings([NotNull] this EnvDTE.Command command)
    {
      try
      {
        // When Bindings is not an object array, or reading it throws, the method falls back to an
        // empty list.
        object[] bindings = command.Bindings as object[];
        if (bindings != null)
          return new List<object>(bindings);
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }

      return EmptyList<object>.InstanceList;
    }

    public static void ClearBindings([NotNull] this EnvDTE.Command command)
    {
      try
      {
        // An empty array removes all bindings; a failure here is only logged, so later steps still
        // run.
        command.Bindings = EmptyArray<object>.Instance;
      }
      catch (Exception ex)
      {
        string message = string.Format("Tried to clear bindings for command id={0} guid={1} ", command.ID, command.Guid);
        Logger.LogMessage(message);
        Logger.LogExceptionSilently(ex);
      }
    }

    public static void PrependBinding([NotNull] this EnvDTE.Command command, VsBindingsConverter converter, string scope, ActionShortcut shortcut)
    {
      command.PrependBindings(converter, new[] { Pair.Of(scope, shortcut) });
    }

    public static void ReplaceBindings([NotNull] this EnvDTE.Command command, VsBindingsConverter converter, IEnumerable<Pair<string, ActionShortcut>> shortcuts)
    {
      // After clearing, PrependBindings normally reads no existing bindings, so only the given
      // shortcuts remain.
      command.ClearBindings();
      command.PrependBindings(converter, shortcuts);
    }

    public static void PrependBindings([NotNull] this EnvDTE.Command command, VsBindingsConverter converter, IEnumerable<Pair<string, ActionShortcut>> shortcuts)
    {
      IList<object> existingBindings = command.GetBindings();
      // The ordered set puts the new shortcuts first and then the existing ones, and a duplicate
      // keeps its first position. With existing [X, Y] and new [Y], the set becomes [Y, X].
      OrderedHashSet<string> actualBindings = new OrderedHashSet<string>(shortcuts.Select(pair => converter.ToBindingStringForWriting(pair.First, pair.Second)));
      actualBindings.AddRange(existingBindings.Select(o => converter.ToBindingStringForWriting(o.ToString())));

      // The write is skipped only when the counts match and the first existing binding equals the
      // set's first entry. Existing [X, Y] with new [X] gives [X, Y] and no write, while new [Y]
      // gives [Y, X] and a rewrite.
      if (existingBindings.Count == actualBindings.Count)
      {
        bool areEqual = existingBindings.Count == 0 || converter.ToBindingStringForWriting(existingBindings[0].ToString()) == actualBindings.First();
        if (areEqual)
          return;
      }

      // Bindings are cleared before the new array is assigned; if that assignment then fails, the
      // command is left with no bindings.
      command.ClearBindings();
      try
      {
        object[] objects = actualBindings.Cast<object>().ToArray();
        string message = string.Join(", ", objects.Select(o => o.ToString()).ToArray());
        Logger.LogMessage("Setting bindings: {0}", new object[]
        {
          message
        });
        command.Bindings = objects;
      }
      catch (Exception ex)
      {
        string message = string.Format("Tried to append bindings for command id={0} guid={1}", command.ID, command.Guid);
        Logger.LogMessage(message);
        Logger.LogExceptionSilently(ex);
      }
    }

    public static void RemoveBindingsTo([NotNull] this EnvDTE.Command command, VsBindingsConverter converter, ActionShortcut shortcut, string scope)
    {
      // Existing bindings are normalized through the same converter, so they compare equal to the
      // string built from scope and shortcut.
      var list = command.GetBindings().Select(o => converter.ToBindingStringForWriting(o.ToString())).ToList();
      if (list.IsEmpty())
      {
        string message = "Nothing to remove from command id={0} guid={1} shortcut={2} scope={3}";
        Logger.LogMessage(message, command.ID, command.Guid, shortcut.ToString(), scope);
        return;
      }
      string conflictingBinding = converter.ToBindingStringForWriting(scope, shortcut);
      // Every matching entry is removed, not only the first; when nothing matches, the command is
      // not written at all.
      int removedCount = list.RemoveAll(o => string.Equals(conflictingBinding, o));
      if (removedCount == 0)
      {
        string message = "Nothing removed from command id={0} guid={1}";
        Logger.LogMessage(message, command.ID, command.Guid);
        return;
      }
      // The remaining list is written back in its original order.
      command.ClearBindings();
      try
      {
        command.Bindings = list.Cast<object>().ToArray();
      }
      catch (Exception ex)
      {
        string message = string.Format("Tried to remove bindings from command id={0} guid={1} that are:{2}", command.ID, command.Guid, conflictingBinding);
        Logger.LogMessage(message);
        Logger.LogExceptionSilently(ex);
      }
    }
  }
}
