/*
 * Base for the exported margin providers. Each CreateMargin call builds a
 * VsTextControlMarginDevTen from the name and orientation given to this constructor, plus the host
 * and container the editor passes in. Subclasses fix the name and orientation and carry the export
 * attributes, which use the "text" content type and the INTERACTIVE role constants declared here.
 */
using System;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text.Editor;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.DevTen.TextControl.Marginal
{
    internal class VsTextControlMarginProviderBaseDevTen : IWpfTextViewMarginProvider
    {
        public const string MarginNamePrefix = "Margin";

        protected const string MarginContentType = "text";
        protected const string MarginTextViewRole = "INTERACTIVE"; // Microsoft.VisualStudio.Text.Editor.PredefinedTextViewRoles.Interactive
        private readonly string myMarginFullName;
        private readonly Orientation myOrientation;

        protected VsTextControlMarginProviderBaseDevTen(
            [NotNull] string sMarginFullName,
            Orientation orientation
            )
        {
            if (sMarginFullName == null)
            {
                throw new ArgumentNullException("sMarginFullName");
            }

            myOrientation = orientation;
            myMarginFullName = sMarginFullName;
        }

        #region IWpfTextViewMarginProvider Members
        /// <summary>
        /// The margin's constructor throws if the host or container is null.
        /// </summary>
        IWpfTextViewMargin IWpfTextViewMarginProvider.CreateMargin(
            IWpfTextViewHost wpfTextViewHost,
            IWpfTextViewMargin marginContainer
            )
        {
            return new VsTextControlMarginDevTen(myMarginFullName, myOrientation, wpfTextViewHost, marginContainer);
        }
        #endregion
    }
}
