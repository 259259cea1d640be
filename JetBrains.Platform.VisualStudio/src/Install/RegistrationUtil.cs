/*
 * Removes the product's menu items, popups and commands from an installed Visual Studio, and finds
 * where that Visual Studio is installed by reading the registry. CleanupUIFromVisualStudio starts
 * Visual Studio through COM automation and registers MessageFilter on the calling thread. It then
 * runs DeleteProductUIFromVisualStudio, which walks every command bar and lets
 * DeleteProductMenuItemsFromCommandBar and DeleteProductMenuItemsFromCommandBarPopup recurse into
 * each other through nested popups. A button counts as the product's when its command name starts
 * with the product name. Afterwards the instance is told to quit, the COM object is released and
 * the filter is revoked.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.VsIntegration.ActionManagement;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.Win32;

using _CommandBarPopup = Microsoft.VisualStudio.CommandBars.CommandBarPopup;

namespace JetBrains.VsIntegration.Install
{
  public static class RegistrationUtil
  {
    public static void CleanupUIFromVisualStudio(string vsVersion, string vsRootSuffix, VsActionManager vsActionManager)
    {
      var applicationObject = default(EnvDTE._DTE);
      try
      {
        // The ProgID is built from the version string, so "10.0" gives "VisualStudio.DTE.10.0". If
        // that ProgID cannot be found or started, the error is only logged and no cleanup is done.
        var type = Type.GetTypeFromProgID("VisualStudio.DTE." + vsVersion);
        applicationObject = (EnvDTE._DTE) Activator.CreateInstance(type, true);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }

      if (applicationObject != null)
      {
        // Visual Studio can reject automation calls while it is busy. The filter turns a
        // retry-later rejection into an immediate retry, so the calls below do not simply fail.
        MessageFilter.Register();
        try
        {
          DeleteProductUIFromVisualStudio(applicationObject, vsActionManager);
          applicationObject.Quit();
        }
        catch (COMException)
        {
        }

        // Only a COMException is caught above, so this release and the revoke still run after one.
        Marshal.ReleaseComObject(applicationObject);
        MessageFilter.Revoke();
      }
    }

    [NotNull]public static FileSystemPath GetDevEnvInstallDirFromRegistry([NotNull] string sVsHive)
    {
      if (sVsHive == null)
        throw new ArgumentNullException("sVsHive");
      // For example, a hive of "10.0" reads SOFTWARE\Microsoft\VisualStudio\10.0 under
      // HKEY_LOCAL_MACHINE.
      var path = string.Format(@"SOFTWARE\Microsoft\VisualStudio\{0}", sVsHive);
      var installDir = Registry.LocalMachine.InWin32().GetStringValue(path, "InstallDir", OnError.Throw);
      // OnError.Throw covers read errors, but a null result still has to be turned into an
      // exception here.
      if (installDir == null)
        throw new InvalidOperationException(string.Format("Could not get the VS InstallDir from the {0} Registry path.", path.QuoteIfNeeded()));
      return new FileSystemPath(installDir);
    }

    static readonly string[] MenuPathsToDeleteItemsIn = EmptyArray<string>.Instance;

    static void DeleteProductMenuItemsFromCommandBar(EnvDTE._DTE applicationObject, CommandBar commandBar)
    {
      // For the bar named MenuBar, only the popups listed in MenuPathsToDeleteItemsIn are
      // searched, and the general scan below is skipped.
      if (commandBar.Name == "MenuBar")
      {
        if (MenuPathsToDeleteItemsIn != null)
        {
          foreach (var menuPath in MenuPathsToDeleteItemsIn)
          {
            var menuToDelete = default(_CommandBarPopup);
            try
            {
              // The indexer throws when no control has that caption, so a missing menu is logged
              // and passed over.
              menuToDelete = commandBar.Controls[menuPath] as _CommandBarPopup;
            }
            catch (Exception e)
            {
              Logger.LogExceptionSilently(e);
            }

            if (menuToDelete != null)
              DeleteProductMenuItemsFromCommandBarPopup(applicationObject, menuToDelete);
          }

          return;
        }
      }

      var beginTime = DateTime.Now;

      var commands = applicationObject.Commands;
      Logger.LogMessage("Deleting ReSharper menu items from command bar '{0}' STARTED", commandBar.Name);
      foreach (CommandBarControl control in commandBar.Controls)
      {
        var button = control as CommandBarButton;
        if (button != null)
        {
          var controlID = default(string);
          var controlHelpContextId = default(int);
          try
          {
            // A button with no command behind it makes CommandInfo throw. Such a button is skipped
            // because it cannot be matched to a product command.
            commands.CommandInfo(control, out controlID, out controlHelpContextId);
          }
          catch (Exception)
          {
            continue;
          }

          EnvDTE.Command command;
          try
          {
            command = commands.Item(controlID, controlHelpContextId);
          }
          catch (Exception)
          {
            command = null;
          }

          if (command != null)
          {
            // The match is on the product-name prefix, ignoring case. That way buttons of dynamic
            // commands are found whichever product version added them.
            if (command.Name.StartsWith(VersionIndependentDynamicCommandNamePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
              try
              {
                Logger.LogMessage("Deleting button '{0}'", button.Caption);
                button.Delete(false);
              }
              catch (Exception e) 
              {
                Logger.LogExceptionSilently(e);
              }
            }
          }
        }
        else
        {
          var popup = control as _CommandBarPopup;
          if (popup != null)
            DeleteProductMenuItemsFromCommandBarPopup(applicationObject, popup);
        }
      }

      var elapsedTime = DateTime.Now - beginTime;
      Logger.LogMessage("Deleting ReSharper menu items from command bar '{0}' FINISHED, elapsed time {1} secs", commandBar.Name, elapsedTime.TotalSeconds);
    }

    /// <summary>
    /// Static initializers run in the order they are written, before the first call into the class,
    /// so this prefix is set before any bar is scanned.
    /// </summary>
    static readonly string VersionIndependentDynamicCommandNamePrefix = ApplicationDescriptor.CreateInstance(AppDomain.CurrentDomain.GetAssemblies()).ProductName;

    static void DeleteProductMenuItemsFromCommandBarPopup(EnvDTE._DTE applicationObject, _CommandBarPopup popup)
    {
      var commandBar = default(CommandBar);
      try
      {
        commandBar = popup.CommandBar;
      }
      catch(Exception e)
      {
        Logger.LogExceptionSilently(e);
      }

      if (commandBar != null)
      {
        DeleteProductMenuItemsFromCommandBar(applicationObject, commandBar);
        // The popup is deleted only once the recursive call has emptied its bar. A popup that
        // still holds other items is kept.
        if (commandBar.Controls.Count == 0)
        {
          try
          {
            Logger.LogMessage("Deleting popup '{0}'", popup.Caption);
            popup.Delete(false);
          }
          catch(Exception e)
          {
            Logger.LogExceptionSilently(e);
          }
        }
      }
    }

    static void DeleteProductUIFromVisualStudio(EnvDTE._DTE applicationObject, VsActionManager vsActionManager)
    {
      foreach (CommandBar commandBar in (CommandBars) applicationObject.CommandBars)
      {
        try
        {
          // Swallowing a COMException for one bar lets the remaining bars still be cleaned.
          DeleteProductMenuItemsFromCommandBar(applicationObject, commandBar);
        }
        catch (COMException)
        {
        }
      }
      
      // Menu items are removed first. After that, every command whose ID belongs to one of the
      // product's runtime command sets is deleted from Visual Studio.
      var vsCommandSets = vsActionManager.VsCommandSets;
      foreach (EnvDTE.Command command in applicationObject.Commands)
      {
        if (command != null)
        {
          var id = command.GetCommandID();
          if (vsCommandSets.IsProductRuntimeCommandSet(id))
          {
            try
            {
              command.Delete();
            }
            catch (Exception e)
            {
              Logger.LogExceptionSilently(e);
            }
          }
        }
      }
    }

    /// <summary>
    /// COM calls these methods through a vtable laid out in declaration order, so the order must
    /// stay as written. PreserveSig returns the int codes as they are instead of turning them into
    /// exceptions.
    /// </summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleMessageFilter
    {
      [MethodImpl(MethodImplOptions.PreserveSig)]
      int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr
                                                                                  lpInterfaceInfo);
      [MethodImpl(MethodImplOptions.PreserveSig)]
      int RetryRejectedCall(
          IntPtr hTaskCallee,
          int dwTickCount,
          int dwRejectType);
      [MethodImpl(MethodImplOptions.PreserveSig)]
      int MessagePending(
          IntPtr hTaskCallee,
          int dwTickCount,
          int dwPendingType);
    }

    public class MessageFilter : IOleMessageFilter
    {
      [DllImport("Ole32.dll", EntryPoint = "CoRegisterMessageFilter")]
      private static extern int CoRegisterMessageFilter(
          IOleMessageFilter newFilter, out IOleMessageFilter
          oldFilter);

      #region IOleMessageFilter Members

      public static void Register()
      {
        IOleMessageFilter newFilter = new MessageFilter();
        IOleMessageFilter oldFilter;
        // The filter that was registered before is discarded, so Revoke does not restore it. The
        // result code of the call is ignored.
        CoRegisterMessageFilter(newFilter, out oldFilter);
      }

      public static void Revoke()
      {
        IOleMessageFilter oldFilter;
        // Passing null removes the filter from this thread.
        CoRegisterMessageFilter(null, out oldFilter);
      }

      int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller,
                                               int dwTickCount, IntPtr lpInterfaceInfo)
      {
        return 0; //SERVERCALL_ISHANDLED
      }

      int IOleMessageFilter.MessagePending(
          IntPtr hTaskCallee,
          int dwTickCount,
          int dwPendingType)
      {
        return 2; //PENDINGMSG_WAITDEFPROCESS
      }

      int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee,
                                              int dwTickCount, int dwRejectType)
      {
        if (dwRejectType == 2) // SERVERCALL_RETRYLATER
        {
          // Retry the thread call immediately if return >=0 &
          // <100
          return 99;
        }
        return -1; // Too busy; cancel call
      }

      #endregion
    }
  }
}
