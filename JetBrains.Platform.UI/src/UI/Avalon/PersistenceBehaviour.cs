/*
 * Saves and restores a WPF window's position, size and state in application-wide settings, keyed
 * by an attached PersistenceId string. Setting the id on a Window from null or empty to a
 * non-empty value starts tracking: Top, Left, ActualWidth, ActualHeight, WindowState and the id
 * itself are wrapped as observable properties under a tracking lifetime. Bound changes rewrite one
 * settings entry per id, and the id's change notification restores saved bounds. Tracking ends
 * when the window closes or the id is cleared.
 */
using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.UI.Extensions;
using JetBrains.Util;

namespace JetBrains.UI.Avalon
{
  /// <summary>
  /// <para>
  /// Behaviour for persisting UI layout. Currently handles Window size and state.
  /// </para>
  /// </summary>
  public static class PersistenceBehaviour
  {
    #region Constants

    /// <summary>
    /// Written instead of four numbers when the window is maximized or minimized; RestoreSize
    /// matches them exactly and then sets only WindowState.
    /// </summary>
    private const string Maximized = "maximized";
    private const string Minimized = "minimized";

    #endregion

    #region Public Properties

    /// <summary>
    /// Identifies the persistence id for an element to be persisted.
    /// </summary>
    [PublicAPI]
    public static readonly DependencyProperty PersistenceIdProperty =
        DependencyProperty.RegisterAttached("PersistenceId", typeof(string), typeof(PersistenceBehaviour), new UIPropertyMetadata(null, OnPersistentIdChanged));

    public static string GetPersistenceId(DependencyObject o)
    {
      return (string)o.GetValue(PersistenceIdProperty);
    }

    public static void SetPersistenceId(DependencyObject o, string value)
    {
      o.SetValue(PersistenceIdProperty, value);
    }

    #endregion

    #region Implementation

    private static void OnPersistentIdChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
      {
        var window = dependencyObject as Window;
        if (window != null)
        {
          var newValue = (string)args.NewValue;
          // Tracking starts only on a change from null or empty to non-empty, e.g. null to "Main";
          // changing "Main" to "Other" starts nothing new, and objects that are not windows are
          // ignored.
          var oldValue = newValue != null ? ((string)args.OldValue) : null;
          if ((string.IsNullOrEmpty(oldValue)) && !string.IsNullOrEmpty(newValue))
              TrackSize(window, PlatformObsoleteStatics.Instance.GetComponent<ISettingsStore>());
        }
      }

      private static void TrackSize([NotNull] Window window, [NotNull] ISettingsStore settingsStore)
      {
        if (window == null) throw new ArgumentNullException("window");
        if (settingsStore == null) throw new ArgumentNullException("settingsStore");

        var lifetimeId = GetPersistenceId(window) + "-TrackSizeLifetime";
        // The lifetime is a child of the eternal lifetime, so it ends only through the Terminate
        // calls below; its name is the id plus a suffix, e.g. "Main-TrackSizeLifetime".
        var trackingLifetime = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, lifetimeId).EnsureEverTerminated_FreeThreaded(lifetimeId);

        var biStore = settingsStore.BindToContextLive(trackingLifetime, ContextRange.ApplicationWide, BindToContextFlags.Normal);

        // This order fixes the stored layout Top;Left;Width;Height that RestoreSize reads back by
        // index; actual sizes are saved but restored into Width and Height.
        var sizeDependencyProperties = new[] { Window.TopProperty, Window.LeftProperty, FrameworkElement.ActualWidthProperty, FrameworkElement.ActualHeightProperty };
        var sizeDependencyPropertyProperties = sizeDependencyProperties.Select(dp => DependencyPropertyWrapper.Create<double>(trackingLifetime, window, dp, true)).ToArray();
        var stateDependencyProperty = DependencyPropertyWrapper.Create<WindowState>(trackingLifetime, window, Window.WindowStateProperty, true);
        var persistenceIdProperty = DependencyPropertyWrapper.Create<string>(trackingLifetime, window, PersistenceIdProperty, true);

        trackingLifetime.Add(sizeDependencyPropertyProperties);
        trackingLifetime.Add(stateDependencyProperty);
        trackingLifetime.Add(persistenceIdProperty);

        // This handler does not skip acknowledging notifications, so any notification carrying a
        // new non-empty id and no old non-empty one restores the saved bounds; clearing the id
        // ends tracking.
        persistenceIdProperty.Change.Advise(trackingLifetime, args =>
        {
          if (!args.HasNew) return;
          if (string.IsNullOrEmpty(args.New))
          {
            trackingLifetime.Terminate();
            return;
          }
          if (!args.HasOld || string.IsNullOrEmpty(args.Old))
            RestoreSize(window, biStore);
        });

        // Maximizing or minimizing replaces the stored numbers with a marker, so the earlier
        // normal bounds are lost; otherwise Top 100, Left 50, width 800, height 600 are written as
        // "100;50;800;600".
        Action windowStateOrBoundsChanged = () =>
        {
          var windowState = window.WindowState;
          if (windowState == WindowState.Maximized)
            SetBoundsString(window, biStore, Maximized);
          else if (windowState == WindowState.Minimized)
            SetBoundsString(window, biStore, Minimized);
          else
          {
            var values = sizeDependencyProperties.Select(dp => (double)window.GetValue(dp)).ToArray();

            // Avoid persisting NaNs, in case of WPF logical tree materialization attaching
            // new context, and WPF binding not updating dependency properties.
            if (!values.Any(NumberUtil.IsNaN))
              SetBoundsString(window, biStore, values.AggregateString(";", (b, v) => b.Append(v.ToString(CultureInfo.InvariantCulture))));
          }
        };

        // Acknowledging notifications are skipped, so only changes reported as real write to
        // settings.
        Action<PropertyChangedEventArgs<double>> FBoundsChanged =
          (args) => { if (!args.IsAcknowledging) windowStateOrBoundsChanged(); };

        foreach (var valueProperty in sizeDependencyPropertyProperties)
          valueProperty.Change.Advise(trackingLifetime, FBoundsChanged);

        Action<PropertyChangedEventArgs<WindowState>> FWindowStateChanged =
          (args) => { if (!args.IsAcknowledging) windowStateOrBoundsChanged(); };

        // Closing the window also terminates the tracking lifetime, which ends these subscriptions
        // and the settings binding.
        stateDependencyProperty.Change.Advise(trackingLifetime, FWindowStateChanged);

        // ReSharper disable AccessToModifiedClosure: safe, called just once
        window.Closed += (_, __) => trackingLifetime.Terminate();
        // ReSharper restore AccessToModifiedClosure
      }

      private static string GetBoundsString([NotNull] Window window, [NotNull] IContextBoundSettingsStore store)
      {
        var wId = GetPersistenceId(window);
        if (string.IsNullOrEmpty(wId))
          throw new InvalidOperationException("We should have a valid persistence id here");

        // Each persistence id has its own entry in the indexed WindowBounds setting; windows that
        // share an id share saved bounds.
        return store.GetIndexedValue((PersistenceBehaviorSettings s) => s.WindowBounds, wId);
      }

      private static void SetBoundsString([NotNull] Window window, [NotNull] IContextBoundSettingsStore store, string value)
      {
        var wId = GetPersistenceId(window);
        if (string.IsNullOrEmpty(wId))
          throw new InvalidOperationException("We should have a valid persistence id here");

        store.SetIndexedValue((PersistenceBehaviorSettings s) => s.WindowBounds, wId, value);
      }

      private static void RestoreSize([NotNull] Window window, [NotNull] IContextBoundSettingsStore store)
      {
        var boundsString = GetBoundsString(window, store);

        if (!string.IsNullOrEmpty(boundsString))
        {
          if (boundsString == Maximized)
            window.WindowState = WindowState.Maximized;
          else if (boundsString == Minimized)
            window.WindowState = WindowState.Minimized;
          else
          {
            double[] values;
            try
            {
              var parts = boundsString.Split(';');
              values = parts.Select(s => Double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (FormatException)
            {
              // A part that is not a number leaves the window as it is; an entry without exactly
              // four parts is ignored below.
              return;
            }
            if (values.Length == 4)
            {
              // Each value is clamped to the virtual screen: with VirtualScreenLeft 0 and
              // VirtualScreenWidth 1920, Left 1500 and width 800 give width 420; with
              // VirtualScreenTop 0 and VirtualScreenHeight 1080, Top 900 and height 600 give
              // height 180; a Top of -50 becomes 0.
              window.Top = Math.Max(values[0], SystemParameters.VirtualScreenTop);
              window.Left = Math.Max(values[1], SystemParameters.VirtualScreenLeft);
              window.Width = Math.Min(values[2], (SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Math.Max(values[1], SystemParameters.VirtualScreenLeft)));
              window.Height = Math.Min(values[3], (SystemParameters.VirtualScreenHeight - Math.Max(values[0], SystemParameters.VirtualScreenTop)));
            }
          }
        }
      }

    #endregion
  }
}
