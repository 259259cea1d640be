/*
 * Clears and then refreshes the Visual Studio font and color caches once, through the one-time
 * initialization hook. All caches are cleared first, then two categories are refreshed. The first
 * refresh uses a newly constructed Guid, the second uses the text editor category. Any exception
 * during this sequence is logged silently, so startup continues even when the cache manager fails.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Whidbey.Markup
{
  [ShellComponent]
  public class VsFirstRunClearFontsAndColorsCache : IOneTimeInitializationHandler
  {
    private readonly IVsFontAndColorCacheManager myVsFontAndColorCacheManager;

    void IOneTimeInitializationHandler.PerformOneTimeInitialization() => EnsureReRegisteredMarkers(myVsFontAndColorCacheManager);

    public VsFirstRunClearFontsAndColorsCache(IVsFontAndColorCacheManager vsFontAndColorCacheManager)
    {
      myVsFontAndColorCacheManager = vsFontAndColorCacheManager;
    }

    private static void EnsureReRegisteredMarkers(IVsFontAndColorCacheManager vsFontAndColorCacheManager)
    {
      try
      {
        ClearVsFontAndColorsCache(vsFontAndColorCacheManager);
        // Refreshing runs only after clearing succeeds, because an exception from clearing skips
        // straight to the handler.
        RebuildVsFontsAndColorsCache(vsFontAndColorCacheManager);
      }
      catch (System.Exception exception)
      {
        Logger.LogExceptionSilently(exception);
      }
    }

    private static void ClearVsFontAndColorsCache(IVsFontAndColorCacheManager vsFontAndColorCacheManager)
    {
      var result = vsFontAndColorCacheManager.ClearAllCaches();
      // The return code is only logged, not checked, so a failing code does not stop the refresh.
      Logger.LogMessage("Clear All Caches = {0}", result);
    }

    private static readonly System.Guid VsTextEditorFontsAndColors = new System.Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");

    private static void RebuildVsFontsAndColorsCache(IVsFontAndColorCacheManager vsFontAndColorCacheManager)
    {
      var cacheCategory = new System.Guid();
      Logger.LogMessage("Refreshing cache {0}", cacheCategory);
      // The category is passed by reference, so it is logged again afterwards together with the
      // returned code.
      var super = vsFontAndColorCacheManager.RefreshCache(ref cacheCategory);
      Logger.LogMessage("Refreshed cache = {0}, guid = {1}", super, cacheCategory);

      cacheCategory = VsTextEditorFontsAndColors;
      Logger.LogMessage("Refreshing cache {0}", cacheCategory);
      var textEditor = vsFontAndColorCacheManager.RefreshCache(ref cacheCategory);
      Logger.LogMessage("Refreshed cache = {0}, guid = {1}", textEditor, cacheCategory);
    }
  }
}
