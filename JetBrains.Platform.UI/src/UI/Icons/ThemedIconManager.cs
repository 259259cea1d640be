/*
 * Tracks the current icon theme as a live property and, for each theme value, builds a per-theme
 * cache that turns icon ids into WPF image sources and GDI+ bitmaps. When theme oracles are
 * supplied, their suggested aspects are merged into the current theme whenever any oracle's
 * suggestion changes. The merge happens immediately or is deferred, depending on the dispatcher.
 * Raw lookups assert dispatcher access and a live component lifetime, then delegate to the cache
 * of the current theme. Live lookups hand out properties kept in weak-valued maps; these are
 * rewritten on every theme change and set to placeholders when the lifetime ends. Icon ids reach
 * their owner through a map keyed by the id's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Icons.Settings;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// Provides management facilities over themed icons, ready to be exposed as a part of the Shell context.
  /// </summary>
  /// <remarks>
  /// <para>
  /// This is the current entry point to work with the architecture of the themed icons in the Shell.
  /// </para>
  /// </remarks>
  public class ThemedIconManager : IThemedIconManager
                                                , IThemedIconManagerRawApi
  {
    /// <summary>
    /// Starts as IconTheme.Default and is set back to it when the component lifetime terminates.
    /// </summary>
    private readonly IProperty<IconTheme> myCurrentIconTheme;
    /// <summary>
    /// Derived from the current theme, so each theme value gets its own
    /// ThemedIconManagerPerThemeCache and cached images from different themes never mix.
    /// </summary>
    private readonly IProperty<ThemedIconManagerPerThemeCache> myCurrentThemeIconData;
    private readonly LiveImages myLiveImages;
    private readonly Lifetime myLifetime;
    private readonly IThreading myThreading;


    public ThemedIconManager([NotNull] Lifetime lifeComponent, [NotNull] IThreading threading, [NotNull] IconIdOwnersMap iconowners, [NotNull] ILogger logger, [Optional, CanBeNull] IViewable<IThemedIconThemeOracle> themeoracles)
    {
      if (lifeComponent == null) throw new ArgumentNullException("lifeComponent");
      if (threading == null) throw new ArgumentNullException("threading");
      if (iconowners == null) throw new ArgumentNullException("iconowners");
      if (logger == null) throw new ArgumentNullException("logger");

      myLifetime = lifeComponent;
      myThreading = threading;

      myCurrentIconTheme = new Property<IconTheme>(lifeComponent, "CurrentIconTheme", IconTheme.Default);

      // Without oracles the theme changes only when a caller sets CurrentIconTheme directly.
      if (themeoracles != null)
        Init_ThemeOracles(lifeComponent, themeoracles);

      myCurrentThemeIconData = myCurrentIconTheme.Select(lifeComponent, "ThemedIcons", (lifeTheme, theme) =>
        new ThemedIconManagerPerThemeCache(lifeTheme, theme, iconowners, logger));

      // On termination the theme returns to the default value.
      lifeComponent.AddAction(() => myCurrentIconTheme.Value = IconTheme.Default);
      // Created last because it subscribes to the theme property through this instance and uses
      // the raw API, which needs the per-theme cache to exist.
      myLiveImages = new LiveImages(lifeComponent, this);
    }

    private void Init_ThemeOracles(Lifetime lifeComponent, IViewable<IThemedIconThemeOracle> themeoracles)
    {
      var sortedoracles = themeoracles.ToLiveEnumerable(lifeComponent);

      // One signal collects change notifications from all oracles, and its handler recomputes the
      // theme from every oracle's current suggestion, not only the one that changed.
      ISimpleSignal sigCalcTheme = new SimpleSignal(lifeComponent, "CalcTheme");
      sigCalcTheme.Advise(lifeComponent,
        () => {
          // SelectNotNull drops oracles whose suggestion is null, and SelectMany flattens the
          // remaining aspect collections into one sequence for FromAspectsUnsorted.
          myCurrentIconTheme.Value = IconTheme.FromAspectsUnsorted(
            sortedoracles.SelectNotNull(oracle => oracle.SuggestedIconTheme.Value).SelectMany(o => o));
        });

      // When async behaviour is prohibited, changes flow straight into the signal. Otherwise they
      // are deferred rather than handled inside the oracle's change notification.
      if (JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited)
      {
        themeoracles.View(lifeComponent, (lifeOracle, oracle) =>
          oracle.SuggestedIconTheme.Change.FlowInto(lifeComponent, sigCalcTheme));
      }
      else
      {
        themeoracles.View(lifeComponent, (lifeOracle, oracle) =>
          oracle.SuggestedIconTheme.Change.FlowDeferredInto(lifeComponent, sigCalcTheme));
      }
    }


    /// <summary>
    /// The raw API is implemented explicitly on the same instance, so this simply returns itself.
    /// </summary>
    IThemedIconManagerRawApi IThemedIconManager.GetRawApi()
    {
      return this;
    }


    // IThemedIconManager

    [NotNull]
    IProperty<IconTheme> IThemedIconManager.CurrentIconTheme
    {
      get { return myCurrentIconTheme; }
    }

    /// <summary>
    /// A new wrapper is created on each access and holds only a reference to this manager.
    /// </summary>
    ThemedIconManagerIcons IThemedIconManager.Icons
    {
      get { return new ThemedIconManagerIcons(this); }
    }


    // IThemedIconManagerRawApi

    Bitmap IThemedIconManagerRawApi.GetIconGdipBitmap([NotNull] IconId id, RasterizationResolution resolution)
    {
      if (id == null) throw new ArgumentNullException("id");

      // The per-theme caches and live maps are plain dictionaries with no locking, so every raw
      // call checks that it runs on the dispatcher thread and that the component lifetime is
      // alive.
      myThreading.Dispatcher.AssertAccess();
      myLifetime.LogAssertIsAlive();
      return myCurrentThemeIconData.Value.GetIconGdipBitmap(id, resolution);
    }

    IProperty<Bitmap> IThemedIconManagerRawApi.GetIconGdipBitmapLive([NotNull] IconId iconId, RasterizationResolution resolution)
    {
      if (iconId == null) throw new ArgumentNullException("iconId");

      myThreading.Dispatcher.AssertAccess();
      myLifetime.LogAssertIsAlive();
      // Unlike GetIconGdipBitmap, this returns a property whose value is replaced when the theme
      // changes, for as long as the weak map keeps that property.
      return myLiveImages.GetLiveGdipBitmap(iconId, resolution);
    }

    ImageSource IThemedIconManagerRawApi.GetIconImageSource([NotNull] IconId id)
    {
      if (id == null) throw new ArgumentNullException("id");

      myThreading.Dispatcher.AssertAccess();
      myLifetime.LogAssertIsAlive();
      return myCurrentThemeIconData.Value.GetIconImageSource(id);
    }

    IProperty<ImageSource> IThemedIconManagerRawApi.GetIconImageSourceLive([NotNull] IconId iconId)
    {
      if (iconId == null) throw new ArgumentNullException("iconId");

      myThreading.Dispatcher.AssertAccess();
      myLifetime.LogAssertIsAlive();
      return myLiveImages.GetLiveImageSource(iconId);
    }

    ImageSource IThemedIconManagerRawApi.TryGetIconImageSource([NotNull] IconId id)
    {
      if (id == null) throw new ArgumentNullException("id");

      myThreading.Dispatcher.AssertAccess();
      myLifetime.LogAssertIsAlive();
      // Returns null instead of a placeholder when no image can be produced for the id.
      return myCurrentThemeIconData.Value.TryGetIconImageSource(id);
    }

    /// <summary>
    /// Maps the runtime type of an IconId to the single owner able to produce images for that type.
    /// </summary>
    [ShellComponent]
    public class IconIdOwnersMap
    {
      private readonly IDictionary<Type, IIconIdOwner> myMapMonikerTypeToOwner = new Dictionary<Type, IIconIdOwner>();

      public IconIdOwnersMap([NotNull] Lifetime lifetime, [Optional] IViewable<IIconIdOwner> iconowners)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");

        if (iconowners != null)
        {
          // Each owner is registered while it is in the collection. An owner reporting a null
          // IconIdType, or a type that is already registered, throws from the view callback.
          iconowners.View(lifetime,
            (lifeOwner, owner) => {
              var type = owner.IconIdType;
              if (type == null)
              {
                var exc = new InvalidOperationException("The Icon Moniker Owner returned Null as the Icon Moniker Type.");
                throw exc;
              }

              if (myMapMonikerTypeToOwner.ContainsKey(type))
              {
                var exc = new InvalidOperationException(
                  string.Format("There is already an Icon Moniker Owner registered for the Icon Moniker Type {0}.",
                    type.Name));
                throw exc;
              }

              // The entry is tied to the owner's lifetime rather than to the map's.
              myMapMonikerTypeToOwner.Add(lifeOwner, type, owner);
            });
        }
      }

      [NotNull]
      public static IconIdOwnersMap Create([NotNull] Lifetime lifetime, [NotNull] params IIconIdOwner[] owners)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (owners == null) throw new ArgumentNullException("owners");

        // Wraps a fixed array of owners in a collection so the same registration path as the
        // component constructor is used.
        return new IconIdOwnersMap(lifetime, new CollectionEvents<IIconIdOwner>(lifetime, "IconIdOwners", owners, true));
      }

      [CanBeNull]
      public IIconIdOwner TryGetOwner([NotNull] IconId iconid, [NotNull] OnError onerror)
      {
        if (iconid == null) throw new ArgumentNullException("iconid");
        if (onerror == null) throw new ArgumentNullException("onerror");

        // Lookup is by exact runtime type, so an id whose class derives from a registered type
        // finds no owner.
        var keytype = iconid.GetType();
        var owner = myMapMonikerTypeToOwner.TryGetValue(keytype);
        if (owner != null) return owner;

        // With OnError.Ignore a missing owner yields null silently. Any other OnError receives the
        // exception and null is still returned.
        if (onerror == OnError.Ignore) return null;

        var exc = new InvalidOperationException(string.Format(
          "The icon {0} could not be rendered because there are no handlers available to realize an image for the icon moniker type {1}.",
          iconid.QuoteIfNeeded(), keytype.Name.QuoteIfNeeded()));

        onerror.Handle(exc);
        return null;
      }
    }

    /// <summary>
    /// Hands out one live property per icon id and resolution, and keeps each property's value in
    /// step with the current theme.
    /// </summary>
    private class LiveImages
    {
      private readonly IThemedIconManager myThemedIconManager;
      /// <summary>
      /// Keys are held strongly and properties weakly, with separate maps for 96 dpi bitmaps,
      /// screen-dpi bitmaps and image sources.
      /// </summary>
      private readonly StrongToWeakDictionary<IconId, IProperty<Bitmap>> myMapIdToGdipBitmap96 = new StrongToWeakDictionary<IconId, IProperty<Bitmap>>();
      private readonly StrongToWeakDictionary<IconId, IProperty<Bitmap>> myMapIdToGdipBitmapScreenDpi = new StrongToWeakDictionary<IconId, IProperty<Bitmap>>();
      private readonly StrongToWeakDictionary<IconId, IProperty<ImageSource>> myMapIdToImageSource = new StrongToWeakDictionary<IconId, IProperty<ImageSource>>();


      public LiveImages([NotNull] Lifetime lifetime, [NotNull] IThemedIconManager themedIconManager)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (themedIconManager == null) throw new ArgumentNullException("themedIconManager");

        myThemedIconManager = themedIconManager;

        lifetime.AddDispose(myMapIdToImageSource);
        lifetime.AddDispose(myMapIdToGdipBitmap96);
        lifetime.AddDispose(myMapIdToGdipBitmapScreenDpi);
        // At termination each live property gets a placeholder value before it is disposed, so
        // subscribers are left with a placeholder rather than an image from the last theme.
        lifetime.AddAction(
          () =>
            {
              foreach (var prop in myMapIdToImageSource.Values)
              {
                prop.Value = IconPlaceholder.IconPlaceholderAvalon;
                prop.Dispose();
              }

              foreach (var prop in myMapIdToGdipBitmap96.Values)
              {
                prop.Value = IconPlaceholder.IconPlaceholderGdip;
                prop.Dispose();
              }

              foreach (var prop in myMapIdToGdipBitmapScreenDpi.Values)
              {
                prop.Value = IconPlaceholder.IconPlaceholderGdip;
                prop.Dispose();
              }
            });

        // On every theme change, all live properties are recomputed from the new theme's cache.
        myThemedIconManager.CurrentIconTheme.Change.Advise_NoAcknowledgement(lifetime, () =>
          {
            foreach (var entry in myMapIdToImageSource)
              entry.Value.Value = myThemedIconManager.GetRawApi().TryGetIconImageSource(entry.Key) ?? IconPlaceholder.IconPlaceholderAvalon;

            // TryGetIconImageSource is used as a probe. When the id has no image, the bitmap
            // becomes the GDI+ placeholder rather than a rasterized Avalon placeholder.
            foreach (var entry in myMapIdToGdipBitmap96)
              entry.Value.Value =
                myThemedIconManager.GetRawApi().TryGetIconImageSource(entry.Key) != null
                  ? myThemedIconManager.GetRawApi().GetIconGdipBitmap(entry.Key, RasterizationResolution.DeviceIndependent96dpi)
                  : IconPlaceholder.IconPlaceholderGdip;

            foreach (var entry in myMapIdToGdipBitmapScreenDpi)
              entry.Value.Value =
                myThemedIconManager.GetRawApi().TryGetIconImageSource(entry.Key) != null
                  ? myThemedIconManager.GetRawApi().GetIconGdipBitmap(entry.Key, RasterizationResolution.ScreenResolution)
                  : IconPlaceholder.IconPlaceholderGdip;
          });
      }

      [NotNull]
      public IProperty<Bitmap> GetLiveGdipBitmap([NotNull] IconId iconId, RasterizationResolution resolution)
      {
        if (iconId == null) throw new ArgumentNullException("iconId");

        IProperty<Bitmap> iconImage;
        // Any resolution other than DeviceIndependent96dpi uses the screen-dpi map.
        var map = resolution == RasterizationResolution.DeviceIndependent96dpi
                    ? myMapIdToGdipBitmap96
                    : myMapIdToGdipBitmapScreenDpi;
        if (map.TryGetValue(iconId, out iconImage)) return iconImage;

        // The property uses the eternal lifetime because this class disposes it explicitly at
        // termination. The initial value comes from the current theme.
        map[iconId] = iconImage = new Property<Bitmap>(EternalLifetime.Instance, iconId.ToString(), myThemedIconManager.GetRawApi().GetIconGdipBitmap(iconId, resolution));
        return iconImage;
      }

      [NotNull]
      public IProperty<ImageSource> GetLiveImageSource([NotNull] IconId iconId)
      {
        if (iconId == null) throw new ArgumentNullException("iconId");

        IProperty<ImageSource> iconImage;
        if (myMapIdToImageSource.TryGetValue(iconId, out iconImage)) return iconImage;

        myMapIdToImageSource[iconId] = iconImage = new Property<ImageSource>(EternalLifetime.Instance, iconId.ToString(),
                                                                             myThemedIconManager.Icons[iconId].CurrentImageSource);
        return iconImage;
      }
    }
  }
}
