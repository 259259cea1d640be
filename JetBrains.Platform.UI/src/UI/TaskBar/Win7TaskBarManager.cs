/*
 * Sends progress calls for the main window's taskbar button through IWin7TaskBar. On Windows
 * versions below 6.1, calls go to DummyTaskBar, whose members do nothing and return 0. On later
 * versions, one CWin7TaskBar is created, initialized with HrInit and cached for the process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.TaskBar
{
  internal class DummyTaskBar : IWin7TaskBar
  {
    public void HrInit()
    {      
    }

    public void AddTab(IntPtr hwnd)
    {      
    }

    public void DeleteTab(IntPtr hwnd)
    {      
    }

    public void ActivateTab(IntPtr hwnd)
    {      
    }

    public void SetActiveAlt(IntPtr hwnd)
    {      
    }

    public void MarkFullscreenWindow(IntPtr hwnd, bool fFullscreen)
    {      
    }

    public void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal)
    {      
    }

    public void SetProgressState(IntPtr hwnd, TBPFLAG tbpFlags)
    {      
    }

    public void RegisterTab(IntPtr hwndTab, IntPtr hwndMDI)
    {      
    }

    public void UnregisterTab(IntPtr hwndTab)
    {      
    }

    public void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore)
    {      
    }

    public void SetTabActive(IntPtr hwndTab, IntPtr hwndInsertBefore, uint dwReserved)
    {      
    }

    public uint ThumbBarAddButtons(IntPtr hwnd, uint cButtons, THUMBBUTTON[] pButtons)
    {
      return 0;
    }

    public uint ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, THUMBBUTTON[] pButtons)
    {
      return 0;
    }

    public void ThumbBarSetImageList(IntPtr hwnd, IntPtr himl)
    {      
    }

    public void SetOverlayIcon(IntPtr hwnd, IntPtr hIcon, [MarshalAs(UnmanagedType.LPWStr)] string pszDescription)
    {      
    }

    public void SetThumbnailTooltip(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string pszTip)
    {      
    }

    public void SetThumbnailClip(IntPtr hwnd, IntPtr prcClip)
    {      
    }

    public void SetTabProperties(IntPtr hwndTab, STPFLAG stpFlags)
    {      
    }
  }

  public class Win7TaskBarManager
  {
    static readonly object ourLock = new object();

    /// <summary>
    /// Volatile, with the double-checked lock below, so other threads only see the instance after
    /// HrInit has run.
    /// </summary>
    static volatile IWin7TaskBar ourTaskbar;

    static readonly IWin7TaskBar ourDummyTaskBar = new DummyTaskBar();
    
    static IWin7TaskBar Win7TaskBar
    {
      get
      {
        // Version 6.0 gets the dummy, while 6.1 and higher, such as 10.0, get the real taskbar.
        if (Environment.OSVersion.Version.Major < 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 1))        
          return ourDummyTaskBar;        

        if (ourTaskbar == null)
        {
          lock (ourLock)
          {
            if (ourTaskbar == null)
            {
              var taskbar = (IWin7TaskBar) new CWin7TaskBar();
              taskbar.HrInit();
              ourTaskbar = taskbar;
            }
          }
        }

        return ourTaskbar;
      }
    }

    public static void SetProgressValue(int current, int total)
    {
      // Convert.ToUInt32 throws OverflowException for negative values.
      Win7TaskBar.SetProgressValue(MainWindowHandle, Convert.ToUInt32(current), Convert.ToUInt32(total));
    }

    public static void SetProgressState(TaskBarProgressState state)
    {
      // The cast relies on TaskBarProgressState sharing TBPFLAG's numeric values.
      Win7TaskBar.SetProgressState(MainWindowHandle, (TBPFLAG)state);
    }

    static IntPtr MainWindowHandle
    {
      get
      {
        // Process.MainWindowHandle is zero when the process has no main window.
        return Process.GetCurrentProcess().MainWindowHandle;
      }
    }
  }
}
