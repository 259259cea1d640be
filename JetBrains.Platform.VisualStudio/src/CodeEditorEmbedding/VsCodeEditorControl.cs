/*
 * Hosts the IDE code editor in a WinForms control and exposes it through ITextControl once it is
 * bound to a VsTextControlCommon. The constructor checks the service provider and buffer, fills
 * the parent and hands both to Init. AttachToTextControl later binds the text control and records
 * this control in the text control's user data under VsCodeEditorUserDataKey, which is how
 * GetByTextControl and TryGetByTextControl find the owner again. The interface members call
 * AssertAttachedToTextControl and then forward to the bound text control, and Dispose terminates
 * that text control's disposables before the base disposal.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.TextControl;
using JetBrains.VsIntegration.Whidbey.TextControl;
using JetBrains.VsIntegration.WindowManagement;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.CodeEditorEmbedding
{
  /// <summary>
  /// A WinForms host for the IDE editor that implements ITextControl by delegating to a
  /// VsTextControlCommon. Most members throw until AttachToTextControl has been called.
  /// </summary>
  public class VsCodeEditorControl : CodeEditorUserControl, IWinFormTextControl
  {
    /// <summary>
    /// Null until AttachToTextControl runs. That method refuses a second attach, and nothing else
    /// here assigns the field, so once it is set it keeps that value for the control's life.
    /// </summary>
    [CanBeNull]
    private VsTextControlCommon myVsTextControl;

    public VsCodeEditorControl([NotNull] RawVsServiceProvider sp, IVsTextBuffer vsTextBuffer, VsActionManager vsActionManager)
    {
      if (sp == null) throw new ArgumentNullException("sp");

      // The buffer is checked by assertion rather than by an ArgumentNullException like the
      // service provider.
      vsTextBuffer.AssertNotNull();

      // Filling the parent means the hosted editor takes whatever size its container gives it.
      Dock = DockStyle.Fill;

      Init(sp, vsTextBuffer, vsActionManager);
    }

    public VsTextControlOleCommandTarget CommandFilter
    {
      // Unlike the ITextControl members, these properties do not assert attachment; before attach
      // they throw NullReferenceException.
      get { return myVsTextControl.CommandFilter; }
    }

    public bool IsVsAlive
    {
      get
      {
        return myVsTextControl.IsVsAlive;
      }
    }

    public bool IsVsDead
    {
      get
      {
        return myVsTextControl.IsVsDead;
      }
    }

    /// <summary>
    /// Unlike CommandFilter, IsVsAlive and IsVsDead, this getter fails with
    /// InvalidOperationException before attach instead of NullReferenceException.
    /// </summary>
    [NotNull]
    public VsTextControlCommon VsTextControl
    {
      get
      {
        AssertAttachedToTextControl();
        return myVsTextControl;
      }
    }

    [NotNull]
    public static VsCodeEditorControl GetByTextControl([NotNull] ITextControl textcontrol)
    {
      if (textcontrol == null) throw new ArgumentNullException("textcontrol");

      // The owner is found through user data that AttachToTextControl stored on the text control.
      VsCodeEditorControl result = ((IUserDataHolder)textcontrol).GetData(VsCodeEditorUserDataKey);
      // A null result means no control was ever attached to this text control, or it was attached
      // to a different one.
      if (result == null)
      {
        var exception = new InvalidOperationException("The text control is not owned by a VS Code Editor Control.");
        throw exception;
      }

      return result;
    }

    /// <summary>
    /// Returns null instead of throwing when no owner is recorded; AttachToTextControl uses this to
    /// reject a text control that already has an owner.
    /// </summary>
    [CanBeNull]
    public static VsCodeEditorControl TryGetByTextControl([NotNull] ITextControl textcontrol)
    {
      if (textcontrol == null) throw new ArgumentNullException("textcontrol");

      return ((IUserDataHolder)textcontrol).GetData(VsCodeEditorUserDataKey);
    }

    /// <summary>
    /// The single key under which the owner link is written by AttachToTextControl and read by both
    /// lookups.
    /// </summary>
    public static readonly Key<VsCodeEditorControl> VsCodeEditorUserDataKey = new Key<VsCodeEditorControl>("VsCodeEditorControl");

    public void AttachToTextControl([NotNull] VsTextControlCommon textcontrol)
    {
      if (textcontrol == null) throw new ArgumentNullException("textcontrol");

      // Attaching is one-time and one-to-one: a control can attach only once, and a text control
      // can have only one owner.
      if (myVsTextControl != null) throw new InvalidOperationException("Has already been attached to a text control.");

      // Both checks run before PutData, so a rejected attach leaves the text control's user data
      // and myVsTextControl unchanged.
      if (TryGetByTextControl(textcontrol) != null) throw new InvalidOperationException("The text control is already owned by another Code Editor Control.");

      ((IUserDataHolder)textcontrol).PutData(VsCodeEditorUserDataKey, this);

      // Assigned only after the owner link is written, so from here on both directions of the link
      // exist.
      myVsTextControl = textcontrol;

      // When the frame is a native IDE frame, this control is registered as its view helper.
      if (textcontrol.Window.Frame.Bag.Contains(VsWindowFrameManager.VsWindowFrameKey))
        textcontrol.Window.Frame.Bag.Get(VsWindowFrameManager.VsWindowFrameKey).SetProperty(VSFPROPID.VSFPROPID_ViewHelper, this);
    }

    #region Delegation

    /// <summary>
    /// These four delegation members skip the attachment assertion, so before attach they throw
    /// NullReferenceException rather than InvalidOperationException.
    /// </summary>
    public IOleCommandTarget GetVsTextViewOleCommandTarget()
    {
      return myVsTextControl.GetVsTextViewOleCommandTarget();
    }

    /// <summary>
    /// The lifetime and filter go straight to the text control, and callnext is whatever its
    /// implementation returns.
    /// </summary>
    public void PushOleCommandFilter(Lifetime lifetime, IOleCommandTarget filter, out IOleCommandTarget callnext)
    {
      myVsTextControl.PushOleCommandFilter(lifetime, filter, out callnext);
    }

    public void SyncToVsGuarded()
    {
      myVsTextControl.SyncToVsGuarded();
    }

    public void SyncToVsUnguarded()
    {
      myVsTextControl.SyncToVsUnguarded();
    }

    private void AssertAttachedToTextControl()
    {
      // Every guarded ITextControl member calls this first, so the failure names the missing
      // attach instead of surfacing as a null dereference.
      if (myVsTextControl == null) throw new InvalidOperationException("The code editor has not been attached to the text control. The Text Control API could not be used.");
    }

    /// <summary>
    /// Disposal terminates the attached text control's disposables, if the control was attached,
    /// and then calls the base Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // A control that was never attached skips this step and only runs the base disposal.
      if (myVsTextControl != null)
      {
        // The text control's disposables are terminated before base.Dispose, while the WinForms
        // control still exists.
        myVsTextControl.DisposablesUnguarded.Terminate();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Handlers are added to and removed from the text control itself, so they fire when that text
    /// control is disposed, not this wrapper.
    /// </summary>
    event EventHandler<EventArgs<ITextControl>> ITextControl.BeforeDispose
    {
      add
      {
        AssertAttachedToTextControl();
        myVsTextControl.BeforeDispose += value;
      }
      remove
      {
        AssertAttachedToTextControl();
        myVsTextControl.BeforeDispose -= value;
      }
    }

    bool ITextControl.IsPositionInTextView(ITextControlPos position)
    {
      AssertAttachedToTextControl();
      return myVsTextControl.IsPositionInTextView(position);
    }

    void ITextControl.EmulateEnter()
    {
      AssertAttachedToTextControl();
      myVsTextControl.EmulateEnter();
    }

    void ITextControl.EmulateTyping(char c)
    {
      AssertAttachedToTextControl();
      myVsTextControl.EmulateTyping(c);
    }

    /// <summary>
    /// The call goes through the text control's IChangeProvider interface, and the result is
    /// returned unchanged.
    /// </summary>
    object IChangeProvider.Execute(IChangeMap changeMap)
    {
      AssertAttachedToTextControl();
      return ((IChangeProvider)myVsTextControl).Execute(changeMap);
    }

    void ITextControl.FillVirtualSpaceUntilCaret()
    {
      AssertAttachedToTextControl();
      myVsTextControl.FillVirtualSpaceUntilCaret();
    }

    T IUserDataHolder.GetData<T>(Key<T> key)
    {
      AssertAttachedToTextControl();
      // User data is stored on the attached text control, so lookups by VsCodeEditorUserDataKey
      // find the same owner through either object.
      return ((IUserDataHolder)myVsTextControl).GetData(key);
    }

    /// <summary>
    /// Public rather than explicit, but it still requires attachment and lists the text control's
    /// data, not data kept on this control.
    /// </summary>
    public IEnumerable<KeyValuePair<object, object>> EnumerateData()
    {
      AssertAttachedToTextControl();
      return ((IUserDataHolder)myVsTextControl).EnumerateData();
    }

    IDisposable ITextControl.GetUpdateCookie(string description)
    {
      AssertAttachedToTextControl();
      return myVsTextControl.GetUpdateCookie(description);
    }

    void IUserDataHolder.PutData<T>(Key<T> key, T val)
    {
      AssertAttachedToTextControl();
      ((IUserDataHolder)myVsTextControl).PutData(key, val);
    }

    ITextControlCaret ITextControl.Caret
    {
      get
      {
        AssertAttachedToTextControl();
        return myVsTextControl.Caret;
      }
    }

    Control IWinFormTextControl.ContentControl
    {
      // This is the only ITextControl member that works without attachment.
      get { return this; }
    }

    ITextControlCoords ITextControl.Coords
    {
      get
      {
        AssertAttachedToTextControl();
        return myVsTextControl.Coords;
      }
    }

    Lifetime ITextControl.Lifetime
    {
      get
      {
        AssertAttachedToTextControl();
        return (Lifetime)myVsTextControl.Lifetime;
      }
    }

    IDocument ITextControl.Document
    {
      get
      {
        AssertAttachedToTextControl();
        return myVsTextControl.Document;
      }
    }

    ErrorStripeIndicatorState ITextControl.ErrorStripeIndicatorState
    {
      get
      {
        AssertAttachedToTextControl();
        // ErrorStripeIndicatorState and Scheme are held as value holders on the text control. The
        // getters read Value and the setters write Value, so a change made here lands in the text
        // control's own state.
        return myVsTextControl.ErrorStripeIndicatorState.Value;
      }
      set
      {
        AssertAttachedToTextControl();
        myVsTextControl.ErrorStripeIndicatorState.Value = value;
      }
    }

    TextControlScheme ITextControl.Scheme
    {
      get
      {
        AssertAttachedToTextControl();
        return myVsTextControl.Scheme.Value;
      }
      set
      {
        AssertAttachedToTextControl();
        myVsTextControl.Scheme.Value = value;
      }
    }

    ITextControlScrolling ITextControl.Scrolling
    {
      get
      {
        AssertAttachedToTextControl();
        return myVsTextControl.Scrolling;
      }
    }

    ITextControlSelection ITextControl.Selection
    {
      get
      {
        AssertAttachedToTextControl();
        return myVsTextControl.Selection;
      }
    }

    ITextControlWindow ITextControl.Window
    {
      get
      {
        AssertAttachedToTextControl();
        return myVsTextControl.Window;
      }
    }

    /// <summary>
    /// Maps to the WinForms IsDisposed of this control and has no attachment assertion, so it
    /// answers both before attach and after disposal.
    /// </summary>
    bool ITextControl.IsDisposed => IsDisposed;

    #endregion
  }

  /// <summary>
  /// Adds nothing to the base parameters. It only fixes the created control type to
  /// VsCodeEditorControl and passes the document and frame through.
  /// </summary>
  public class CreateVsCodeEditorParams : CreateTextControlParams<VsCodeEditorControl>
  {
    public CreateVsCodeEditorParams([NotNull] IDocument document, [NotNull] WindowFrame frame) : base(document, frame)
    {
    }
  }
}
