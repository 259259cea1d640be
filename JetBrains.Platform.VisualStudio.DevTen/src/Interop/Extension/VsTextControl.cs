using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.VsIntegration.Interop.Extension;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.IncrementalSearch;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Projection;

namespace JetBrains.VsIntegration.DevTen.Interop.Extension
{
    using Shim = JetBrains.VsIntegration.Interop.Shim;

    /// <summary> Extension methods <see cref="IWpfTextView" />. </summary>
    public static class IWpfTextViewEx
    {
        /// <summary>
        /// Shorthand for the span overload with an empty span at the given point, so folds around
        /// the point are expanded.
        /// </summary>
        public static void EnsureOutliningExpanded([NotNull] this IWpfTextView view, SnapshotPoint pos, [NotNull] IOutliningManagerService outliningManagerService)
        {
            view.EnsureOutliningExpanded(new SnapshotSpan(pos, 0), outliningManagerService);
        }

        public static void EnsureOutliningExpanded([NotNull] this IWpfTextView view, SnapshotSpan span, [NotNull] IOutliningManagerService outliningManagerService)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            if (outliningManagerService == null)
                throw new ArgumentNullException("outliningManagerService");

            // A view may have no outlining manager, in which case there is nothing to expand and
            // the call is a no-op.
            IOutliningManager manager = outliningManagerService.GetOutliningManager(view);
            if (manager == null)
                return;

            // Each collapsible's extent is mapped into the caller's snapshot so both sides of the
            // comparison use the same text version.
            manager.ExpandAll(span, collapsible => {
                                        SnapshotSpan found = collapsible.Extent.GetSpan(span.Snapshot);
                                        // OverlapsWith is false for an empty span, so an empty
                                        // span counts only when it lies strictly inside the
                                        // region. A caret exactly on either boundary does not
                                        // expand it. For example, a point at 10 expands a region
                                        // 5..20 but not one starting at 10.
                                        return found.OverlapsWith(span) || (span.IsEmpty && span.Start > found.Start && span.End < found.End);
                                    });
        }

        /// <summary> Get the <see cref="IEditorOperations" /> off an <see cref="IWpfTextView" />. </summary>
        /// <param name="view"> The WPF text view containing the editor operations. </param>
        /// <param name="editorOperationsFactoryService"> The MEF editor ops factory service able to yield <see cref="IEditorOperations" /> based on <see cref="IWpfTextView" />. </param>
        [NotNull]
        public static IEditorOperations GetEditorOperations([NotNull] this IWpfTextView view, [NotNull] IEditorOperationsFactoryService editorOperationsFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            if (editorOperationsFactoryService == null)
                throw new ArgumentNullException("editorOperationsFactoryService");

            // Throws rather than returning null, which matches the NotNull contract on the result.
            var ops = editorOperationsFactoryService.GetEditorOperations(view);
            if (ops == null)
                throw new InvalidOperationException(string.Format("The editor operations are unavailable."));
            return ops;
        }

        /// <summary> Get the underlying WPF <see cref="IWpfTextView" />. </summary>
        /// <seealso cref="TryGetITextView" />
        [NotNull]
        public static IWpfTextView GetITextView([NotNull] this Shim.TextManager.IVsTextView vsView, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (vsEditorAdaptersFactoryService == null)
                throw new ArgumentNullException("vsEditorAdaptersFactoryService");

            // The null check on vsView is done through the shim, so no ArgumentNullException is
            // thrown for it here.
            vsView.AssertNotNull();

            var wpfView = vsEditorAdaptersFactoryService.GetWpfTextView(vsView.RawNotNull);
            if (wpfView == null)
                throw new InvalidOperationException(string.Format("There is no WPF Text View available for this VS Text View."));

            return wpfView;
        }

        /// <summary> Get the VS text view for this WPF text view. </summary>
        /// <param name="view"> The main WPF Text view. </param>
        /// <param name="vsEditorAdaptersFactoryService"> The VS editor adapters factory service. </param>
        [NotNull]
        public static Shim.TextManager.IVsTextView GetIVsTextView([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            if (vsEditorAdaptersFactoryService == null)
                throw new ArgumentNullException("vsEditorAdaptersFactoryService");

            var ivsTextView = vsEditorAdaptersFactoryService.GetViewAdapter(view);
            if (ivsTextView == null)
                throw new InvalidOperationException(string.Format("There is no VS Text View available for this WPF Text View."));

            // The raw COM view is wrapped in the shim type, so callers reach it only through Raw
            // or RawNotNull.
            return new Shim.TextManager.IVsTextView(ivsTextView);
        }

        /// <summary> Try get the VS text view for this WPF text view. </summary>
        /// <param name="view"> The main WPF Text View. </param>
        /// <param name="vsEditorAdaptersFactoryService"> The VS editor adapters factory service. </param>
        [CanBeNull]
        public static Shim.TextManager.IVsTextView TryGetIVsTextView([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            if (vsEditorAdaptersFactoryService == null)
                throw new ArgumentNullException("vsEditorAdaptersFactoryService");

            var vsTextView = vsEditorAdaptersFactoryService.GetViewAdapter(view);
            // Returns the shim's Null value rather than a C# null, so callers test the wrapper,
            // not the reference.
            return vsTextView != null ? new Shim.TextManager.IVsTextView(vsTextView) : Shim.TextManager.IVsTextView.Null;
        }

        /// <summary> Get the <see cref="Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget" /> of the VS text view for this text view. </summary>
        /// <param name="view"> The main WPF Text view. </param>
        [NotNull]
        public static Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget GetOleCommandTarget([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            if (vsEditorAdaptersFactoryService == null)
                throw new ArgumentNullException("vsEditorAdaptersFactoryService");

            // The VS text view object is cast directly to the OLE command target interface. If the
            // object does not implement it, an InvalidCastException is thrown.
            return (Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget)view.GetIVsTextView(vsEditorAdaptersFactoryService).RawNotNull;
        }

        /// <summary> Get the <see cref="IServiceProvider" /> off an <see cref="IWpfTextView" />. </summary>
        /// <param name="view"> The WPF text view containing the service provider. </param>
        /// <param name="vsEditorAdaptersFactoryService"> The VS editor adapters factory service able to yield the IVsTextView that serves as the service provider. </param>
        [NotNull]
        public static IServiceProvider GetServiceProvider([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            if (vsEditorAdaptersFactoryService == null)
                throw new ArgumentNullException("vsEditorAdaptersFactoryService");

            // The VS text view itself serves as the service provider. Unlike the Try variant, this
            // is a hard cast and throws on mismatch.
            return (IServiceProvider)view.GetIVsTextView(vsEditorAdaptersFactoryService).RawNotNull;
        }

        /// <summary> Try get the <see cref="IServiceProvider" /> off an <see cref="IWpfTextView" />. </summary>
        /// <param name="view"> The WPF Text View. </param>
        /// <param name="vsEditorAdaptersFactoryService"> The VS editor adapters factory service able to yield the IVsTextView that serves as the service provider. </param>
        [CanBeNull]
        public static IServiceProvider TryGetServiceProvider([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            if (vsEditorAdaptersFactoryService == null)
                throw new ArgumentNullException("vsEditorAdaptersFactoryService");

            // Raw may be null when the shim is Null, and "as" then yields null, so this never
            // throws for a missing adapter.
            return view.TryGetIVsTextView(vsEditorAdaptersFactoryService).Raw as IServiceProvider;
        }

        /// <summary> Retrieve the <see cref="IWpfTextViewHost" /> associated with the specified text view. </summary>
        /// <param name="view"> The text view to retrieve the corresponding view host for. </param>
        /// <param name="vsEditorAdaptersFactoryService"> Editor adapters factory service to get the VS text view via the WPF view. </param>
        /// <returns> The <see cref="IWpfTextViewHost" /> instance. </returns>
        /// <exception cref="ArgumentNullException"> The view parameter is null. </exception>
        public static IWpfTextViewHost GetTextViewHost([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            // No argument checks here; the null and missing-adapter checks happen in
            // GetIVsTextView.
            return view.GetIVsTextView(vsEditorAdaptersFactoryService).GetTextViewHost();
        }

        /// <summary> Retrieve the <see cref="IWpfTextViewHost" /> associated with the specified text view. </summary>
        /// <param name="vsTextView"> The text view to retrieve the corresponding view host for. </param>
        /// <returns> The <see cref="IWpfTextViewHost" /> instance. </returns>
        public static IWpfTextViewHost GetTextViewHost([NotNull] this Shim.TextManager.IVsTextView vsTextView)
        {
            // The WPF host is reachable only through the user-data bag of the VS view, keyed by
            // the editor's well-known GUID.
            var vstextviewuserdata = vsTextView.RawNotNull as Microsoft.VisualStudio.TextManager.Interop.IVsUserData;
            if (vstextviewuserdata == null)
                throw new InvalidOperationException("Could not get the WPF Text View Host because the VS Text View does not have User Data.");

            var texthost = vstextviewuserdata.GetData<IWpfTextViewHost>(Microsoft.VisualStudio.Editor.DefGuidList.guidIWpfTextViewHost);
            if (texthost == null)
                throw new InvalidOperationException("Could not get the WPF Text View Host because the VS Text View user data bag got its entry Null.");
            return texthost;
        }

        /// <summary> Get the <see cref="Microsoft.VisualStudio.TextManager.Interop.IVsCompoundAction" /> of the VS text view for this text view. </summary>
        /// <param name="view"> The main WPF Text view. </param>
        /// <param name="vsEditorAdaptersFactoryService"> The VS editor adapters factory service. </param>
        [NotNull]
        public static Microsoft.VisualStudio.TextManager.Interop.IVsCompoundAction GetVsCompoundAction([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            // Hard cast of the VS text view to IVsCompoundAction; this throws if the object does
            // not support it.
            return (Microsoft.VisualStudio.TextManager.Interop.IVsCompoundAction)view.GetIVsTextView(vsEditorAdaptersFactoryService).RawNotNull;
        }

        /// <summary> Get the <see cref="Shim.Shell.IVsWindowFrame" /> for this text view. </summary>
        /// <param name="view"> The main WPF text view. </param>
        /// <returns> The correct <see cref="Shim.Shell.IVsWindowFrame" /> (remember that a VS diff view has 2 IWpfTextView and thus 2 window frames. This method returns the 1 window frame bound to the 1 specific <paramref name="view" />. </returns>
        [NotNull]
        public static Shim.Shell.IVsWindowFrame GetWindowFrame([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            // The frame is asked for per view, so in a diff window each of the two views yields
            // its own frame.
            var vsWindowFrame = (Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)view.GetServiceProvider(vsEditorAdaptersFactoryService).GetService(typeof(Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame));
            if (vsWindowFrame == null)
            {
                var ex = new InvalidOperationException("Could not get the VS window frame off the WPF text view.");
                throw ex;
            }
            return new Shim.Shell.IVsWindowFrame(vsWindowFrame);
        }

        /// <summary> Get the <see cref="Microsoft.VisualStudio.Platform.WindowManagement.WindowFrame" /> for this text view. </summary>
        /// <param name="view"> The main view to get the applicable window frame for. </param>
        /// <returns> The correct <see cref="Microsoft.VisualStudio.Platform.WindowManagement.WindowFrame" /> (remember that a VS diff view has 2 IWpfTextView and thus 2 window frames. This method returns the 1 window frame bound to the 1 specific <paramref name="view" />. </returns>
        [NotNull]
        public static Microsoft.VisualStudio.Platform.WindowManagement.WindowFrame GetWindowFrameDevTen([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            // Downcast to the concrete window management class; this succeeds only where the frame
            // object is that type.
            return (Microsoft.VisualStudio.Platform.WindowManagement.WindowFrame)view.GetWindowFrame(vsEditorAdaptersFactoryService).RawNotNull;
        }

        /// <summary> Return the JetBrains TextControl related to the specified VS text view. </summary>
        /// <param name="view"> The VS text view to request the JetBrains TextControl property from. </param>
        [NotNull]
        public static JetBrains.DataFlow.IProperty<JetBrains.TextControl.ITextControl> JetTextControl([NotNull] this ITextView view)
        {
            // The property is created lazily on first access and stored in the view's property
            // bag, so later calls return the same instance.
            return view.GetPropertyByType<JetBrains.DataFlow.IProperty<JetBrains.TextControl.ITextControl>>(() => new JetBrains.DataFlow.Property<JetBrains.TextControl.ITextControl>("JetTextControl"));
        }

        /// <summary> Try get the main <see cref="IWpfTextView" />. </summary>
        /// <seealso cref="GetITextView" />
        [CanBeNull]
        public static IWpfTextView TryGetITextView([NotNull] this Shim.TextManager.IVsTextView vsView, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            // No argument checks; a null result means the adapter has no WPF view.
            return vsEditorAdaptersFactoryService.GetWpfTextView(vsView.RawNotNull);
        }

        /// <summary> Try get the underlying <see cref="Shim.Shell.IVsWindowFrame" /> for this text view. </summary>
        /// <param name="view"> The view to get the window frame off. </param>
        [CanBeNull]
        public static Shim.Shell.IVsWindowFrame TryGetWindowFrame([NotNull] this IWpfTextView view, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            // The Try chain never throws for a missing adapter or service; each miss collapses to
            // the shim's Null.
            var serviceProvider = view.TryGetServiceProvider(vsEditorAdaptersFactoryService);
            if (serviceProvider == null)
                return Shim.Shell.IVsWindowFrame.Null;

            var vsWindowFrame = serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)) as Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame;
            return vsWindowFrame != null
                       ? new Shim.Shell.IVsWindowFrame(vsWindowFrame)
                       : Shim.Shell.IVsWindowFrame.Null;
        }
    }

    /// <summary> Extension methods on the <see cref="SnapshotSpan" />. </summary>
    public static class SnapshotSpanEx
    {
        /// <summary> Get if the span contains the given point snapshot span on the boundary inclusive.</summary>
        /// <param name="span">The span.</param>
        /// <param name="point">The point.</param>
        /// <returns> Yes if the <see cref="SnapshotPoint.Position"/> is between <see cref="Span.Start"/> and <see cref="Span.End"/> inclusive. </returns>
        public static bool ContainsFullyInclusive(this SnapshotSpan span, SnapshotPoint point)
        {
            // Positions from different snapshots are not comparable, so a mismatch is logged and
            // treated as not contained instead of throwing.
            if (span.Snapshot != point.Snapshot)
            {
                var ex = new InvalidOperationException("The snapshot span and point belong to diffrent snapshots.");
                JetBrains.Util.Logger.LogException(ex);
                return false;
            }

            // Both ends are inclusive, unlike Span.Contains. A span 5..10 contains point 10 here.
            return point.Position >= span.Span.Start && point.Position <= span.Span.End;
        }
    } // class SnapshotSpanEx
}
