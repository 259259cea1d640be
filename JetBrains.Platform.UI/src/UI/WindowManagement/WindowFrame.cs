/*
 * Groups the observable state of one window frame: a property bag, the Closed and
 * SwitchToFrameRequested signals, on-screen visibility, the root parent window handle and a UI
 * element slot. Disposables is a lifetime definition that owns the two signals and the visibility
 * property. Dispose terminates it, and the extension methods use it as the frame's lifetime.
 * OptionTrace is always false because of the trailing "&& false", so InitLogging returns at once.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.WindowManagement
{
  public class WindowFrame : IDisposable
  {
    private static readonly PropertyId<string> DebugName = new PropertyId<string>("DebugName");

    /// <summary>
    /// Combined with false, so it evaluates to false in every build mode.
    /// </summary>
    public static readonly bool OptionTrace = Defines.IsModeAssert && false;

    [NotNull]
    public readonly IPropertyBag Bag;

    [NotNull]
    public readonly ISimpleSignal Closed;

    [NotNull]
    public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables;

    [NotNull]
    public readonly IProperty<bool> IsVisibleOnScreen;

    /// <summary>
    /// Not added to Disposables, unlike the signals and the visibility property.
    /// </summary>
    public readonly IProperty<IntPtr> RootParentHwnd;

    [NotNull]
    public readonly ISimpleSignal SwitchToFrameRequested;

    /// <summary>Opaque pointer. Backend may use it to save its own state associated with this frame. WinForms keeps a Control.</summary>
    public readonly IProperty<object> UiElement;

    public WindowFrame()
    {
      Bag = new PropertyBag(EternalLifetime.Instance);

      Closed = new SimpleSignal("WindowFrame.Closed").EnsureGuarded();

      IsVisibleOnScreen = new Property<bool>("WindowFrame.IsVisibleOnScreen", true).EnsureGuarded();

      RootParentHwnd = new Property<IntPtr>("RootParentHwnd");

      SwitchToFrameRequested = new SimpleSignal("WindowFrame.SwitchToFrameRequested").EnsureGuarded();

      UiElement = new Property<object>("UiElement");

      Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, null);
      // Terminating Disposables disposes these three objects.
      Disposables.Add(Closed, IsVisibleOnScreen, SwitchToFrameRequested);
      InitLogging();
    }

    [NotNull]
    public static WindowFrame CreateDummyFrame()
    {
      return new WindowFrame();
    }

    private void InitLogging()
    {
      if (!OptionTrace)
        return;

      // A random name tells frames apart in the trace log.
      Bag.Set(DebugName, StringUtil.GenerateRandomName(3));
      Disposables.AddBracket(
        () => Logger.LogMessage(string.Format("[WindowFrame] Created {0}.", Bag.Get(DebugName))),
        () => Logger.LogMessage(string.Format("[WindowFrame] Disposed {0}.", Bag.Get(DebugName))));
      // Logs bag changes until the frame is disposed.
      Bag.LogChanges((Lifetime)Disposables, string.Format("WindowFrame({0})", Bag.Get(DebugName)));
    }

    public void Dispose()
    {
      Disposables.Terminate();
    }
  }
}
