/*
 * Maps Visual Studio editor command IDs to text-control action names, builds undo units that
 * bracket text-control edits, and provides the abstract base for Visual Studio text controls.
 * VsEditorCommands fills its lookup tables once, by reflection over enum fields carrying
 * TextControlActionAttribute, and GetActionID resolves a command by its group GUID and then its
 * numeric ID. VsTextControlChangeUnitFactory picks one of two undo units, depending on whether the
 * document yields an OLE undo manager. VsTextControlCommon holds two nested lifetimes: the guarded
 * Lifetime, and DisposablesUnguarded, whose end queues the end of Lifetime through the shell
 * locks. CommandFilter throws until a derived class has run Init_AfterFieldInit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.TextControl;
using JetBrains.TextControl.Impl;
using JetBrains.TextControl.Util;
using JetBrains.TextControl.Coords;
using JetBrains.UI.Interop;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.CodeEditorEmbedding;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.Whidbey.TextControl;
using JetBrains.VSIntegration.DocumentModel;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VsConstants = Microsoft.VisualStudio.VSConstants;

namespace JetBrains.VsIntegration.TextControl
{
  public static class VsEditorCommands
  {
    /// <summary>
    /// Holds VSStd2K command IDs mapped to action names with a "TextControl." prefix, except
    /// ECMD_CANCEL, which the static constructor overrides.
    /// </summary>
    private static readonly Dictionary<VSStd2KCmdID, string> ourCmdIDToActionName = new Dictionary<VSStd2KCmdID, string>();
    private static readonly Dictionary<VSStd97CmdID, string> ourVSStd97CmdIDToActionName = new Dictionary<VSStd97CmdID, string>();
    /// <summary>
    /// Holds the names from both maps in the order they were added; no de-duplication is done, so a
    /// name present in both maps appears twice.
    /// </summary>
    private static readonly List<string> ourActionIDs = new List<string>();

    static VsEditorCommands()
    {
      FillCommandsFromEnum<VSStd2KCmdID>(ourCmdIDToActionName);
      // Runs after the reflection pass, so it replaces any attribute-derived name for ECMD_CANCEL;
      // this name has no "TextControl." prefix.
      ourCmdIDToActionName[VSStd2KCmdID.ECMD_CANCEL] = "Escape";
      // Collected before the VSStd97 map is filled, so VSStd2K names come first in the list.
      foreach (var actionName in ourCmdIDToActionName.Values)
        ourActionIDs.Add(actionName);
      FillCommandsFromEnum<VSStd97CmdID>(ourVSStd97CmdIDToActionName);
      foreach (var actionName in ourVSStd97CmdIDToActionName.Values)
        ourActionIDs.Add(actionName);
    }

    /// <summary>
    /// Maps only fields that carry TextControlActionAttribute, taking the first such attribute;
    /// GetValue(null) reads the field's static value. If two mapped fields share one numeric value,
    /// the later one overwrites the earlier entry.
    /// </summary>
    private static void FillCommandsFromEnum<T>(Dictionary<T, string> map)
    {
      var fieldInfos = typeof (T).GetFields();
      foreach (var fieldInfo in fieldInfos)
      {
        var attributes = fieldInfo.GetCustomAttributes(typeof (TextControlActionAttribute), false);
        if (attributes.Length > 0)
        {
          var attribute = (TextControlActionAttribute) attributes[0];
          var actionName = attribute.TextControlActionName;
          var id = (T) fieldInfo.GetValue(null);
          map[id] = "TextControl." + actionName;
        }
      }
    }

    /// <summary>
    /// True only for TYPECHAR in the VSStd2K group; the same numeric ID in another group does not
    /// count.
    /// </summary>
    public static bool IsTyping(CommandID cmdid)
    {
      return cmdid.Guid == VsConstants.VSStd2K && cmdid.ID == (int)VSStd2KCmdID.TYPECHAR;
    }

    public static ICollection<string> GetActionIDs()
    {
      return ourActionIDs.AsReadOnly();
    }

    public static bool IsEnter(CommandID commandid)
    {
      return commandid.Guid == VsConstants.VSStd2K && commandid.ID == (int)VSStd2KCmdID.RETURN;
    }

    /// <summary>
    /// Checks the GUID before the ID, because one number means different commands in different
    /// groups. Casting an unmapped int to the enum still succeeds, so TryGetValue simply fails. Any
    /// other group, or an ID with no entry, yields null.
    /// </summary>
    public static string GetActionID(CommandID commandid)
    {
      string actionID;
      if (commandid.Guid == VsConstants.VSStd2K)
      {
        if (ourCmdIDToActionName.TryGetValue((VSStd2KCmdID) commandid.ID, out actionID))
          return actionID;
      }

      if (commandid.Guid == VsConstants.GUID_VSStandardCommandSet97)
      {
        if (ourVSStd97CmdIDToActionName.TryGetValue((VSStd97CmdID) commandid.ID, out actionID))
          return actionID;
      }

      return null;
    }
  }
}

namespace JetBrains.VsIntegration.TextControl
{
  /// <summary>
  /// Creates the IDisposable that brackets a text-control edit as one undo step.
  /// </summary>
  [ShellComponent]
  public class VsTextControlChangeUnitFactory : TextControlChangeUnitFactory
  {
    /// <summary>
    /// Lazy, so the linked-undo manager is resolved only when a linked unit is first opened or
    /// closed.
    /// </summary>
    private readonly JetBrains.Util.Lazy.Lazy<IVsLinkedUndoTransactionManager> myVsLinkedUndoTransactionManager;
    private readonly ICommandProcessor myCommandProcessor;
    private readonly IVsOleUndoManagerProvider myVsOleUndoManagerProvider;
    private readonly IThreading myThreading;

    public VsTextControlChangeUnitFactory(JetBrains.Util.Lazy.Lazy<IVsLinkedUndoTransactionManager> vsLinkedUndoTransactionManager, ICommandProcessor commandProcessor, IVsOleUndoManagerProvider vsOleUndoManagerProvider, IThreading threading)
    {
      myVsLinkedUndoTransactionManager = vsLinkedUndoTransactionManager;
      myCommandProcessor = commandProcessor;
      myVsOleUndoManagerProvider = vsOleUndoManagerProvider;
      myThreading = threading;
    }

    public override IDisposable CreateChangeUnit(ITextControl textControl, string changeName,
      TransactionKind kind, Action finishAction)
    {
      // Callers must not open a unit from inside an undo or redo; this throws instead.
      if (myCommandProcessor.IsUndoInProgress || myCommandProcessor.IsRedoInProgress)
        throw new InvalidOperationException("Cannot create an undo unit when undo/redo is in progress");
      // A document with an OLE undo manager gets a grouping unit; otherwise a linked-undo unit is
      // used. In both branches, a non-null finishAction runs after the unit exists and before it
      // is returned.
      var oleUndoManager = IDocumentEx.TryGetOleUndoManager(textControl.Document, myVsOleUndoManagerProvider);
      if (oleUndoManager != null)
      {
        var result = new GroupingChangeUnit(oleUndoManager, changeName, myCommandProcessor);
        if (finishAction != null) finishAction();
        return result;
      }
      else
      {
        var result = new LinkedUndoChangeUnit(changeName, kind, myVsLinkedUndoTransactionManager, myThreading);
        // Unlike the grouping branch, the linked unit must be opened explicitly; its Dispose later
        // closes it.
        result.Open();
        if (finishAction != null) finishAction();
        return result;
      }
    }

    /// <summary>
    /// Frontend for IVsLinkedUndoTransactionManager.
    /// </summary>
    private class LinkedUndoChangeUnit : IDisposable
    {
      private readonly string myDescription;
      private readonly TransactionKind myTransactionKind;
      private readonly JetBrains.Util.Lazy.Lazy<IVsLinkedUndoTransactionManager> myTransactionManager;
      /// <summary>
      /// Keeps a second Dispose call from queuing a second CloseLinkedUndo.
      /// </summary>
      private bool myDisposed;
      private readonly IThreading myThreading;

      public LinkedUndoChangeUnit(string description, TransactionKind kind, JetBrains.Util.Lazy.Lazy<IVsLinkedUndoTransactionManager> vsLinkedUndoTransactionManager, IThreading threading)
      {
        myDescription = description;
        myTransactionKind = kind;
        myTransactionManager = vsLinkedUndoTransactionManager;
        myThreading = threading;
      }

      public void Open()
      {
        myTransactionManager.Value.OpenLinkedUndo(GetTransactionFlags(), myDescription);
      }

      /// <summary>
      /// Opening happens synchronously, but closing is queued through IThreading, so the linked
      /// undo stays open until the queued work runs. The flag is set immediately, so repeated calls
      /// before then do nothing.
      /// </summary>
      public void Dispose()
      {
        if (myDisposed) return;

        myThreading.Queue(
          "Queued dispose of TC update cookie", () => myTransactionManager.Value.CloseLinkedUndo());
        myDisposed = true;
      }

      /// <summary>
      /// Turns the kind into the flags argument of OpenLinkedUndo: Strict gives 1, Global gives 2,
      /// and any other kind gives 0.
      /// </summary>
      private uint GetTransactionFlags()
      {
        switch (myTransactionKind)
        {
          case TransactionKind.Strict:
            return 1;
          case TransactionKind.Global:
            return 2;
          default:
            return 0;
        }
      }
    }
  }
}

namespace JetBrains.VsIntegration.TextControl
{
  /// <summary>
  /// Abstract base for Visual Studio text controls. It ties the control's lifetimes, the OLE
  /// command filter, change-manager registration and user data to a VsDocumentCommon; views, caret
  /// and command execution come from derived classes.
  /// </summary>
  public abstract class VsTextControlCommon : ITextControl, IDisposable, IUserDataHolder, IChangeProvider
  {
    #region Fields

    /// <summary>
    /// The guarded lifetime. Terminating it runs the actions from Init_Disposes and ends
    /// DisposablesUnguarded, which is nested in it.
    /// </summary>
    [NotNull]
    public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Lifetime =
      LifetimeEx.EnsureEverTerminated_FreeThreaded(
        Lifetimes.Define(EternalLifetime.Instance, "VsTextControl.GuardedLifetime"), "VsTextControl.GuardedLifetime");

    /// <summary>
    /// Terminating this alone does not end Lifetime directly; its action queues the termination of
    /// Lifetime through the shell locks.
    /// </summary>
    [NotNull]
    public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime DisposablesUnguarded =
      LifetimeEx.EnsureEverTerminated_FreeThreaded(
        Lifetimes.Define(EternalLifetime.Instance, "VsTextControl.UnguardedLifetime"), "VsTextControl.UnguardedLifetime");

    public readonly IProperty<ErrorStripeIndicatorState> ErrorStripeIndicatorState = new Property<ErrorStripeIndicatorState>("VsTextControlDevTen.ErrorStripeIndicatorState");
    public readonly IProperty<TextControlScheme> Scheme;
    public readonly ISignal<TextControlChange> FireTextControlChange = new Signal<TextControlChange>("FireTextControlChange");
    /// <summary>
    /// Made read-only with a private token in Init_Disposes, so only the unguarded termination
    /// action can set it to true.
    /// </summary>
    private readonly IProperty<bool> myIsDisposedUnguarded = new Property<bool>("IsDisposedUnguarded");
    private readonly UserDataHolder myUserDataHolder = new UserDataHolder();
    /// <summary>
    /// Stays null until Init_AfterFieldInit, and CommandFilter throws while it is null.
    /// </summary>
    [CanBeNull] private VsTextControlOleCommandTarget myCommandFilter;
    private readonly VsDocumentCommon myDocument;
    private bool myIsDisposed;

    protected readonly IShellLocks myLocks;

    private readonly TextControlTypingHandlers myTextControlTypingHandlers;
    private readonly VsCommandProcessor myVsCommandProcessor;
    private readonly VsActionManager myVsActionManager;
    private readonly ChangeManager myChangeManager;
    protected readonly DocumentChangeManager myDocumentChangeManager;
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;
    /// <summary>
    /// Built in the constructor; if the Logger.Catch block fails, it stays null and ToString
    /// returns null.
    /// </summary>
    private string myToString;

    #endregion

    [NotNull]
    public abstract IOleCommandTarget GetVsTextViewOleCommandTarget();

    public abstract void PushOleCommandFilter(
      [NotNull] Lifetime lifetime, [NotNull] IOleCommandTarget filter, [NotNull] out IOleCommandTarget callnext);

    [Guard(Rgc.Invariant)]
    public abstract void SyncToVsGuarded();

    #region Constructor

    protected VsTextControlCommon(
      [NotNull] VsDocumentCommon document, IShellLocks shellLocks,
      TextControlTypingHandlers textControlTypingHandlers, VsCommandProcessor vsCommandProcessor, VsActionManager vsActionManager,
      ChangeManager changeManager, DocumentChangeManager documentChangeManager, VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
      DefaultTextControlSchemeManager defaultTextControlSchemeManager)
    {
      if (document == null)
        throw new ArgumentNullException("document");

      myDocument = document;
      myLocks = shellLocks;
      myLocks.LogAssertGuarded();
      myTextControlTypingHandlers = textControlTypingHandlers;
      myVsCommandProcessor = vsCommandProcessor;
      myVsActionManager = vsActionManager;
      myChangeManager = changeManager;
      myDocumentChangeManager = documentChangeManager;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      Scheme = new Property<TextControlScheme>("VsTextControlDevTen.Scheme", defaultTextControlSchemeManager.GetScheme());

      // Holding the read lock covers the Moniker read and both init steps. Init_ChangeManager runs
      // second, so its registrations on Lifetime are torn down before BeforeDispose fires.
      using (myLocks.UsingReadLock())
      {
        // A failure here is logged and swallowed. A moniker that parses as a file path is
        // shortened to its file name, so "a.cs" gives "VsTextControl(a.cs)/" plus four random
        // characters; any other moniker is used whole.
        Logger.Catch(() =>
          {
            string name = Document.Moniker;
            FileSystemPath path = FileSystemPath.TryParse(name);
            if (!path.IsEmpty)
              name = path.Name;
            myToString = string.Format("VsTextControl({0})/{1}", name, StringUtil.GenerateRandomName(4));
          });

        Init_Disposes();
        Init_ChangeManager();
      }
    }

    #endregion

    #region CommandIDs

    public VsTextControlOleCommandTarget CommandFilter { get {
      var result = myCommandFilter;
      if (result == null)
        throw new InvalidOperationException(string.Format("The command filter is not available yet. The object has not been fully constructed."));
      return result;
    } }

    #endregion

    #region Properties

    public IShellLocks Locks { get { return myLocks; } }

    /// <summary>
    /// Turns false as soon as DisposablesUnguarded terminates, which can be earlier than the end of
    /// the guarded Lifetime, since that end is queued.
    /// </summary>
    public virtual bool IsVsAlive { get { return !myIsDisposedUnguarded.Value; } }

    public bool IsVsDead { get { return !IsVsAlive; } }

    #endregion

    #region Life-cycle Management

    [Guard(Rgc.Invariant)]
    public void SyncToVsUnguarded()
    {
      // Returns without effect once the unguarded side is gone. Otherwise SyncToVsGuarded is
      // handed to the unguarded callbacks under the key "OnVsSelectionChanged", bound to
      // DisposablesUnguarded, where it may run now, be queued, or merge with a pending call.
      if (IsVsDead) return;

      myVsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(DisposablesUnguarded, "OnVsSelectionChanged", SyncToVsGuarded);
    }

    /// <summary>
    /// Derived classes must run this before CommandFilter is used. SyncToVsGuarded is advised on
    /// each action update for as long as Lifetime lasts, while the command filter is bound to
    /// DisposablesUnguarded.
    /// </summary>
    protected virtual void Init_AfterFieldInit()
    {
      myVsActionManager.BeforeActionsUpdated.Advise(Lifetime, SyncToVsGuarded);
      myCommandFilter = new VsTextControlOleCommandTarget(
        DisposablesUnguarded, this, myTextControlTypingHandlers, myVsCommandProcessor, myLocks, myVsActionManager);
    }

    private void Init_ChangeManager()
    {
      // Registers this control as a change provider that depends on the document change manager,
      // both for the guarded Lifetime; IChangeProvider.Execute then forwards to the abstract
      // Execute.
      myChangeManager.RegisterChangeProvider(Lifetime, this);
      myChangeManager.AddDependency(Lifetime, this, myDocumentChangeManager);

      // Each published change is fired only if it is not empty.
      FireTextControlChange.Advise(Lifetime, change => change.FireIfNotEmpty());
    }

    private void Init_Disposes()
    {
      // Lifetime actions run in reverse order when Lifetime terminates: BeforeDispose fires and
      // then myIsDisposed is set, so the event handlers still see IsDisposed as false.
      Lifetime.AddAction(() => myIsDisposed = true);
      Lifetime.AddAction(() => BeforeDispose(this, new EventArgs<ITextControl>(this)));

      // Nesting means that terminating Lifetime also terminates DisposablesUnguarded.
      Lifetime.Add(DisposablesUnguarded);
      // The end of Lifetime goes through ExecuteOrQueue, so the guarded teardown runs through the
      // shell locks rather than inline in the unguarded termination.
      DisposablesUnguarded.AddAction(() => myLocks.ExecuteOrQueue("DisposeGuardedByUnguarded", () =>
      {
        Lifetime.Terminate();
      }));

      // Only holders of this token can change the property, which keeps IsVsAlive from being
      // flipped anywhere else.
      var readonlyIDU = new ReadonlyToken("VsTextControlCommon IsDisposedUnguarded");
      myIsDisposedUnguarded.EnsureReadonly(readonlyIDU);
      DisposablesUnguarded.AddAction(() => myIsDisposedUnguarded.SetValue(true, readonlyIDU));
    }

    #endregion

    #region Misc.

    public override string ToString()
    {
      return myToString;
    }

    #endregion

    #region ITextControl Members

    /// <summary>
    /// Starts with an empty handler, so the termination action can invoke it with no null check.
    /// </summary>
    public event EventHandler<EventArgs<ITextControl>> BeforeDispose = delegate { };

    public void Dispose()
    {
      // Runs every Lifetime action in reverse order: BeforeDispose, then IsDisposed set, and
      // DisposablesUnguarded ends as a nested lifetime.
      Lifetime.Terminate();
    }

    public void EmulateEnter()
    {
      // Locks are released and nesting is allowed while the Visual Studio command runs, since it
      // may call back into this code.
      myLocks.AllowNestedExecutionAndReleaseLocks("EmulateEnter", EmulateEnterGuarded);
    }

    public unsafe void EmulateTyping(char c)
    {
      myLocks.AllowNestedExecutionAndReleaseLocks("EmulateTyping", () =>
      {
        // Each AddBracket pairs an acquire with a release, and disposing pd runs the releases in
        // reverse. Both VARIANTs are therefore cleared before their CoTaskMem blocks are freed,
        // including on failure.
        using (ObsoleteLifetimeAndDefinitionAtTheSameTime pd = Lifetimes.Define(EternalLifetime.Instance, null))
        {
          Guid guid = VsConstants.VSStd2K;
          const uint nCmdId = (uint) VSStd2KCmdID.TYPECHAR;

          nint vIn = IntPtr.Zero;
          pd.AddBracket(() => vIn = Marshal.AllocCoTaskMem(WinDef.SizeOfVariant), () => Marshal.FreeCoTaskMem(vIn));
          pd.AddBracket(() => Marshal.GetNativeVariantForObject(c, vIn), () => OleAut32Dll.VariantClear((void*) vIn));

          nint vOut = IntPtr.Zero;
          pd.AddBracket(() => vOut = Marshal.AllocCoTaskMem(WinDef.SizeOfVariant), () => Marshal.FreeCoTaskMem(vOut));
          pd.AddBracket(() => OleAut32Dll.VariantInit((void*) vOut), () => OleAut32Dll.VariantClear((void*) vOut));

          // A failing HRESULT from the TYPECHAR command raises an assertion with this message.
          HResultsEx.AssertSucceeded(GetVsTextViewOleCommandTarget().Exec(ref guid, nCmdId, 0, vIn, vOut), "The command failed to execute.");
        }
      });
    }

    private void EmulateEnterGuarded()
    {
      // Unlike EmulateTyping, the HRESULT is ignored, and only SEHException is caught and logged
      // silently.
      try
      {
        Guid guid = VsConstants.VSStd2K;
        GetVsTextViewOleCommandTarget().Exec(ref guid, (uint) VSStd2KCmdID.RETURN, 0, IntPtr.Zero, IntPtr.Zero);
      }
      catch (SEHException ex)
      {
        Logger.LogExceptionSilently(ex);
      }
    }

    /// <summary>
    /// Throws on a null description. When the unguarded side is dead or the view has no compound
    /// action, the returned Disposable.Empty does nothing; otherwise the compound action opens now
    /// and closes on dispose.
    /// </summary>
    public virtual IDisposable GetUpdateCookie([NotNull] string description)
    {
      if (description == null)
        throw new ArgumentNullException("description");

      if (IsVsDead)
        return Disposable.Empty;

      var vscompound = GetVsTextViewCompoundAction();
      if (vscompound != null)
        return Disposable.CreateBracket_FinalizableSingleThreaded("IVsCompoundAction",
          () => vscompound.OpenCompoundAction(description),
          () => vscompound.CloseCompoundAction());

      return Disposable.Empty;
    }

    public virtual bool IsPositionInTextView(ITextControlPos position)
    {
      if (position == null)
        throw new ArgumentNullException("position");

      // Round-trips the position through text-view line/column coordinates; if the result differs
      // from the original document coordinates, the position is reported as not in the view.
      DocumentCoords docBefore = position.ToDocLineColumn();

      // Go through textbuffer line/column
      var txtBeforeLC = position.ToTextControlLineColumn();
      var txtAfterLC = Coords.FromTextControlLineColumn(txtBeforeLC);

      DocumentCoords docAfter = txtAfterLC.ToDocLineColumn();
      return docAfter == docBefore;
    }


    #region Typing handling

    [CanBeNull]
    protected abstract IVsCompoundAction GetVsTextViewCompoundAction();

    public abstract void FillVirtualSpaceUntilCaret();

    #region Change handling

    /// <summary>
    /// Forwards the change manager's call to the protected abstract Execute that derived classes
    /// implement.
    /// </summary>
    object IChangeProvider.Execute(IChangeMap changeMap)
    {
      return Execute(changeMap);
    }

    protected abstract object Execute(IChangeMap changeMap);

    #endregion

    #endregion


    #region IUserDataHolder Members

    /// <summary>
    /// User data is stored in a private UserDataHolder, separate from the document's data.
    /// </summary>
    T IUserDataHolder.GetData<T>(Key<T> key)
    {
      return myUserDataHolder.GetData(key);
    }

    IEnumerable<KeyValuePair<object, object>> IUserDataHolder.EnumerateData()
    {
      return myUserDataHolder.EnumerateData();
    }

    void IUserDataHolder.PutData<T>(Key<T> key, T val)
    {
      myUserDataHolder.PutData(key, val);
    }

    #endregion

    public abstract ITextControlCaret Caret { get; }
    public abstract ITextControlCoords Coords { get; }
    public abstract ITextControlScrolling Scrolling { get; }
    public abstract ITextControlSelection Selection { get; }
    public abstract ITextControlWindow Window { get; }

    public IDocument Document
    {
      get { return myDocument; }
    }

    public bool IsDisposed
    {
      get { return myIsDisposed; }
    }

    /// <summary>
    /// Exposes the guarded Lifetime, not DisposablesUnguarded.
    /// </summary>
    Lifetime ITextControl.Lifetime
    {
      get { return Lifetime; }
    }

    ErrorStripeIndicatorState ITextControl.ErrorStripeIndicatorState
    {
      get { return ErrorStripeIndicatorState.Value; }
      set { ErrorStripeIndicatorState.Value = value; }
    }

    TextControlScheme ITextControl.Scheme
    {
      get { return Scheme.Value; }
      set { Scheme.Value = value; }
    }

    #endregion

    #region Private Properties

    /// <summary>
    /// Subscribes for the eternal lifetime. Each non-null text control placed in the frame's bag
    /// adds the frame to the lifetime of that value, so the frame is bound to how long that control
    /// stays in the property.
    /// </summary>
    public static void AttachWindowFrameLifetimeToTextControl(WindowFrame frame)
    {
      frame.Bag.GetOrCreateProperty<ITextControl>(TextControlManager.TextControlInWindowFrame, null, true)
        .ForEachValue_NotNull(EternalLifetime.Instance, (ltc, tc) => ltc.Add(frame));
    }
    #endregion
  }
}
namespace JetBrains.VsIntegration.TextControl
{
  /// <summary>
  /// Creates shell text controls as VsCodeEditorControl instances built from the document and
  /// window frame; everything else is inherited from TextControlCreator.
  /// </summary>
  [ShellComponent]
  public class VsTextControlCreatorCommon : TextControlCreator
  {
    public VsTextControlCreatorCommon(Lifetime lifetime, IComponentContainer componentContainer, StandaloneTextControlSwitchingGraphicsProvider switchingGraphicsProvider, IShellLocks invocator, DefaultTextControlSchemeManager defaultTextControlSchemeManager, RunningTextControls runningTextControls)
      : base(lifetime, componentContainer, switchingGraphicsProvider, invocator, defaultTextControlSchemeManager, runningTextControls)
    {
    }

    public override IWinFormTextControl CreateShellTextControl(IDocument document, WindowFrame frame)
    {
      return CreateTextControl<VsCodeEditorControl>(new CreateVsCodeEditorParams(document, frame));
    }
  }
}
