/*
 * Gives a text control its window-side state: focus and on-screen visibility properties, keyboard
 * and mouse signals, a viewport anchor, and its link to a hosting WindowFrame. The constructor
 * creates the properties and signals on the text control's lifetime and hands the text control to
 * the frame's disposables. It then runs the init steps, each inside Logger.Catch. Focus data flows
 * in a chain. Subclasses write the unguarded focus property, which feeds the guarded read-only
 * IsFocused. IsFocused, combined with the frame's visibility, feeds IsVisibleOrFocused. That value
 * reaches IsLayoutKnownByUser after a two-second grouping delay. Subclasses supply focusing and
 * viewport anchor creation.
 */
namespace JetBrains.TextControl.BaseImpl
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.DocumentModel;
  using JetBrains.DataFlow;
  using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
  using JetBrains.TextControl;
  using JetBrains.Threading;
  using JetBrains.UI;
  using JetBrains.UI.WindowManagement;
  using JetBrains.Util;

  public abstract class TextControlWindowBase : ITextControlWindow
  {
    /// <summary>
    /// Focus state that subclasses set directly; it reaches the public IsFocused only through the
    /// flow set up in InitVisAndFocus.
    /// </summary>
    protected readonly IProperty<bool> myIsFocusedUnguarded;
    /// <summary>
    /// Created on first request and then shared by every anchor handed out.
    /// </summary>
    private IAnchoringRect myAnchoringRect;
    private readonly WindowFrame myFrame;
    private readonly IShellLocks myLocks;

    private readonly IProperty<bool> myIsFocusedGuarded;
    /// <summary>
    /// Exposed as ITextControlWindow.IsVisibleOnScreen; it is true when the window is focused or
    /// its frame is visible.
    /// </summary>
    private readonly IProperty<bool> myIsVisibleOrFocusedGuarded;
    protected readonly static StandardPreconditions.ReadonlyToken myReadonly = new StandardPreconditions.ReadonlyToken(typeof(TextControlWindowBase).Name);

    private readonly ISignal<EventArgs<ITextControl>> myKeyboard;
    private readonly ISignal<TextControlMouseEventArgs> myMouseDown;
    private readonly ISignal<TextControlMouseEventArgs> myMouseMove;
    private readonly ISignal<TextControlMouseEventArgs> myMouseUp;
    private readonly ITextControl myTextControl;
    public readonly IProperty<bool> IsLayoutKnownByUser;

    /// <summary>
    /// Captures the dispatcher of the thread that constructs the window; InitVisAndFocus asserts it
    /// runs on that dispatcher.
    /// </summary>
    private readonly JetDispatcher Dispatcher = JetDispatcher.CurrentDispatcher;


    protected TextControlWindowBase([NotNull] ITextControl textcontrol, [NotNull] WindowFrame frame, IShellLocks locks)
    {
      if (textcontrol == null)
      {
        throw new ArgumentNullException("textcontrol");
      }
      if (frame == null)
      {
        throw new ArgumentNullException("frame");
      }
      this.myTextControl = textcontrol;
      this.myFrame = frame;
      this.myLocks = locks;
      var lifetime = this.myTextControl.Lifetime;
      this.myIsFocusedGuarded = new Property<bool>(lifetime, typeof(TextControlWindowBase).Name + "::IsFocused").EnsureReadonly(myReadonly).EnsureGuarded();
      this.myIsFocusedUnguarded = new Property<bool>(lifetime, typeof(TextControlWindowBase).Name + "::IsFocused.Unguarded");
      this.myIsVisibleOrFocusedGuarded = new Property<bool>(typeof(TextControlWindowBase).Name + "::IsVisibleOrFocused").EnsureReadonly(myReadonly).EnsureGuarded();
      this.myMouseUp = new Signal<TextControlMouseEventArgs>(lifetime, typeof(TextControlWindowBase).Name + "::MouseUp");
      this.myMouseMove = new Signal<TextControlMouseEventArgs>(lifetime, typeof(TextControlWindowBase).Name + "::MouseMove");
      this.myMouseDown = new Signal<TextControlMouseEventArgs>(lifetime, typeof(TextControlWindowBase).Name + "::MouseDown");
      this.myKeyboard = new Signal<EventArgs<ITextControl>>(lifetime, typeof(TextControlWindowBase).Name + "::Keyboard");

      // The frame's disposables take ownership of the text control.
      frame.Disposables.AddDispose(textcontrol);
      Logger.Catch(this.InitLogging);
      Logger.Catch(() => this.InitVisAndFocus(locks));

      // Must exist before InitIsLayoutKnownByUser wires the grouping event that writes it.
      this.IsLayoutKnownByUser =
        new Property<bool>(lifetime, typeof(TextControlWindowBase).Name + "::IsLayoutKnownByUser", false);

      Logger.Catch(() => this.InitIsLayoutKnownByUser(locks));
      Logger.Catch(this.InitExposeTextControlOnWindowFrame);
    }

    public IShellLocks Locks
    {
      get
      {
        return myLocks;
      }
    }

    /// <summary>
    /// Publishes this text control in the frame's property bag for the text control's lifetime. A
    /// frame holds one text control. If the slot is already taken, the clash is logged rather than
    /// thrown, and the existing value stays.
    /// </summary>
    private void InitExposeTextControlOnWindowFrame()
    {
      var prop = this.myFrame.Bag.GetOrCreateProperty<ITextControl>(TextControlManager.TextControlInWindowFrame, null, true);
      if (prop.Value == null)
      {
        prop.SetValue(this.myTextControl.Lifetime, this.myTextControl);
      }
      else
      {
        var exception = new InvalidOperationException("Cannot attach a text control to the frame because it already has a text control attached. Create a child frame for the text control.");
        Logger.LogException(exception);
      }
    }

    /// <summary>
    /// Copies IsVisibleOrFocused into IsLayoutKnownByUser through a grouping event with a
    /// two-second interval, so brief focus or visibility flickers are grouped before the
    /// user-facing flag is updated.
    /// </summary>
    private void InitIsLayoutKnownByUser(IThreading invocator)
    {
      var lifetime = this.myTextControl.Lifetime;

      var ge =
        invocator.GroupingEvents[Rgc.Invariant].CreateEvent(
          lifetime, "TextControl.Window.InitIsLayoutKnownByUser", TimeSpan.FromSeconds(2),
          () => this.IsLayoutKnownByUser.Value = myIsVisibleOrFocusedGuarded.Value);

      myIsVisibleOrFocusedGuarded.Change.FlowInto(lifetime, ge.Incoming);
    }

    /// <summary>
    /// Wires change and firing logs for all properties and signals only when the trace option is
    /// on; otherwise it wires nothing.
    /// </summary>
    private void InitLogging()
    {
      if (!TextControlManager.OptionTrace)
      {
        return;
      }
      var lifetime = this.myTextControl.Lifetime;
      this.myIsFocusedGuarded.LogChanges(lifetime, this.myTextControl.ToString());
      this.myFrame.IsVisibleOnScreen.LogChanges(lifetime, this.myTextControl.ToString());
      this.myIsVisibleOrFocusedGuarded.LogChanges(lifetime, this.myTextControl.ToString());
      this.IsLayoutKnownByUser.LogChanges(lifetime, this.myTextControl.ToString());
      this.myKeyboard.LogFirings(lifetime, this.myTextControl.ToString());
      this.myMouseMove.LogFirings(lifetime, this.myTextControl.ToString());
      this.myMouseDown.LogFirings(lifetime, this.myTextControl.ToString());
      this.myMouseUp.LogFirings(lifetime, this.myTextControl.ToString());
    }

    /// <summary>
    /// When the lifetime ends, both guarded properties are reset to false. Create2 then keeps
    /// IsVisibleOrFocused equal to IsFocused OR the frame's IsVisibleOnScreen. For example, focused
    /// and not visible gives true, and unfocused and not visible gives false.
    /// </summary>
    private void InitVisAndFocus(IThreading invocator)
    {
      var lifetime = this.myTextControl.Lifetime;
      lifetime.AddAction(() => this.myIsFocusedGuarded.SetValue(false, myReadonly));
      lifetime.AddAction(() => this.myIsVisibleOrFocusedGuarded.SetValue(false, myReadonly));
      PropertyBinding.Create2(lifetime, this.myIsFocusedGuarded, this.myFrame.IsVisibleOnScreen, myIsVisibleOrFocusedGuarded, (α, β) => α ? true : β, myReadonly);

      Dispatcher.AssertAccess();
      // Where the dispatcher forbids asynchronous behaviour, the unguarded focus flows straight
      // into the guarded property. Otherwise it passes through the shell's reentrancy guard.
      if (JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited)
      {
        myIsFocusedUnguarded.FlowIntoReadonly(lifetime, myIsFocusedGuarded, myReadonly);
      }
      else
      {
        myIsFocusedUnguarded.FlowIntoGuarded_NoReplay(lifetime, myIsFocusedGuarded, invocator.ReentrancyGuard, myReadonly);
      }
    }

    public override string ToString()
    {
      return this.myTextControl + ".Window";
    }

    /// <summary>
    /// The anchor is built once on the text control's lifetime and cached. Each caller gets a
    /// wrapper bound to its own lifetime, so the shared anchor is not tied to any one caller.
    /// </summary>
    IAnchoringRect ITextControlWindow.CreateViewportAnchor(Lifetime lifetime)
    {
      if (this.myAnchoringRect == null)
      {
        this.myAnchoringRect = this.CreateViewportAnchorCore(myTextControl.Lifetime);
      }
      return new UndisposableAnchoringRect(lifetime, this.myAnchoringRect);
    }

    #region Window events and props

    void ITextControlWindow.Focus()
    {
      this.FocusCore();
    }

    /// <summary>
    /// Showing does not focus; it only asks the frame to switch to itself by firing its signal.
    /// </summary>
    void ITextControlWindow.Show()
    {
      myFrame.SwitchToFrameRequested.Fire();
    }
    public ISignal<EventArgs<ITextControl>> Keyboard
    {
      get
      {
        return this.myKeyboard;
      }
    }
    public ISignal<TextControlMouseEventArgs> MouseDown
    {
      get
      {
        return this.myMouseDown;
      }
    }
    public ISignal<TextControlMouseEventArgs> MouseMove
    {
      get
      {
        return this.myMouseMove;
      }
    }
    public ISignal<TextControlMouseEventArgs> MouseUp
    {
      get
      {
        return this.myMouseUp;
      }
    }

    #region ITextControlWindow Members


    WindowFrame ITextControlWindow.Frame
    {
      get
      {
        return this.myFrame;
      }
    }
    IProperty<bool> ITextControlWindow.IsFocused
    {
      get
      {
        return this.myIsFocusedGuarded;
      }
    }

    /// <summary>
    /// Returns visible-or-focused, so a focused window reports itself visible even when the frame
    /// does not.
    /// </summary>
    IProperty<bool> ITextControlWindow.IsVisibleOnScreen
    {
      get
      {
        return this.myIsVisibleOrFocusedGuarded;
      }
    }
    ITextControl ITextControlWindow.TextControl
    {
      get
      {
        return this.myTextControl;
      }
    }

    #endregion

    #endregion

    [NotNull]
    protected abstract IAnchoringRect CreateViewportAnchorCore([NotNull] Lifetime lifetime);
    protected abstract void FocusCore();
  }
}
