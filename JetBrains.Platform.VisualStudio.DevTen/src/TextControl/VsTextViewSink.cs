/*
 * Collects every interactive WPF text view with text content into one static set as the editor
 * creates it. MEF creates one shared listener. Each view is added under its own lifetime, which
 * the view's Closed event terminates. The set is bound to its creating thread and is read-only to
 * any code that lacks the private token.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.TextControl;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
    [ContentType("text")]
    [Export(typeof(IWpfTextViewCreationListener))]
    [TextViewRole(PredefinedTextViewRoles.Interactive)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [UsedImplicitly]
    public class VsTextViewSink : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Only code holding the BeforeFieldInit token can add to this set; everyone else can only
        /// read it.
        /// </summary>
        internal static readonly ICollectionEvents<IWpfTextView> VsTextViewsUnugarded =
        new CollectionEvents<IWpfTextView>("VsTextViewSink.VsTextViewsUnugarded", new JetHashSet<IWpfTextView>(), true)
        .EnsureThisThread()
        .EnsureReadonly(BeforeFieldInit.myReadonly);

        public VsTextViewSink()
        {
            // With tracing on, the constructor logs every change to the set for the eternal
            // lifetime.
            if (TextControlManager.OptionTrace)
                VsTextViewsUnugarded.LogChanges(EternalLifetime.Instance, this);
        }

        void IWpfTextViewCreationListener.TextViewCreated(IWpfTextView textView)
        {
            Lifetimes.Define
            (
                EternalLifetime.Instance, null,
                (lifetimeDef, lifetime) =>
                {
                    textView.Closed += delegate { lifetimeDef.Terminate(); };

                    VsTextViewsUnugarded.Add(lifetime, textView, BeforeFieldInit.myReadonly);
                },
                null
            );
        }

        /// <summary>
        /// Holds the write token shared by the set's field initializer and TextViewCreated.
        /// </summary>
        private static class BeforeFieldInit
        {
            internal static readonly StandardPreconditions.ReadonlyToken myReadonly =
                new StandardPreconditions.ReadonlyToken("VsTextViewSink");
        }
    }
}
