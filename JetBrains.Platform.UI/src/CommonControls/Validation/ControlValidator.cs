using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using static JetBrains.UI.Resources.CommonThemedIcons;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  ///   Abstract base class for implementing control validator.
  /// </summary>
  public abstract class ControlValidator : IValidator, IWindowlessControl, IConstrainableControl
  {
    /// <summary>
    /// Starts empty and is replaced by SetBounds; Paint centres and downscales the severity image
    /// into this rectangle.
    /// </summary>
    [NotNull]
    Rectangle myBounds = new Rectangle();

    [NotNull]
    readonly Control myControl;

    [NotNull]
    readonly IControlListener myControlListener;

    [NotNull]
    readonly ISimpleSignal myGottenDirty = new SimpleSignal("GottenDirty");

    /// <summary>
    /// Always set in the base constructor, so it is non-null before a derived constructor runs.
    /// </summary>
    [NotNull]
    IPopupLayouter myLayouter; // Default value that can be overridden in a derived class constructor.

    /// <summary>
    /// Starts empty so the message is never null; derived constructors set the real text through
    /// Message.
    /// </summary>
    [NotNull]
    RichText myMessage = "";

    /// <summary>
    /// Starts at Error, so a validator that never updates keeps the icon shown from construction
    /// on.
    /// </summary>
    ValidatorSeverity mySeverity = ValidatorSeverity.Error; // Default value that can be overridden in a derived class constructor.

    [NotNull]
    readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");

    [CanBeNull]
    IWindowlessControl myWindowlessControl;

    /// <summary>
    ///   Constructs an abstract <see cref="ControlValidator" />.
    /// </summary>
    /// <param name="control">The control to which the message icon will be attached to.</param>
    /// <param name="windowsMessageHookManager">The <see cref="WindowsMessageHookManager" />.</param>
    /// <exception cref="ArgumentNullException"><paramref name="control" /> is <c>null</c>.</exception>
    protected ControlValidator([NotNull] Control control, [NotNull] WindowsMessageHookManager windowsMessageHookManager)
    {
      if (control == null) throw new ArgumentNullException("control");
      if (windowsMessageHookManager == null) throw new ArgumentNullException("windowsMessageHookManager");

// ReSharper disable AssignNullToNotNullAttribute
      myControl = control;
      // The lifetime is tied to the control's lifetime, so the layouter and anchoring built on it
      // are released along with the control.
      var lifetime = control.DefineWinFormsLifetime();
// ReSharper restore AssignNullToNotNullAttribute
      myControlListener = ControlListenerFactory.CreateControlListener(control);

      // Anchors the icon's centre to the control's top-right corner (far inside horizontally, near
      // inside vertically) and keeps it there as the window moves or resizes.
      Layouter = new DockingLayouter(lifetime, new WindowAnchoringRect(lifetime, Control, windowsMessageHookManager)
        .Transform(lifetime, default(System.Windows.Vector), new Anchoring2D(Anchoring.FarInside, Anchoring.NearInside)),
        new[] { new Anchoring2D(Anchoring.Center, Anchoring.Center) }, 0, true);

      // Any change seen by a listener for this control recomputes severity through the virtual
      // Update, so derived overrides are called from here.
      myControlListener.ControlStateChanged += (_, __) => Update();

      // Subscribes before the forced call below so that later severity changes keep the icon in
      // sync.
      SeverityChanged += OnSeverityChangedShowHide;
      // Runs the handler once by hand, since the initial Error severity was never set through the
      // property and fired no event; this makes the icon visible from the start.
      OnSeverityChangedShowHide(this, new PropertyChangedEventArgs<string, ValidatorSeverity>(null, Severity, Severity));
    }

    /// <summary>
    ///   Gets the control to which this validator is attached to.
    /// </summary>
    /// <value>
    ///   The control to which this validator is attached to.
    /// </value>
    public Control Control
    {
      get { return myControl; }
    }

    /// <summary>
    ///   Gets the <see cref="Image" /> that represents the specified <paramref name="severity" /> level.
    /// </summary>
    /// <param name="severity">The severity level.</param>
    /// <returns>The image that represents the specified <paramref name="severity" /> level.</returns>
    public static Image GetImageFromSeverity(ValidatorSeverity severity)
    {
      // Looked up on every call, so the icon follows the current theme.
      var themedIconManager = PlatformObsoleteStatics.Instance.GetComponent<IThemedIconManager>();
      switch (severity)
      {
        case ValidatorSeverity.None:
          // None maps to a close icon, though OnSeverityChangedShowHide removes the icon when
          // severity is None.
          return themedIconManager.GetIcon<Close>().CurrentGdipBitmapNotSure();
        case ValidatorSeverity.Warning:
        case ValidatorSeverity.ImportantWarning:
          return themedIconManager.GetIcon<Warning>().CurrentGdipBitmapNotSure();
        case ValidatorSeverity.Error:
          return themedIconManager.GetIcon<Error>().CurrentGdipBitmapNotSure();
        default:
          // Any value outside the four known severities throws, so adding a new severity needs a
          // case here.
          throw new ArgumentOutOfRangeException("severity", severity, "Unexpected severity.");
      }
    }

    /// <summary>Raises the <see cref="LayouterChanged" /> event.</summary>
    /// <param name="old">The old value of the <see cref="Layouter" /> property.</param>
    /// <param name="new">The new value of the <see cref="Layouter" /> property.</param>
    protected void FireLayouterChanged(IPopupLayouter old, IPopupLayouter @new)
    {
      // A failing subscriber is logged and swallowed, so the property setter that raised the event
      // has already stored the new value and does not throw.
      try
      {
        if (LayouterChanged != null)
          LayouterChanged(this, new PropertyChangedEventArgs<string, IPopupLayouter>("Layouter", old, @new));
      }
      catch (Exception e)
      {
        // Any remaining subscribers in the invocation list after the one that threw are skipped.
        Logger.LogException(e);
      }
    }

    /// <summary>Raises the <see cref="MessageChanged" /> event.</summary>
    /// <param name="old">The old value of the <see cref="Message" /> property.</param>
    /// <param name="new">The new value of the <see cref="Message" /> property.</param>
    protected void FireMessageChanged(RichText old, RichText @new)
    {
      try
      {
        if (MessageChanged != null)
          MessageChanged(this, new PropertyChangedEventArgs<string, RichText>("Message", old, @new));
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    /// <summary>Raises the <see cref="SeverityChanged" /> event.</summary>
    /// <param name="old">The old value of the <see cref="Severity" /> property.</param>
    /// <param name="new">The new value of the <see cref="Severity" /> property.</param>
    protected void FireSeverityChanged(ValidatorSeverity old, ValidatorSeverity @new)
    {
      try
      {
        if (SeverityChanged != null)
          SeverityChanged(this, new PropertyChangedEventArgs<string, ValidatorSeverity>("Severity", old, @new));
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    /// <summary>Raises the <see cref="WindowlessControlChanged" /> event.</summary>
    /// <param name="old">The old value of the <see cref="WindowlessControl" /> property.</param>
    /// <param name="new">The new value of the <see cref="WindowlessControl" /> property.</param>
    protected void FireWindowlessControlChanged(IWindowlessControl old, IWindowlessControl @new)
    {
      try
      {
        if (WindowlessControlChanged != null)
          WindowlessControlChanged(this, new PropertyChangedEventArgs<string, IWindowlessControl>("WindowlessControl", old, @new));
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    ///   Shows the validator icon when there is something to report and hides it otherwise.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="args">The severity change arguments.</param>
    protected void OnSeverityChangedShowHide(object sender, PropertyChangedEventArgs<string, ValidatorSeverity> args)
    {
      // Showing the icon is done by exposing this validator as its own windowless control; null
      // hides it.
      WindowlessControl = Severity != ValidatorSeverity.None ? this : null;
      // Resizes and repaints even when visibility did not change, because the icon image depends
      // on the severity, for example Warning versus Error.
      WantsResize.Fire();
      GottenDirty.Fire();
    }

    #region IValidator Members

    /// <summary>
    ///   Occurs when the validator changes its <see cref="Layouter" />.
    /// </summary>
    public event EventHandler<PropertyChangedEventArgs<string, IPopupLayouter>> LayouterChanged;

    /// <summary>
    ///   Occurs when the validator changes its <see cref="Message" />.
    /// </summary>
    public event EventHandler<PropertyChangedEventArgs<string, RichText>> MessageChanged;

    /// <summary>
    ///   Occurs when the validator changes its <see cref="Severity" />.
    /// </summary>
    public event EventHandler<PropertyChangedEventArgs<string, ValidatorSeverity>> SeverityChanged;

    /// <summary>
    ///   Occurs when the validator changes its <see cref="WindowlessControl" />.
    /// </summary>
    public event EventHandler<PropertyChangedEventArgs<string, IWindowlessControl>> WindowlessControlChanged;

    /// <summary>
    ///   Updates the <see cref="Severity" /> based on the control's current state.
    ///   Derived classes are supposed to override the <see cref="Update" /> method with their implementation.
    /// </summary>
    public virtual void Update()
    {
    }

    /// <summary>
    ///   Gets the layouter for the derived class.
    ///   Could be set in a derived type.
    /// </summary>
    /// <value>
    ///   The layouter for the derived class.
    ///   Together with the <see cref="ControlValidator.Message" />, it is enough for an internal <see cref="Popup" /> to be drawn correctly.
    /// </value>
    public IPopupLayouter Layouter
    {
      get { return myLayouter; }
      protected set
      {
        // Null is rejected so the layouter stays non-null for the popup.
        if (value == null) throw new ArgumentNullException("value");
        // Assigning the same instance raises no event.
        if (ReferenceEquals(myLayouter, value)) return;

        var old = myLayouter;
        myLayouter = value;
        FireLayouterChanged(old, value);
      }
    }

    /// <summary>
    ///   Gets the message for the derived class.
    /// </summary>
    /// <value>
    ///   The message for the derived class.
    ///   Together with the <see cref="ControlValidator.Layouter" />, it is enough for an internal <see cref="Popup" /> to be drawn correctly.
    /// </value>
    public RichText Message
    {
      get { return myMessage; }
      protected set
      {
        // Unlike the other setters there is no equality check, so every assignment raises
        // MessageChanged, even with equal text.
        if (value == null) throw new ArgumentNullException("value");

        var old = myMessage;
        myMessage = value;
        FireMessageChanged(old, value);
      }
    }

    /// <summary>
    ///   Gets the current severity level.
    /// </summary>
    /// <value>
    ///   The current severity level.
    /// </value>
    public ValidatorSeverity Severity
    {
      get { return mySeverity; }
      protected set
      {
        // Equal values raise no event, so the icon refreshes only on a real change.
        if (mySeverity == value) return;

        var old = mySeverity;
        mySeverity = value;
        FireSeverityChanged(old, value);
      }
    }

    /// <summary>
    ///   Gets the validator windowless control.
    /// </summary>
    /// <value>
    ///   The validator control.
    /// </value>
    public IWindowlessControl WindowlessControl
    {
      get { return myWindowlessControl; }
      protected set
      {
        // Reference equality check; assigning the same instance or null twice raises no event.
        if (ReferenceEquals(myWindowlessControl, value)) return;

        var old = myWindowlessControl;
        myWindowlessControl = value;
        FireWindowlessControlChanged(old, value);
      }
    }

    #endregion

    #region IWindowlessControl Members

    /// <summary>
    ///   Gets the desired size of the windowless control.
    /// </summary>
    /// <param name="gc">The <see cref="IGraphicsContainer" />.</param>
    /// <param name="limit">The limit <see cref="Size" />.</param>
    /// <returns>The <see cref="Size" />.</returns>
    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      // Returns the icon's natural size clipped to the limit, for example a 16x16 icon under a
      // 10x20 limit gives 10x16.
      return GetImageFromSeverity(Severity).Size.Constrain(limit);
    }

    /// <summary>
    ///   Paints the validator control into a <see cref="Graphics" />.
    /// </summary>
    /// <param name="g">The <see cref="Graphics" />.</param>
    public void Paint(Graphics g)
    {
      var image = GetImageFromSeverity(Severity);
      // Keeps the aspect ratio and centres the image; it is only scaled down, never up, to fit
      // Bounds.
      g.DrawImage(image, image.Size.AlignCenterAndDownscale(Bounds));
    }

    /// <summary>
    ///   Called to provide the window bounds.
    ///   Use specified window bounds here. For example, this might cause <see cref="Control" /> to be moved or resized.
    /// </summary>
    /// <param name="gc">The <see cref="IGraphicsContainer" />.</param>
    /// <param name="bounds">The windows bounds.</param>
    public void SetBounds(IGraphicsContainer gc, Rectangle bounds)
    {
      // Stored only; Paint reads it later.
      myBounds = bounds;
    }

    /// <summary>
    ///   Is called when layout information is to be updated.
    ///   Use the layout results to arrange the children, set font, etc…
    /// </summary>
    /// <param name="layout">The <see cref="Layouter" />.</param>
    public void SetLayout(LayoutResult layout)
    {
    }

    /// <summary>
    ///   Gets or sets a value indicating whether this <see cref="ControlValidator" /> should activate the validated <see cref="Control" /> when the message balloon is clicked.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this <see cref="ControlValidator" /> should activate the validated <see cref="Control" /> when the message balloon is clicked; otherwise, <c>false</c>.
    /// </value>
    /// <remarks>This property always returns <c>false</c>. Setting it has no effect.</remarks>
    public bool AutoActivate
    {
      get { return false; }
      set { }
    }

    /// <summary>
    ///   Gets the bounds.
    /// </summary>
    /// <value>
    ///   The <see cref="Rectangle" />.
    /// </value>
    public Rectangle Bounds
    {
      get { return myBounds; }
    }

    /// <summary>
    ///   Gets the signal that is fired when a control wants to be resized.
    /// </summary>
    /// <value>
    ///   The wants resize signal.
    /// </value>
    public ISimpleSignal WantsResize
    {
      get { return myWantsResize; }
    }

    #endregion

    #region IControlValidator Members

    /// <summary>
    ///   Gets the gotten dirty signal.
    /// </summary>
    /// <value>
    ///   The gotten dirty signal.
    /// </value>
    public ISimpleSignal GottenDirty
    {
      get { return myGottenDirty; }
    }

    #endregion
  }
}
