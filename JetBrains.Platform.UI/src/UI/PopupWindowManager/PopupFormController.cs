/*
 * Shows a form that implements IConstrainableControl as a popup window, with its size and position
 * taken from a layouter that the popup context creates. The constructor checks its arguments, ties
 * the form's disposal to the lifetime, and subscribes to context, form, focus and
 * application-activity events. All of these subscriptions and the layouter are bound to the
 * lifetime, so terminating it through Dispose detaches them. UpdatePopupLayout asks the control
 * for its desired size, passes it to the layouter and applies the bounds the layouter returns.
 * Hiding follows HideMethod. When the application is deactivated, a visible popup is hidden and
 * may be shown again when the application becomes active.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Interop;
using JetBrains.Util;

namespace JetBrains.UI.PopupWindowManager
{
  /// <summary>
  /// <para>Represents a popup window consisting of one control.</para>
  /// </summary>
  public class PopupFormController : IPopupWindow
  {
    [NotNull] protected readonly IConstrainableControl myConstrainableControl;
    [NotNull] protected readonly Form myContentForm;
    [NotNull] protected readonly IPopupWindowContext myContext;
    /// <summary>
    /// Guards AttachEvents and DetachEvents, so that each runs only once per attachment.
    /// </summary>
    protected bool myEventsAttached;
    protected readonly HideFlags myHideFlags;
    protected FormHideMethod myHideMethod;
    /// <summary>
    /// True while the controller itself changes the form's bounds or visibility, so OnFormResize
    /// and nested UpdatePopupLayout calls ignore the notifications this causes.
    /// </summary>
    protected bool myIsChangingSize;
    protected bool myIsDisposed;
    protected PopupWindowLayoutMode myLayoutMode = PopupWindowLayoutMode.Full;
    protected IPopupLayouter myLayouter;
    [NotNull] protected readonly PopupWindowMutex myMutex;
    /// <summary>
    /// Set when the popup is hidden because the application was deactivated, or when ShowWindow was
    /// refused; OnActiveChanged reads it to decide whether to show the popup again.
    /// </summary>
    protected bool myReshowOnActivation;
    protected readonly bool myWantsFocus;
    [NotNull] public readonly Lifetime Lifetime;
    [NotNull] private readonly LifetimeDefinition myLifetimeDefinition;
    [NotNull] private readonly IIsApplicationActiveState myIsApplicationActiveState;
    /// <summary>
    /// Set only when focus loss hides the popup and a message hook was given;
    /// HideWindowIfNotFocused then also accepts focus in windows whose parent chain leads to the
    /// form.
    /// </summary>
    private bool myIsSupporingFocusInOwnedWindows;

    /// <summary>
    /// Initializes a new instance of the <see cref="PopupFormController"/> class.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <para><paramref name="lifetimeDefinition"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="form"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="context"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="mutex"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="isApplicationActiveState"/> is <see langword="null" />.</para>
    /// </exception>
    /// <param name="lifetimeDefinition">The lifetime definition.</param>
    /// <param name="form">The form to embed.</param>
    /// <param name="context">Context of the popup window</param>
    /// <param name="hideflags">Hide flags.</param>
    /// <param name="wantsfocus">
    /// Wants focus <para>If <see langword="true"/>, the popup window will be focused when Displayed.</para>
    /// </param>
    /// <param name="mutex">
    /// Mutex <para>Defines set of popup windows exluding each other.</para>
    /// </param>
    /// <param name="isApplicationActiveState">Manages the state of the application's activity.</param>
    /// <param name="windowsMessageHook">Helper class for intercepting windows messages. May be null.</param>
    /// <param name="popupWindowManager">Manager for popup window lifetime handling and mutex support.</param>
    public PopupFormController(
      [NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] Form form,
      [NotNull] IPopupWindowContext context,
      HideFlags hideflags, bool wantsfocus, [NotNull] PopupWindowMutex mutex,
      [NotNull] IIsApplicationActiveState isApplicationActiveState,
      [CanBeNull] WindowsMessageHook windowsMessageHook,
      [CanBeNull] PopupWindowManager popupWindowManager)
    {
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");
      if (form == null)
        throw new ArgumentNullException("form");
      if (context == null)
        throw new ArgumentNullException("context");
      if (mutex == null)
        throw new ArgumentNullException("mutex");
      if (isApplicationActiveState == null)
        throw new ArgumentNullException("isApplicationActiveState");

      myLifetimeDefinition = lifetimeDefinition;
      Lifetime = lifetimeDefinition.Lifetime;
      myWantsFocus = wantsfocus;
      myMutex = mutex;
      myContentForm = form;

      // Terminating the lifetime disposes the embedded form.
      Lifetime.AddDispose(form);
      myConstrainableControl = form as IConstrainableControl;
      if (myConstrainableControl == null)
        throw new InvalidOperationException(string.Format("The form must be a constrainable control."));
      // Once the lifetime ends, the layouter is dropped and ShowWindow refuses to run.
      Lifetime.AddAction(() => myLayouter = null);

      myHideFlags = hideflags;
      myContext = context;
      myIsApplicationActiveState = isApplicationActiveState;
      // A popup that does not want focus is not activated when it is shown.
      myConstrainableControl.AutoActivate = myWantsFocus;

      UpdatePopupLayout();
      AttachEvents(windowsMessageHook, popupWindowManager);
    }

    #region IPopupWindow Members

    /// <inheritdoc/>
    public Rectangle Bounds
    {
      get { return myContentForm.Bounds; }
    }

    /// <inheritdoc/>
    public bool CanShowPopups
    {
      get
      {
        // ShowWindow refuses to show the popup while this is false.
        return myIsApplicationActiveState.IsApplicationActive.Value;
      }
    }


    /// <inheritdoc/>
    public IntPtr Handle
    {
      get { return myContentForm.Handle; }
    }

    #endregion

    protected void AttachEvents(
      [CanBeNull] WindowsMessageHook windowsMessageHook,
      [CanBeNull] PopupWindowManager popupWindowManager)
    {
      if (myEventsAttached)
        return;
      myEventsAttached = true;

      if (myIsDisposed)
        throw new ObjectDisposedException(typeof (PopupFormController).FullName,
          "The popup window and its content have already been disposed.");

      // Registered on the lifetime so that termination removes the plain event subscriptions that
      // DetachEvents undoes.
      Lifetime.AddAction(DetachEvents);

      IPopupWindowContext ctx = Context;
      if (ctx != null)
      {
        // The opening action runs at once, so the layouter exists before the Layout subscription
        // below. When the context is a PopupWindowContextWithAnotherLayouter, its factory receives
        // the intersection of that wrapper's lifetime and this one.
        Lifetime.AddBracket(
          () => myLayouter = ctx.CreateLayouter(Lifetime),
          () => myLayouter = null
          );

        if (HideOnAnyOtherAction)
          ctx.AnyOtherAction += OnContextOwnerAnyActionPerformed;
        if (HideOnScrolling)
          ctx.Scroll += OnContextOwnerScroll;
        if (HideOnSelectionChanged)
          ctx.SelectionChanged += OnContextOwnerSelectionChanged;
        // OnContextOwnerDeactivated hides without checking anything, so this condition is the only
        // filter: popups created with wantsfocus never hide when the context is deactivated.
        if (HideOnDeactivated && !myWantsFocus)
          ctx.Deactivated += OnContextOwnerDeactivated;
        if (HideOnEscapePressed)
          ctx.EscapePressed += OnContextOwnerEscapePressed;
      }

      if (HideOnFocusLoss)
      {
        // Deactivate and LostFocus both lead to a deferred focus check instead of hiding at once.
        Lifetime.AddBracket(() => myContentForm.Deactivate += OnFormPossiblyDeactivated,
          () => myContentForm.Deactivate -= OnFormPossiblyDeactivated);
        Lifetime.AddBracket(() => myContentForm.LostFocus += OnFormPossiblyDeactivated,
          () => myContentForm.LostFocus -= OnFormPossiblyDeactivated);
        if (windowsMessageHook != null)
        {
          myIsSupporingFocusInOwnedWindows = true;
          // Focus changes in any window the hook sees trigger the same deferred check, so focus
          // moving into an owned window can be recognized.
          windowsMessageHook.Windows.All.Messages[WindowsMessages.WM_SETFOCUS].Advise(Lifetime, OnFormPossiblyDeactivated);
          windowsMessageHook.Windows.All.Messages[WindowsMessages.WM_KILLFOCUS].Advise(Lifetime, OnFormPossiblyDeactivated);
        }
      }
      // These three subscriptions are not bound to the lifetime; DetachEvents removes them.
      myContentForm.Resize += OnFormResize;
      myContentForm.Closed += OnFormClosed;
      myContentForm.Disposed += OnFormDisposed;
      // When the control asks to be resized, or the layouter publishes a new layout, the popup is
      // laid out again.
      myConstrainableControl.WantsResize.Advise(Lifetime, UpdatePopupLayout);
      if (myLayouter != null)
        myLayouter.Layout.Change.Advise_HasNew(Lifetime, UpdatePopupLayout);

      myIsApplicationActiveState.IsApplicationActive.Change.Advise_NoAcknowledgement(Lifetime, OnActiveChanged);

      // Adding the popup raises the manager's add handler, which applies the popup's mutex against
      // the other popups that share it.
      if (popupWindowManager != null)
        popupWindowManager.PopupWindows.Add(Lifetime, this);
      
      Logger.LogMessage("[PFC] Subscribed to activation for {0}.", myContentForm.GetType().FullName);
    }

    protected void DetachEvents()
    {
      if (!myEventsAttached)
        return;
      myEventsAttached = false;
      // The focus and message-hook subscriptions are not touched here, because their brackets and
      // the lifetime remove them.
      IPopupWindowContext ctx = Context;
      if (ctx != null)
      {
        if (HideOnAnyOtherAction)
          ctx.AnyOtherAction -= OnContextOwnerAnyActionPerformed;
        if (HideOnScrolling)
          ctx.Scroll -= OnContextOwnerScroll;
        if (HideOnSelectionChanged)
          ctx.SelectionChanged -= OnContextOwnerSelectionChanged;
        if (HideOnDeactivated && !myWantsFocus)
          ctx.Deactivated -= OnContextOwnerDeactivated;
        if (HideOnEscapePressed)
          ctx.EscapePressed -= OnContextOwnerEscapePressed;
      }
      
      myContentForm.Resize -= OnFormResize;
      myContentForm.Closed -= OnFormClosed;
      myContentForm.Disposed -= OnFormDisposed;
    }

    /// <summary>
    /// Exceptions from Closed subscribers are logged and swallowed, so OnFormClosed still goes on
    /// to Dispose.
    /// </summary>
    protected void FireClosed()
    {
      try
      {
        if (Closed != null)
          Closed(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// The control's desired size is clamped to the constraint. For example, a desired size of
    /// 500x300 under a constraint of 400x600 gives 400x300.
    /// </summary>
    protected Size GetControlPreferredSize([NotNull] IGraphicsContainer gc, Size sizeConstraint)
    {
      Size desiredSize = myConstrainableControl.GetDesiredSize(gc, sizeConstraint);
      return Rects.Constrain(desiredSize, sizeConstraint);
    }

    #region Hide flags section

    /// <summary>
    /// Each of these properties tests one bit of myHideFlags. The handlers check the bit again
    /// before hiding.
    /// </summary>
    protected bool HideOnAnyOtherAction
    {
      get { return (myHideFlags & HideFlags.AnyOtherAction) != 0; }
    }

    protected bool HideOnDeactivated
    {
      get { return (myHideFlags & HideFlags.Deactivated) != 0; }
    }

    protected bool HideOnEscapePressed
    {
      get { return (myHideFlags & HideFlags.Escape) != 0; }
    }

    protected bool HideOnFocusLoss
    {
      get { return (myHideFlags & HideFlags.FocusLoss) != 0; }
    }

    protected bool HideOnScrolling
    {
      get { return (myHideFlags & HideFlags.Scrolling) != 0; }
    }

    protected bool HideOnSelectionChanged
    {
      get { return (myHideFlags & HideFlags.SelectionChanged) != 0; }
    }

    #endregion

    /// <summary>
    /// Runs through the dispatcher after the focus events that triggered it. It keeps the popup
    /// open when focus is on the form, on one of its child windows, or, if owned windows are
    /// supported, on a window whose parent chain reaches the form. When GetFocus returns null, the
    /// popup is hidden.
    /// </summary>
    protected unsafe void HideWindowIfNotFocused()
    {
      if (myContentForm.IsDisposed || !myContentForm.Visible)
        return;

      void* focusedWindow = User32Dll.GetFocus();
      if (focusedWindow != null)
      {
        void* security = (void*)myContentForm.Handle;
        if (security == focusedWindow)
          return;
        if (User32Dll.IsChild(security, focusedWindow) != 0)
          return;

        // So we should return if any of the owned windows is focused, to handle implementing popups with parts of native windows
        if (myIsSupporingFocusInOwnedWindows)
        {
          void* parent = focusedWindow;
          // Walks up the GetParent chain until it ends at null, comparing each ancestor with the
          // form's handle.
          while ((parent = User32Dll.GetParent(parent)) != null)
          {
            if (parent == security)
              return;
          }
        }
      }

      HideWindow();
    }

    protected void HideWindowOnDeactivation()
    {
      if (!Visible)
        return;

      HideWindow();
      // Set after HideWindow, because HideWindow clears this flag.
      myReshowOnActivation = true;
    }

    protected void OnActiveChanged()
    {
      if (myIsDisposed)
        return;
      // Deactivation with a visible popup schedules a hide through the dispatcher. Otherwise the
      // popup is shown again, but only with the Visibility method, because a closed form cannot be
      // reopened.
      if (!myIsApplicationActiveState.IsApplicationActive.Value && Visible)
        JetDispatcher.CurrentDispatcher.BeginInvoke("HideWindowOnDeactivation", HideWindowOnDeactivation);
      else if (myHideMethod == FormHideMethod.Visibility && myReshowOnActivation)
        ShowWindow();
    }

    /// <summary>
    /// The subscriptions depend on the same flags, so these checks repeat them;
    /// OnContextOwnerDeactivated has no such check.
    /// </summary>
    protected void OnContextOwnerAnyActionPerformed(object sender, EventArgs args)
    {
      if (HideOnAnyOtherAction)
        HideWindow();
    }

    protected void OnContextOwnerDeactivated(object sender, EventArgs args)
    {
      HideWindow();
    }

    protected void OnContextOwnerEscapePressed(object sender, EventArgs args)
    {
      if (HideOnEscapePressed)
        HideWindow();
    }

    protected void OnContextOwnerScroll(object sender, EventArgs args)
    {
      if (HideOnScrolling)
        HideWindow();
    }

    protected void OnContextOwnerSelectionChanged(object sender, EventArgs args)
    {
      if (HideOnSelectionChanged)
        HideWindow();
    }

    protected void OnFormClosed(object sender, EventArgs e)
    {
      Logger.LogMessage("[PFC] The form {0} has been closed.", myContentForm.GetType().FullName);
      // Closed is raised first. Dispose then terminates the lifetime, which disposes the form and
      // detaches events.
      FireClosed();
      Dispose();
    }

    protected void OnFormPossiblyDeactivated(object sender, EventArgs e)
    {
      JetDispatcher.CurrentDispatcher.BeginInvoke("HideWindowIfNotFocused", HideWindowIfNotFocused);
    }

    /// <summary>
    /// Pushes a resize from outside back into the layouter; resizes the controller makes itself are
    /// ignored through myIsChangingSize.
    /// </summary>
    protected void OnFormResize(object sender, EventArgs e)
    {
      if (myIsChangingSize)
        return;
      try
      {
        if (myLayouter != null)
          myLayouter.Size.Value = myContentForm.Size;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    protected void UpdatePopupLayout()
    {
      if (myIsChangingSize)
        return;
      try
      {
        // Returns early when there is no layouter, or when LayoutMode is not Full, in which case
        // the caller places the window.
        if (myLayouter == null)
          return;
        if (myLayoutMode != PopupWindowLayoutMode.Full)
          return;

        myIsChangingSize = true;
          using (IGraphicsContainer gc = GraphicsContainer.FromControl(myContentForm))
        {
          // The control is first asked for its size without limits. If the layout cannot honour
          // that size, the control is asked again within the available room, so it can reflow. For
          // example, a desired 400x300 placed in room 400x200 leads to a second query with
          // 400x200.
          myLayouter.Size.Value = GetControlPreferredSize(gc, Rects.MaxSize);
          if (myLayouter.Layout.Value.Size != myLayouter.Size.Value)
            myLayouter.Size.Value = GetControlPreferredSize(gc, myLayouter.Layout.Value.Room.Size);
        }

        Rectangle oldBounds = myContentForm.Bounds;
        Rectangle bounds = myLayouter.Layout.Value.Bounds;
        myContentForm.Bounds = bounds;
        myConstrainableControl.SetLayout(myLayouter.Layout.Value);

        // Assigning bounds equal to the old ones raises no resize, so layout is forced here to
        // apply the layout just passed to SetLayout.
        if (bounds == oldBounds)
          myContentForm.PerformLayout();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
      finally
      {
        // Always reset, even after an exception, so later resize events are not ignored forever.
        myIsChangingSize = false;
      }
    }

    #region IPopupWindow Members

    /// <inheritdoc/>
    public event EventHandler Closed;

    /// <inheritdoc/>
    public void Dispose()
    {
      // Terminate runs on every call; the flag only records that disposal has happened.
      myLifetimeDefinition.Terminate();
      if (myIsDisposed)
        return;
      myIsDisposed = true;
    }

    /// <inheritdoc/>
    public void HideWindow()
    {
      // An explicit hide cancels any pending reshow on activation.
      myReshowOnActivation = false;
      switch (myHideMethod)
      {
        case FormHideMethod.Visibility:
          myContentForm.Visible = false;
          break;
        case FormHideMethod.Closing:
          myContentForm.Close();
          break;
        case FormHideMethod.FocusingAndClosing:
          // The form is focused before it is closed.
          myContentForm.Focus();
          myContentForm.Close();
          break;
        default:
          // Any FormHideMethod value other than the three cases above throws.
          throw new InvalidOperationException(string.Format("The form hide method “{0}” is not supported.", myHideMethod));
      }
    }

    /// <inheritdoc/>
    public bool ShowWindow()
    {
      if (myIsDisposed)
        throw new ObjectDisposedException(typeof (PopupFormController).FullName,
          "The popup window and its content have already been disposed.");
      if (myLayouter == null)
        throw new InvalidOperationException(string.Format("The layouter has been deleted, but the object is not marked as disposed."));
      // While the application is inactive, the popup is marked to be shown again. With the Closing
      // method the form is closed instead, which disposes this controller through OnFormClosed.
      if (!CanShowPopups)
      {
        Logger.LogMessage("[PFC] ShowWindow cancelled on {0} due to frame state.", myContentForm.GetType().FullName);
        myReshowOnActivation = true;
        if (HideMethod == FormHideMethod.Closing)
          myContentForm.Close();
        return false;
      }
      Logger.LogMessage("[PFC] ShowWindow is about to happen for {0}.", myContentForm.GetType().FullName);

      myReshowOnActivation = false;
      UpdatePopupLayout();
      // Guarded so that the resize caused by making the form visible is not pushed back into the
      // layouter.
      myIsChangingSize = true;
      try
      {
        myContentForm.Visible = true;
      }
      finally
      {
        myIsChangingSize = false;
      }
      return true;
    }

    /// <summary>
    /// Context of the window.
    /// </summary>
    public IPopupWindowContext Context
    {
      get { return myContext; }
    }

    /// <summary>
    /// How exactly the form should be hiden first time when it loses its parent window. Can be changed later
    /// </summary>
    public FormHideMethod HideMethod
    {
      get { return myHideMethod; }
      set { myHideMethod = value; }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is disposed.
    /// </summary>
    /// <value><see langword="true" /> if this instance is disposed; otherwise, <see langword="false" />.</value>
    public bool IsDisposed
    {
      get { return myIsDisposed; }
    }

    /// <summary>
    /// Specifies an algorithm for placing the window
    /// </summary>
    public PopupWindowLayoutMode LayoutMode
    {
      get { return myLayoutMode; }
      set
      {
        // Switching back to Full lays the popup out again at once; the other modes leave the
        // form's bounds to the caller.
        if (myLayoutMode == value)
          return;
        myLayoutMode = value;
        if (myLayoutMode == PopupWindowLayoutMode.Full)
          UpdatePopupLayout();
      }
    }

    /// <value>The mutex.</value>
    [NotNull]
    public PopupWindowMutex Mutex
    {
      get { return myMutex; }
    }

    /// <summary>
    /// Gets a value indicating whether this window is visible.
    /// </summary>
    public bool Visible
    {
      // Reports false once the controller or the form has been disposed, whatever the form's
      // Visible flag says.
      get { return !myIsDisposed && myContentForm != null && !myContentForm.IsDisposed && myContentForm.Visible; }
    }

    #endregion

    private void OnFormDisposed(object sender, EventArgs e)
    {
      Logger.LogMessage("[PFC] {0} was disposed of.", myContentForm.GetType().FullName);
      // Disposal of the form also terminates the controller's lifetime, which removes it from the
      // manager and detaches its events.
      Dispose();
    }
  }
}
