/*
 * Each test defines its own lifetime under EternalLifetime and terminates it, so subscriptions and
 * properties made under that lifetime end with the test. Change handlers skip calls where IsAdding
 * or Change arguments report IsAcknowledging, so the logs hold only the entries the assertions
 * expect.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;
using Microsoft.Win32;
using Xunit;

namespace Platform.Tests
{
  public class DataFlowTests
  {
    [Fact]
    public void TerminatingALifetimeEndsItsNestedLifetimesAndActionsInReverseOrder()
    {
      var log = new List<string>();
      var outer = Lifetimes.Define(EternalLifetime.Instance, "outer");
      // Registration order is first, then the nested lifetime, then last. Termination runs them in
      // reverse, and ending the nested lifetime runs its own action, which gives last, nested,
      // first.
      outer.Lifetime.AddAction(() => log.Add("first"));
      var nested = Lifetimes.Define(outer.Lifetime, "nested");
      nested.Lifetime.AddAction(() => log.Add("nested"));
      outer.Lifetime.AddAction(() => log.Add("last"));

      outer.Terminate();

      Assert.Equal(new[] {"last", "nested", "first"}, log);
      Assert.True(nested.IsTerminated);
    }

    [Fact]
    public void PropertySignalsAChangeOnceWithOldAndNewValueAndNotForAnEqualValue()
    {
      var lifetime = Lifetimes.Define(EternalLifetime.Instance, "test");
      var property = new Property<string>(lifetime.Lifetime, "name", "a");
      var changes = new List<string>();
      property.Change.Advise(lifetime.Lifetime, args =>
      {
        if (!args.IsAcknowledging) changes.Add(args.Old + "->" + args.New);
      });

      property.Value = "b";
      // Setting an equal value a second time signals nothing, so only "a->b" is logged.
      property.Value = "b";

      Assert.Equal(new[] {"a->b"}, changes);
      lifetime.Terminate();
    }

    [Fact]
    public void ABeforeChangeHandlerThatCancelsKeepsTheOldValue()
    {
      var lifetime = Lifetimes.Define(EternalLifetime.Instance, "test");
      var property = new Property<int>(lifetime.Lifetime, "count", 1);
      property.BeforeChange.Advise(lifetime.Lifetime, args =>
      {
        // Cancelling for a negative new value makes SetValue(-5) return false and keeps 1.
        // SetValue(7) is not cancelled and returns true.
        if (!args.IsAcknowledging && args.New < 0) args.Cancel = true;
      });

      Assert.False(property.SetValue(-5));
      Assert.True(property.SetValue(7));
      Assert.Equal(7, property.Value);
      lifetime.Terminate();
    }

    [Fact]
    public void AddingToATerminatedLifetimeRunsTheActionAndThrows()
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "gone");
      definition.Terminate();
      var ran = false;

      // On a terminated lifetime, AddAction runs the action at once and then throws
      // ObjectDisposedException; ran being true shows both happened.
      Assert.Throws<System.ObjectDisposedException>(() => definition.Lifetime.AddAction(() => ran = true));
      Assert.True(ran);
    }

    [Fact]
    public void CollectionEventsReachASubscriberUntilItsLifetimeEnds()
    {
      var collection = new CollectionEvents<int>(EternalLifetime.Instance, "numbers");
      var subscription = Lifetimes.Define(EternalLifetime.Instance, "subscription");
      var seen = new List<string>();
      collection.AddRemove.Advise(subscription.Lifetime, args =>
      {
        if (!args.IsAcknowledging) seen.Add((args.IsAdding ? "+" : "-") + args.Value);
      });

      collection.Add(1);
      collection.Remove(1);
      // Once the subscription ends, Add(2) is no longer reported, but the collection still holds 2
      // as its single item.
      subscription.Terminate();
      collection.Add(2);

      Assert.Equal(new[] {"+1", "-1"}, seen);
      Assert.Single(collection);
    }

    [Fact]
    public void DisposingAPropertyOrABindingEndsItWhileTheOuterLifetimeLives()
    {
      var lifetime = Lifetimes.Define(EternalLifetime.Instance, "test");
      var source = new Property<string>(lifetime.Lifetime, "source", "a");
      var target = new Property<string>(lifetime.Lifetime, "target", "");
      // Target starts as "" but ends as "a": the binding copied the source value when it was
      // created, and after its Dispose, "b" never reaches the target.
      var binding = new PropertyBinding<string, string>(lifetime.Lifetime, source, target, DataFlowDirection.FromSource);
      var changes = new List<string>();
      source.Change.Advise(lifetime.Lifetime, args =>
      {
        if (!args.IsAcknowledging) changes.Add(args.New);
      });

      binding.Dispose();
      source.Value = "b";
      ((System.IDisposable) source).Dispose();
      // The source is disposed, so setting "c" notifies no handler and the log holds only "b".
      source.Value = "c";

      Assert.Equal("a", target.Value);
      Assert.Equal(new[] {"b"}, changes);
      lifetime.Terminate();
    }

    [Fact]
    public void SettingARegistryValuePropertyToNullWhenTheValueWasNeverWrittenLeavesItUnset()
    {
      var lifetime = Lifetimes.Define(EternalLifetime.Instance, "test");
      // A fresh GUID under the current user's Software key ensures that no value was ever written
      // there.
      var keyPath = "Software\\Platform.Tests\\" + System.Guid.NewGuid().ToString("N");
      try
      {
        // The property is passive with a default of 5, yet setting null must leave it reading
        // null, log nothing and write no "Name" value.
        var property = RegistryValueProperty.CreatePassive<int?>(lifetime.Lifetime, Registry.CurrentUser, keyPath, "Name", 5);
        var log = new System.IO.StringWriter();

        // The listener catches anything logged while the value is set; the empty log shows that
        // nothing was reported.
        using (JetBrains.Util.Logger.AppendListener(new JetBrains.Util.TextWriterLogEventListener(log)))
          property.Value = null;

        Assert.Null(property.Value);
        Assert.Equal("", log.ToString());
        using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
          Assert.Null(key.GetValue("Name"));
      }
      finally
      {
        lifetime.Terminate();
        // Passing false lets the delete pass quietly if the key was never created.
        Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
      }
    }
  }
}
