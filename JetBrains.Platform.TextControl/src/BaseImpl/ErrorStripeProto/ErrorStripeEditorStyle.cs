/*
 * Publishes the error stripe's appearance from application-wide settings and the theme. Whenever
 * the editor-colors flag or the anchoring changes, it builds a new ErrorStripeStyle and assigns it
 * to the shared style service. Both settings are exposed as live properties bound for the
 * component's lifetime. At construction, a stored anchoring outside the accepted set is written
 * back as an accepted one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.UI.Theming;
using JetBrains.UI.Components.Theming;
using JetBrains.Util;

namespace JetBrains.TextControl.BaseImpl.ErrorStripeProto
{
    [ShellComponent]
    public class ErrorStripeEditorStyle
    {
        /// <summary>
        /// Accepted anchorings with their display labels. Combined flags such as Bottom|Right are
        /// separate keys, and the constructor replaces any stored value not listed here.
        /// </summary>
        public static readonly IDictionary<AnchorStyles, string> ValidAnchors =
            new ReadOnlyDictionary<AnchorStyles, string>(
                new Dictionary<AnchorStyles, string>
                {
                    { AnchorStyles.Right, "Right (default)" },
                    { AnchorStyles.Left, "Left" },
                    { AnchorStyles.Bottom | AnchorStyles.Right, "Bottom Right" },
                    { AnchorStyles.Top | AnchorStyles.Right, "Top Right" }
                });

        private readonly IProperty<AnchorStyles> myErrorStripeAnchoring;
        private readonly IProperty<bool> myIsErrorStripeInEditorColorsMode;

        public ErrorStripeEditorStyle(Lifetime lifetime, ISettingsStore settingsStore, ITheming theming)
        {
            var store = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);

            myIsErrorStripeInEditorColorsMode = store.GetValueProperty<ErrorStripeSettings, bool>(lifetime, s => s.IsErrorStripeInEditorColorsMode);
            myErrorStripeAnchoring = store.GetValueProperty<ErrorStripeSettings, AnchorStyles>(lifetime, s => s.ErrorStripeAnchoring);
            var propScrollBarColor = theming.CreateLiveColor(lifetime, ThemeColor.ScrollBarBackground);

            // The brush is supplied as a factory, so each call reads the theme's current scroll
            // bar color rather than the color at the time the style was built.
            Action setStyle = () => SErrorStripeStyleService.GetInstance().Style =
                new ErrorStripeStyle(
                    IsErrorStripeInEditorColorsMode.Value, () => new SolidBrush(propScrollBarColor.Value.GDIColor),
                    ErrorStripeAnchoring.Value);

            // Either setting change replaces the style; the style reads the current values of
            // both settings when rebuilt.
            IsErrorStripeInEditorColorsMode.Change.Advise(lifetime, setStyle);
            ErrorStripeAnchoring.Change.Advise(lifetime, setStyle);

            // When the stored anchoring is not accepted, for example Top|Left, this writes the
            // first key the dictionary enumerates.
            if (!ValidAnchors.ContainsKey(ErrorStripeAnchoring.Value))
                store.SetValue<ErrorStripeSettings, AnchorStyles>(s => s.ErrorStripeAnchoring,
                                                                  ValidAnchors.Keys.First());
        }

        public IProperty<AnchorStyles> ErrorStripeAnchoring
        {
            get { return myErrorStripeAnchoring; }
        }

        public IProperty<bool> IsErrorStripeInEditorColorsMode
        {
            get { return myIsErrorStripeInEditorColorsMode; }
        }
    }
}
