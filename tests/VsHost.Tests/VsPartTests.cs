/*
 * Tests pieces of the IDE integration without a running IDE: a document handler's read-only
 * tracking and its marker query, the build action chosen from an item type, and the text control's
 * dispose order. Test doubles such as Buffer and Locks sit behind Service proxies and answer from
 * plain fields. Each object under test is made by Bare with no constructor run. Set then writes
 * only the fields that test's code path reads, and Call runs the private init method before the
 * action under test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.Threading;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.TextControl;
using JetBrains.VsIntegration.Whidbey.DocumentModel;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VisualStudioHost;
using Xunit;
using BUFFERSTATEFLAGS = JetBrains.VsIntegration.Interop.Declarations.TextManager.BUFFERSTATEFLAGS;
using ShimTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;

namespace VsHost.Tests
{
  /// <summary>
  /// Parts of the platform's IDE side on their own: the editor's services are the stand-in IDE's proxies (Service),
  /// answered by plain objects; an object whose constructor needs the whole IDE is made bare, with only the fields
  /// the code under test reads.
  /// </summary>
  public class VsPartTests
  {
    /// <summary>
    /// The editor's text buffer: empty, its state flags and the types of its markers.
    /// </summary>
    public sealed class Buffer
    {
      /// <summary>
      /// State flags the proxy reports and stores; a test writes BSF_USER_READONLY here directly to
      /// act as another party making the buffer read-only.
      /// </summary>
      public uint Flags;
      /// <summary>
      /// Types of the buffer's markers; only the count per type is visible, since EnumMarkers
      /// ignores position, length and flags.
      /// </summary>
      public readonly List<MARKERTYPE> Markers = new List<MARKERTYPE>();

      public int GetSize(out int piLength) { piLength = 0; return 0; }
      public int GetStateFlags(out uint pdwReadOnlyFlags) { pdwReadOnlyFlags = Flags; return 0; }
      public int SetStateFlags(uint dwReadOnlyFlags) { Flags = dwReadOnlyFlags; return 0; }

      public int EnumMarkers(int iPos, int iLen, int iMarkerType, uint dwFlags, out IVsEnumStreamMarkers ppEnum)
      {
        // Counts only markers of the asked type: with SYNTAXERROR and READONLY listed, asking for
        // MARKER_READONLY gives a count of 1.
        ppEnum = new MarkerCount(Markers.Count(type => (int) type == iMarkerType));
        return 0;
      }

      /// <summary>
      /// Puts this object behind a proxy offering both IVsTextStream and IVsTextBuffer, and wraps
      /// that proxy in the shim type the handler's fields hold.
      /// </summary>
      public ShimTextBuffer Shim()
      {
        return new ShimTextBuffer((Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer)
          new Service("text buffer", this, typeof(IVsTextStream), typeof(Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer)).GetTransparentProxy());
      }
    }

    /// <summary>
    /// An enumeration that knows only its count: Next returns 1 (S_FALSE) with no marker, so a
    /// caller learns the number from GetCount alone.
    /// </summary>
    private sealed class MarkerCount : IVsEnumStreamMarkers
    {
      private readonly int myCount;
      public MarkerCount(int count) { myCount = count; }
      public int Reset() { return 0; }
      public int Next(out IVsTextStreamMarker ppRetval) { ppRetval = null; return 1; }
      public int GetCount(out int pcMarkers) { pcMarkers = myCount; return 0; }
    }

    public sealed class Locks
    {
      public ReentrancyGuard ReentrancyGuard { get { return ReentrancyGuard.Current; } }
    }

    /// <summary>
    /// Concrete subclass of the abstract base, used only for its dispose path; the test makes it
    /// with Bare, so this constructor does not run, and members the test does not reach throw or do
    /// nothing.
    /// </summary>
    private sealed class TextControl : VsTextControlCommon
    {
      private TextControl() : base(null, null, null, null, null, null, null, null, null) { }
      public override IOleCommandTarget GetVsTextViewOleCommandTarget() { throw new NotSupportedException(); }
      public override void PushOleCommandFilter(Lifetime lifetime, IOleCommandTarget filter, out IOleCommandTarget callnext) { throw new NotSupportedException(); }
      public override void SyncToVsGuarded() { }
      protected override IVsCompoundAction GetVsTextViewCompoundAction() { return null; }
      public override void FillVirtualSpaceUntilCaret() { }
      protected override object Execute(IChangeMap changeMap) { return null; }
      public override ITextControlCaret Caret { get { throw new NotSupportedException(); } }
      public override ITextControlCoords Coords { get { throw new NotSupportedException(); } }
      public override ITextControlScrolling Scrolling { get { throw new NotSupportedException(); } }
      public override ITextControlSelection Selection { get { throw new NotSupportedException(); } }
      public override ITextControlWindow Window { get { throw new NotSupportedException(); } }
    }

    private static T Bare<T>()
    {
      // No constructor runs, so every field stays null, zero or false until Set fills it.
      return (T) FormatterServices.GetUninitializedObject(typeof(T));
    }

    private static void Set(object target, string field, object value)
    {
      // Walks up from the runtime type because GetField does not return private fields declared on
      // a base class; the field must exist somewhere in the chain.
      for (var type = target.GetType(); ; type = type.BaseType)
      {
        var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (info == null) continue;
        info.SetValue(target, value);
        return;
      }
    }

    private static void Call(object target, Type type, string method, params object[] args)
    {
      // The declaring type is passed in because a base class's private methods are not found
      // through a derived type; an exception from the method comes back wrapped in
      // TargetInvocationException.
      type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }

    private static ObsoleteLifetimeAndDefinitionAtTheSameTime NewLifetime()
    {
      // A fresh definition nested in the eternal lifetime, wrapped in the type that serves as both
      // the lifetime and its definition.
      return new ObsoleteLifetimeAndDefinitionAtTheSameTime(Lifetimes.Define(EternalLifetime.Instance));
    }

    [Fact]
    public void ReadOnlyFlagOfAnotherPartyOutlastsOurOwnReadOnlyLock()
    {
      var buffer = new Buffer();
      var fileChange = new Service("file change", new object(), typeof(IVsFileChangeEx));
      var userLocks = new CollectionEvents<object>("user locks");
      var handler = Bare<VsDocumentOperationsHandlerWhidbey>();
      Set(handler, "Disposables", NewLifetime());
      Set(handler, "UserReadOnlyLocks", new Property<ICollectionEvents<object>>("User Read Only Locks", userLocks));
      // After this call the test expects exactly one sink on the file-change proxy, and it
      // delivers the file change below through that sink.
      Call(handler, typeof(VsDocumentOperationsHandlerWhidbey), "Init_ReadOnlyBuffer", buffer.Shim(), fileChange.GetTransparentProxy());
      // another party makes the buffer read-only, and the file change comes in
      buffer.Flags = (uint) BUFFERSTATEFLAGS.BSF_USER_READONLY;
      ((IVsFileChangeEvents) fileChange.Sinks.Values.Single()).FilesChanged(1, new[] {"a.cs"}, new uint[] {1});
      // a read-only lock of our own is taken and let go: the buffer stays read-only
      var ours = new object();
      userLocks.Add(ours);
      userLocks.Remove(ours);
      // Only the user read-only bit is compared, so other bits in the flags do not affect the
      // result.
      Assert.Equal((uint) BUFFERSTATEFLAGS.BSF_USER_READONLY, buffer.Flags & (uint) BUFFERSTATEFLAGS.BSF_USER_READONLY);
    }

    [Fact]
    public void ReadOnlyRegionsAreTheBuffersReadOnlyMarkers()
    {
      var buffer = new Buffer();
      var handler = Bare<VsDocumentOperationsHandlerWhidbey>();
      Set(handler, "myVsTextStream", buffer.Shim());
      // a syntax error is no read-only region, a protected region is
      buffer.Markers.Add(MARKERTYPE.MARKER_SYNTAXERROR);
      // Only a syntax-error marker is present, so EnumMarkers for MARKER_READONLY counts 0 and the
      // result is false; after the next marker the count is 1.
      Assert.False(((IDocumentOperationsHandlerWhidbey) handler).ContainsReadOnlyRegions());
      buffer.Markers.Add(MARKERTYPE.MARKER_READONLY);
      Assert.True(((IDocumentOperationsHandlerWhidbey) handler).ContainsReadOnlyRegions());
    }

    [Fact]
    public void ItemTypeGivesTheBuildActionOfAnItemWhoseEnumBuildActionIsNone()
    {
      // GetBuildAction is a private static helper taking the item's enum build action and its item
      // type.
      var getBuildAction = typeof(ProjectModelPropertiesBuilder).GetMethod("GetBuildAction", BindingFlags.Static | BindingFlags.NonPublic);
      // Every case passes prjBuildActionNone, so the result depends on the item type string alone.
      Func<string, object> buildAction = itemType => getBuildAction.Invoke(null, new object[] {VSLangProj.prjBuildAction.prjBuildActionNone, itemType});
      Assert.Equal(BuildAction.XAML_PAGE, buildAction("Page"));
      Assert.Equal(BuildAction.XAML_RESOURCE, buildAction("Resource"));
      Assert.Equal(BuildAction.XAML_APPLICATION_DEFINITION, buildAction("ApplicationDefinition"));
      Assert.Equal(BuildAction.APPX_MANIFEST, buildAction("AppxManifest"));
      Assert.Equal(BuildAction.NONE, buildAction("None"));
    }

    [Fact]
    public void TextControlIsNotYetDisposedWhileItsBeforeDisposeRuns()
    {
      var control = Bare<TextControl>();
      Set(control, "Lifetime", NewLifetime());
      Set(control, "DisposablesUnguarded", NewLifetime());
      Set(control, "myIsDisposedUnguarded", new Property<bool>("IsDisposedUnguarded"));
      Set(control, "myLocks", new Service("shell locks", new Locks(), typeof(IShellLocks)).GetTransparentProxy());
      // Called through the declaring base type, after the fields it uses have been set above.
      Call(control, typeof(VsTextControlCommon), "Init_Disposes");
      // Stays null until the handler runs, so Assert.Equal(false, ...) also fails if BeforeDispose
      // never fired.
      bool? disposedThen = null;
      control.BeforeDispose += (sender, args) => disposedThen = control.IsDisposed;
      control.Dispose();
      Assert.Equal(false, disposedThen);
      Assert.True(control.IsDisposed);
    }
  }
}
