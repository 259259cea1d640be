/*
 * Retargets mouse-wheel messages to the window under the pointer while the application-wide
 * IsFixingMouseWheel setting is on. A get-message hook is installed when the setting turns true
 * and disposed with that run's lifetime. The hook only rewrites a message whose target window
 * differs from the one under the cursor and runs on the same process and thread.
 */
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Util;

namespace JetBrains.UI.Application
{
  [ShellComponent(ProgramConfigurations.VS_ADDIN)]
  public class MouseWheelRedirector
  {
    public MouseWheelRedirector(Lifetime lifetime, ISettingsStore settings)
    {
      // The hook lives exactly as long as lifetimeRun, so toggling the setting off removes it and
      // toggling it on again installs a new one.
      settings.BindToContextLive(lifetime, ContextRange.ApplicationWide).GetValueProperty(lifetime, (UserInterfaceSettings st) => st.IsFixingMouseWheel).WhenTrue(lifetime, delegate(Lifetime lifetimeRun)
      {
        // Install WinMsg hook for WM_MOUSEWHEEL messages
        lifetimeRun.AddDispose(new WindowsHook(HookType.WH_GETMESSAGE, OnHookedMessage));
      });
    }

    unsafe static bool OnHookedMessage(object sender, HookEventArgs args)
    {
      MSG* msg = args.GetMsgStruct();
      if ((*msg).message == (uint)WindowsMessages.WM_MOUSEWHEEL) // handle mouse wheel
      {
        void* hwnd = (*msg).hwnd;
        void* hwndAtPoint = User32Dll.WindowFromPoint((*msg).pt);
        // A null hwndAtPoint means nothing is under the cursor, and an equal handle needs no
        // change.
        if (hwndAtPoint != null && hwndAtPoint != hwnd) // if window(s) are under mouse pointer
        {
          // bless: http://tech.groups.yahoo.com/group/mshtml-dev/message/9774
          uint PIDPoint, PIDFocus, TIDPoint, TIDFocus;
          TIDPoint = User32Dll.GetWindowThreadProcessId(hwndAtPoint, &PIDPoint);
          TIDFocus = User32Dll.GetWindowThreadProcessId(hwnd, &PIDFocus);
          // Redirection is limited to windows of the same process and thread, so the message never
          // crosses into another thread's message queue.
          if (PIDPoint == PIDFocus && TIDFocus == TIDPoint) // if at the same thread
            (*msg).hwnd = hwndAtPoint;
        }
      }
      return true;
    }
  }
}
