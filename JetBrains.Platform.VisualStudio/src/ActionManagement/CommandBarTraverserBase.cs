/*
 * Walks Visual Studio command bars depth-first and hands each bar, popup and button to overridable
 * hooks that do nothing here and are meant for subclasses. TraverseCommandBars starts from every
 * top-level bar of the DTE, and TraverseCommandBarsRecursive descends through popups, updating the
 * status bar text once per bar visited. A constructor tag filters which popups and buttons reach
 * the hooks; a null tag lets every one through. COM failures while reading a control are logged
 * and skip only that control.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;
using JetBrains.UI.StatusBar;
using JetBrains.Util;
using CommandBars = Microsoft.VisualStudio.CommandBars.CommandBars;

namespace JetBrains.VsIntegration.ActionManagement
{
  internal class CommandBarTraverserBase
  {
    private readonly String myTag;

    public CommandBarTraverserBase(string tag)
    {
      myTag = tag;
    }

    /// <summary>
    /// Controls that are neither popups nor buttons are ignored; for a popup whose sub-bar cannot
    /// be read, neither the sub-bar nor the popup reaches any hook.
    /// </summary>
    private void TraverseCommandBarsRecursive(CommandBar bar, IStatusBar statusBar)
    {
      statusBar.SetText(string.Format("ReSharper: processing command bar '{0}'", bar.Name), false);
      foreach (CommandBarControl control in bar.Controls)
      {
        CommandBarPopup popup = control as CommandBarPopup;
        if (popup != null)
        {
          CommandBar subBar;
          try
          {
            subBar = popup.CommandBar;
          }
          catch (Exception e)
          {
            Logger.LogException(e);
            continue;
          }
          // The descent happens before the tag test, so items nested under a popup with a
          // non-matching tag are still visited; if reading the tag then fails, the
          // already-traversed sub-bar is simply not handed to the hooks.
          TraverseCommandBarsRecursive(subBar, statusBar);
          String tag;
          try
          {
            tag = popup.Tag;
          }
          catch (Exception e)
          {
            Logger.LogException(e);
            continue;
          }
          // Tag comparison is by string value; with myTag == null every popup matches, so
          // ProcessCommandBar then runs on every readable sub-bar.
          if (tag == myTag || myTag == null)
          {
            ProcessCommandBar(subBar);
            ProcessCommandBarPopup(popup);
          }
        }
        else
        {
          CommandBarButton button = control as CommandBarButton;
          if (button != null)
          {
            String tag;
            try
            {
              tag = button.Tag;
            }
            catch (Exception e)
            {
              Logger.LogException(e);
              continue;
            }
            if (tag == myTag || myTag == null)
            {
              ProcessCommandBarButton(button);
            }
          }
        }
      }
    }

    public void TraverseCommandBars(DTE dte, IStatusBar statusBar)
    {
      // Each top-level bar gets ProcessCommandBar without any tag check, unlike nested bars, which
      // get it only through a matching popup.
      foreach (CommandBar commandBar in (CommandBars)dte.CommandBars)
      {
        ProcessCommandBar(commandBar);
        TraverseCommandBarsRecursive(commandBar, statusBar);
      }
    }

    protected virtual void ProcessCommandBar(CommandBar commandBar)
    {
    }

    protected virtual void ProcessCommandBarButton(CommandBarButton commandBarButton)
    {
    }

    protected virtual void ProcessCommandBarPopup(CommandBarPopup commandBarPopup)
    {
    }
  }
}
