/*
 * Builds a standalone ITheming by constructing each collaborator by hand, giving each one the
 * caller's lifetime, and handing them to ThemingAggregator.
 */
using System;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.Util;

namespace JetBrains.UI.Theming
{
  public class DummyThemingAggregator
  {
    [NotNull]
    public static ITheming CreateDummyThemingInstance([NotNull] Lifetime lifetime, [NotNull] IThreading threading, [NotNull] ILogger logger, [NotNull] Assembly[] assembliesWithIcons)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (threading == null) throw new ArgumentNullException("threading");
      if (logger == null) throw new ArgumentNullException("logger");
      if (assembliesWithIcons == null) throw new ArgumentNullException("assembliesWithIcons");

      var catalogueSet = new PartsCatalogueSet(lifetime);
      // Each supplied assembly becomes a parts catalogue, and the compiled icon owner discovers
      // icons through this combined set.
      catalogueSet.AddCatalogues(assembliesWithIcons.Select(ass => (IPartsCatalogue)new AssemblyPartsCatalogue(ass, new FlyweightPartFactory())));
      var iconIdOwner = new CompiledIconIdOwner(lifetime, catalogueSet, threading, logger);
      // The theme manager receives a newly created filler list that nothing is added to.
      var themeManager = new ThemeManager(lifetime, threading, new ListEvents<IThemeColorFiller>(lifetime, "EmptyFillersCollection"));
      FontsManager fontsManager = new FontsManagerImpl(lifetime);

      // This needs the theme manager, so it comes after it. The same theme manager instance is
      // then passed to the aggregator.
      IStatusBarColorsManager statusBarColorsManager = new StatusBarColorsManager(lifetime, themeManager);
      var theming = new ThemingAggregator(lifetime, threading, ThemedIconManager.IconIdOwnersMap.Create(lifetime, new IIconIdOwner[] { iconIdOwner }), logger, null, statusBarColorsManager, themeManager, fontsManager);
      return theming;
    }
  }
}
