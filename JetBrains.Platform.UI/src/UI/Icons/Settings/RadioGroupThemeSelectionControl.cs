/*
 * Builds the options UI for picking the application icon theme.
 * GeneralThemeSelectionControlAutomation creates a vertical radio group with an Automatic choice
 * and three explicit themes, and binds the group's value both ways to the stored
 * IconThemeSelection setting. Each explicit button's label pairs its text with an
 * IconThemeSampleAutomation, which renders every icon offered by the registered sample providers
 * under that single-aspect theme; IconsForIconThemeSelectionSampleUi is one such provider with six
 * common icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.UI.RichText;
using System.Windows.Controls;
using JetBrains.DataFlow;
using JetBrains.Threading;
using System.Windows.Media;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Application.Settings;
using JetBrains.UI.Controls;
using JetBrains.UI.Options;
using JetBrains.UI.Resources;


namespace JetBrains.UI.Icons.Settings
{
  public sealed class IconsForIconThemeSelectionSampleUi
    : IIconsForIconThemeSelectionSample
  {
    IEnumerable<IconId> IIconsForIconThemeSelectionSample.SampleIcons
    {
      get
      {
        // A new array is built on every read.
        return new[]
          {
            CommonThemedIcons.Success.Id,
            CommonThemedIcons.Warning.Id,
            CommonThemedIcons.Error.Id,
            CommonThemedIcons.Bulb.Id,
            CommonThemedIcons.Refresh.Id,
            CommonThemedIcons.QuickSearch.Id
          };
      }
    }
  }


  /// <summary>
  /// Automation that generates UI for a radiogroup with unified (dynamic, in general) Icon Theme selection.
  /// </summary>
  public class GeneralThemeSelectionControlAutomation : StackPanelAutomation
  {
    /// <summary>
    /// Uses the options context's transaction store as the settings and delegates to the full
    /// constructor with a zero trailing argument.
    /// </summary>
    public GeneralThemeSelectionControlAutomation(Lifetime lifetime, OptionsSettingsSmartContext settings, IEnumerable<IIconsForIconThemeSelectionSample> samples, IThreading threading, ThemedIconManager.IconIdOwnersMap iconowners, ILogger logger)
    : this( lifetime, settings.StoreOptionsTransactionContext, samples, threading, iconowners, logger, 0 )
    {
    }

    public GeneralThemeSelectionControlAutomation(Lifetime lifetime, IContextBoundSettingsStoreLive settings, IEnumerable<IIconsForIconThemeSelectionSample> samples, IThreading threading, ThemedIconManager.IconIdOwnersMap iconowners, ILogger logger, int dummyToHideCtorFromContainer)
    : base( lifetime )
    {
      var stack = new RadioGroupModel<IconThemeSelection>( lifetime );
      Children.Add( new RadioGroupViewModel<IconThemeSelection>( lifetime, stack ) { PanelOrientation = { Value = Orientation.Vertical } } );
      stack.LabelText.Value = "Application icons theme:";

      // Automatic is added first and, unlike the explicit themes below, gets a plain text label
      // with no icon sample.
      stack.AddRadioButton( "_Automatic selection — matches application theme", IconThemeSelection.Automatic );

      // Flattens the icons of all providers into one list, evaluated once and shared by every
      // sample; the same id from two providers appears twice.
      var flatsamples = samples.SelectMany( sample => sample.SampleIcons ).ToList();
      var radioIconthemes = new[]
        {
          new {Setting = IconThemeSelection.Color, ThemeAspect = GenericIconThemeAspect.Color, Label = "Colo_r"},
          new {Setting = IconThemeSelection.Gray, ThemeAspect = GenericIconThemeAspect.Gray, Label = "Gra_y"},
          new {Setting = IconThemeSelection.GrayDark, ThemeAspect = GenericIconThemeAspect.GrayDark, Label = "Dark Gray"},
        };
      // Every explicit label receives the labels of all three explicit themes, not just its own.
      var alllabels = radioIconthemes.Select( s => (RichText.RichText) s.Label ).ToList();

      foreach( var specific in radioIconthemes )
      {
        var button = stack.AddRadioButton( specific.Label, specific.Setting );
        // The button is already in the group before this runs, so it exists whatever happens while
        // its label and sample are built.
        logger.CatchAsForeignException( () =>
          {
            var label = button.Label;
            // Each sample renders under a theme of just that button's aspect, e.g. the Gray button
            // uses only GenericIconThemeAspect.Gray.
            return label.Value = new IconThemeRadioLabelAutomation(specific.Label, alllabels, new IconThemeSampleAutomation(lifetime, IconTheme.FromSingleAspect(specific.ThemeAspect), flatsamples, threading, iconowners, logger));
          } );
      }

      // Two-way binding: a stored change moves the selection, and a click writes the setting
      // through the given store.
      PropertyBinding.CreateBidirectional( lifetime, settings.GetValueProperty( lifetime, (ThemedIconSettings o) => o.IconThemeSelection ), stack.Value );
    }



    /// <summary>
    /// Icon theme selection radio label containing both a text label and a rendered icon sample.
    /// </summary>
    public class IconThemeRadioLabelAutomation : AAutomation
    {
      public IconThemeRadioLabelAutomation([NotNull] RichText.RichText text, [NotNull] List<RichText.RichText> alllabels, [NotNull] IconThemeSampleAutomation sample)
      {
        if (text == null)
          throw new ArgumentNullException("text");
        if (alllabels == null)
          throw new ArgumentNullException("alllabels");
        if (sample == null)
          throw new ArgumentNullException("sample");

        Text = text;
        AllLabels = alllabels;
        IconsSample = sample;
      }

      public List<RichText.RichText>  AllLabels { get; private set; }

      public IconThemeSampleAutomation  IconsSample { get; private set; }

      public RichText.RichText  Text { get; private set; }
    }

    /// <summary>
    /// Samples a set of icons rendered with the established icon theme selection.
    /// </summary>
    public class IconThemeSampleAutomation : AAutomation
    {
      /// <summary>
      /// One image per sample id, in the order of the ids.
      /// </summary>
      public readonly List<ImageSource> SampleIconImages;

      public IconThemeSampleAutomation([NotNull] Lifetime lifetime, [NotNull] IconTheme theme, [NotNull] IEnumerable<IconId> samples, [NotNull] IThreading threading, [NotNull] ThemedIconManager.IconIdOwnersMap iconowners, [NotNull] ILogger logger)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (theme == null)
          throw new ArgumentNullException("theme");
        if (samples == null)
          throw new ArgumentNullException("samples");
        if (threading == null)
          throw new ArgumentNullException("threading");
        if (iconowners == null)
          throw new ArgumentNullException("iconowners");
        if (logger == null)
          throw new ArgumentNullException("logger");


        // A separate manager per sample, so setting its theme does not touch the theme of any
        // other manager instance.
        IThemedIconManager iconman = new ThemedIconManager(lifetime, threading, iconowners, logger, null);
        iconman.CurrentIconTheme.Value = theme;


        // ToList runs the lookups now, so the list is a snapshot of images taken after the theme
        // above was set.
        SampleIconImages = samples.Select(iconid => iconman.Icons[iconid].CurrentImageSource).ToList();
      }
    }
  }
}
