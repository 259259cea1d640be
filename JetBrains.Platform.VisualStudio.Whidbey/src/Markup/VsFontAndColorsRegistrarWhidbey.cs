/*
 * Writes background or foreground colours onto Visual Studio's Text Editor Fonts and Colors items
 * through the DTE automation model. The constructor fetches the item collection once, and if the
 * property is missing each Register call logs and returns. A failed lookup or assignment is logged
 * and swallowed, so one bad id does not stop later ones. Dispose drops the reference, after which
 * calls log "No DTE options".
 */
using System;
using EnvDTE;
using JetBrains.Util;
using JetBrains.VsIntegration.ProjectModel;

namespace JetBrains.VsIntegration.Whidbey.Markup
{
  public class VsFontAndColorsRegistrarWhidbey : IDisposable
  {
    FontsAndColorsItems myItems;

    public VsFontAndColorsRegistrarWhidbey(DTE dte)
    {
      var properties = dte.Properties["FontsAndColors", "TextEditor"];
      var property = properties.TryGetProperty("FontsAndColorsItems");
      if (property != null)
        myItems = (FontsAndColorsItems)property.Object;
    }

    public void RegisterBackgroundColor(string id, int backgroundColor)
    {
      Logger.LogMessage("Working with DTE options for {0} Started", id);
      if (myItems == null)
      {
        Logger.LogMessage("No DTE options");
        return;
      }

      try
      {
        ColorableItems item = myItems.Item(id);
        // In an unchecked context the int keeps its bit pattern as a uint, so negative values are
        // accepted.
        item.Background = (uint)backgroundColor;
      }
      catch (Exception ex)
      {
        Logger.LogMessage("Working with Options {0} caused a error", id);
        Logger.LogExceptionSilently(ex);
      }
      Logger.LogMessage("Working with DTE options for {0} Finished", id);
    }

    public void RegisterForegroundColor(string id, int foregroundColor)
    {
      Logger.LogMessage("Working with DTE options for {0} Started", id);
      if (myItems == null)
      {
        Logger.LogMessage("No DTE options");
        return;
      }

      try
      {
        ColorableItems item = myItems.Item(id);
        item.Foreground = (uint)foregroundColor;
      }
      catch (Exception ex)
      {
        Logger.LogMessage("Working with Options {0} caused a error", id);
        Logger.LogExceptionSilently(ex);
      }
      Logger.LogMessage("Working with DTE options for {0} Finished", id);
    }

    public void Dispose()
    {
      myItems = null;
    }
  }
}
