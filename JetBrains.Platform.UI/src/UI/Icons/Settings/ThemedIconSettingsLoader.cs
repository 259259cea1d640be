/*
 * Derives the suggested icon theme aspects from the application-wide stored selection and an
 * auto-selection property. A two-input binding recomputes SuggestedIconTheme whenever either input
 * changes: Automatic passes the auto-selected aspects through, while each explicit choice maps to
 * a fixed aspect array.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Icons.Settings
{
  /// <summary>
  /// Exposes the whole settings for the established icon theme.
  /// </summary>
  public class ThemedIconSettingsLoader : IThemedIconThemeOracle
  {
    /// <summary>
    /// Without an override, auto-selection is fixed to the color aspect alone.
    /// </summary>
    public ThemedIconSettingsLoader(Lifetime lifetime, ISettingsStore store, [System.Runtime.InteropServices.Optional] IProperty<IconThemeAspect[]> propAutoSelectOverride)
    {
      IContextBoundSettingsStoreLive storeContext = store.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      IProperty<IconThemeSelection> storeSetting = storeContext.GetValueProperty(lifetime, (ThemedIconSettings o) => o.IconThemeSelection);

      mySuggestedIconTheme = new Property<IconThemeAspect[]>(lifetime, "SuggestedIconTheme");
      IconThemeAspect[] arColor = new[] { GenericIconThemeAspect.Color };
      // Gray and Dark Gray hold the same two aspects in opposite order.
      IconThemeAspect[] arGray = { GenericIconThemeAspect.Gray, GenericIconThemeAspect.GrayDark };
      IconThemeAspect[] arDarkgray = { GenericIconThemeAspect.GrayDark, GenericIconThemeAspect.Gray };

      if( propAutoSelectOverride == null )
        propAutoSelectOverride = new Property<IconThemeAspect[]>(lifetime, "AutoSelectColorIcon", arColor);

      PropertyBinding.Create2( lifetime, storeSetting, propAutoSelectOverride, mySuggestedIconTheme, delegate( IconThemeSelection selection, IconThemeAspect[] autoselected )
        {
          switch( selection )
          {
            case IconThemeSelection.Automatic:
              return autoselected;
            case IconThemeSelection.Color:
              return arColor;
            case IconThemeSelection.Gray:
              return arGray;
            case IconThemeSelection.GrayDark:
              return arDarkgray;
            default:
              // An enum value outside the four handled ones throws instead of producing a theme.
              throw new ArgumentOutOfRangeException( "selection", selection, "Unexpected value." );
          }
        } );

    }

    public IProperty<IconThemeAspect[]>  SuggestedIconTheme
    {
      get
      {
        // The same property instance is returned each time; the binding keeps its value updated.
        return mySuggestedIconTheme;
      }
    }

    private readonly IProperty<IconThemeAspect[]> mySuggestedIconTheme;
  }
}
