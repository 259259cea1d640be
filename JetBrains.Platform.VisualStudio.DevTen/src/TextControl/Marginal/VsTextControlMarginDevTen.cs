/*
 * Provides an editor margin whose visual is a StackPanel that mirrors the Children list. Inserts
 * and removes in Children are applied to the panel at the same index. The constructor registers
 * the margin in the text view's property collection under a PropertyId built from its full name,
 * so code that holds only the view can retrieve it. The panel stacks across the margin's
 * orientation: a vertical margin lays its children out horizontally. The size is a fixed 50, and
 * GetTextViewMargin never returns a nested margin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.TextControl.Marginal
{
    public class VsTextControlMarginDevTen : IWpfTextViewMargin
    {
        [NotNull]
        private readonly StackPanel myContentContainer = new StackPanel {HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch};

        [NotNull]
        public readonly IWpfTextViewMargin Container;

        /// <summary>
        /// Changes to this list drive the panel through the subscriptions made in the constructor,
        /// so elements should be added here, not directly to the panel.
        /// </summary>
        [NotNull]
        public readonly ListEvents<UIElement> Children = new ListEvents<UIElement>("VsTextControlMarginDevTen.Children");

        [NotNull]
        public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance);

        [NotNull]
        public readonly IWpfTextViewHost Host;

        [NotNull]
        public readonly string MarginFullName;

        public VsTextControlMarginDevTen(
            [NotNull] string marginFullName,
            Orientation orientation,
            [NotNull] IWpfTextViewHost host,
            [NotNull] IWpfTextViewMargin container
            )
        {
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }

            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            if (marginFullName == null)
            {
                throw new ArgumentNullException("marginFullName");
            }

            Host = host;
            Container = container;
            MarginFullName = marginFullName;

            // The key is the margin's full name, so each provider's margin is found under its own
            // name.
            host.TextView.Properties.AddProperty(
                new PropertyId<VsTextControlMarginDevTen>(MarginFullName),
                this);

            // The panel is turned crosswise: a Vertical margin (left or right) stacks its children
            // horizontally, and any other orientation stacks them vertically.
            myContentContainer.Orientation = ((Orientation.Vertical == orientation) ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical);

            // Keeps the panel's order equal to the list's order by applying each add or remove at
            // the reported index.
            Children.AddRemove.Advise_Add(args => myContentContainer.Children.Insert(args.Index, args.Value));
            Children.AddRemove.Advise_Remove(args => myContentContainer.Children.RemoveAt(args.Index));
        }

        #region Implementation of IDisposable
        void IDisposable.Dispose()
        {
            Disposables.Terminate();
        }
        #endregion

        #region Implementation of ITextViewMargin

        ITextViewMargin ITextViewMargin.GetTextViewMargin(string marginName)
        {
            return null;
        }

        bool ITextViewMargin.Enabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Fixed size; it does not depend on the children.
        /// </summary>
        double ITextViewMargin.MarginSize
        {
            get
            {
                return 50.0;
            }
        }

        #endregion

        #region Implementation of IWpfTextViewMargin

        FrameworkElement IWpfTextViewMargin.VisualElement
        {
            get
            {
                return myContentContainer;
            }
        }

        #endregion
    }
}
