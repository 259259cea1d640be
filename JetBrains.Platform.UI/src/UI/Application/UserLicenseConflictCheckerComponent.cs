/*
 * Detects one license being used by different Windows users on the local network. When the license
 * checker reports a local license that never expires and the descriptor allows the check, the
 * component listens on the multicast ports. It also broadcasts a packet holding the encrypted
 * license key, the license user name and the Windows user name. Incoming packets are decoded and
 * compared with the current license; a match on key and user name from another Windows user queues
 * a conflict dialog. Closing that dialog with anything but OK shuts the product down. The current
 * license, its lifetime and the listening flag are reset each time the license information
 * changes.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.UI.License;
using JetBrains.UI.Options.Helpers;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.License;
using JetBrains.UI.Application;
using JetBrains.UI.Application.License;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Lazy;

namespace JetBrains.UI.Application
{
  [EnvironmentComponent(Sharing.Product)]
  public class UserLicenseConflictCheckerComponent : IPortListener
  {
    protected const string UNKNOWN_USER = "<UNKNOWN USER>";

    /// <summary>
    /// Written as the packet's first byte and required to match on receipt, so components that
    /// override it ignore each other's broadcasts.
    /// </summary>
    protected virtual byte ProductId
    {
      get
      {
        return 0;
      }
    }

    [NotNull] private readonly ILicenseCheckerComponent myLicenseChecker;
    [NotNull] private readonly IApplicationDescriptor myDescriptor;
    [NotNull] private readonly SocketManager mySocketManager;
    [NotNull] private readonly IThreading myInvocator;

    [CanBeNull] private readonly JetBrains.Util.Lazy.Lazy<IMainWindow> myMainWindow;
    /// <summary>
    /// Returns null when no main window was injected or the window is no longer valid, so the
    /// conflict dialog then gets no owner window.
    /// </summary>
    protected IMainWindow MainWindow
    {
      get
      {
        if (myMainWindow == null)
          return null;
        var mainWindow = myMainWindow.Value;
        if (!IWin32WindowEx.IsValidWindow(mainWindow))

          return null;
        return mainWindow;
      }
    }

    private Lifetime myCurrentLifetime;
    private LicenseData myCurrentLicenseData;
    private bool myContinueListening;

    /// <summary>
    /// Requires myCurrentLicenseData to be set; the constructor calls this only after checking
    /// that.
    /// </summary>
    public void BroadcastLicense()
    {
      Logger.LogMessage("[ULCCC] Broadcast windowUserName={0}, userName={1}", GetWindowsUserName(), myCurrentLicenseData.UserName);
      mySocketManager.Send(CreateLicensePackage(myCurrentLicenseData));
    }

    public UserLicenseConflictCheckerComponent(Lifetime componentLifetime, ILicenseCheckerComponent licenseChecker, IApplicationDescriptor descriptor, SocketManager socketManager, IThreading invocator, [Optional] JetBrains.Util.Lazy.Lazy<IMainWindow> mainWindow)
    {
      myLicenseChecker = licenseChecker;
      myDescriptor = descriptor;
      mySocketManager = socketManager;
      myInvocator = invocator;
      myMainWindow = mainWindow;

      // Runs for each license-information value, each with its own lifetime. The port listener and
      // the reset of myContinueListening are bound to that lifetime and end with it.
      licenseChecker.LicenseInformation.ForEachValue(componentLifetime, (licenseInformationLifetime, licenseInformation) =>
      {
        myCurrentLifetime = licenseInformationLifetime;
        if (licenseInformation == null)
        {
          myCurrentLicenseData = null;
          return;
        }

        if (licenseInformation.LicenseMode == LicenseMode.LOCAL)
        {
          myCurrentLicenseData = licenseInformation.UserLicense;
          if (myCurrentLicenseData != null &&
            myCurrentLicenseData.IsEndless &&
            myDescriptor.DoCheckLicenseReuseOverNetwork)
          {
            myContinueListening = true;

            mySocketManager.AddPortListener(licenseInformationLifetime, this, SocketManager.MULTICAST_ADDRESS, SocketManager.MULTICAST_PORTS);
            BroadcastLicense();
            
            licenseInformationLifetime.AddAction(() => myContinueListening = false);
          }
        }
      });
    }

    /// <summary>
    /// Bytes 0 to 3 hold ProductId; only byte 0 is written and the rest stay 0. Three records
    /// follow, each a 4-byte little-endian length and then that many UTF-16 bytes: the encrypted
    /// key, the user name and the Windows user name. For example, 20, 6 and 6 bytes give 20 + 6 + 6
    /// + 4 × 4 = 48 bytes, with the lengths at offsets 4, 28 and 38.
    /// </summary>
    private byte[] CreateLicensePackage(LicenseData userLicense)
    {
      byte[] licenseKeyBytes = Encoding.Unicode.GetBytes(EncryptionUtil.Encrypt(userLicense.LicenseKey));
      byte[] nameBytes = Encoding.Unicode.GetBytes(userLicense.UserName);
      byte[] windowsUserNameBytes = Encoding.Unicode.GetBytes(GetWindowsUserName());
      byte[] data = new byte[licenseKeyBytes.Length + nameBytes.Length + windowsUserNameBytes.Length + 4 * 4];
      data[0] = ProductId;
      
      int pos = 4;
      CopyArray(data, ref pos, licenseKeyBytes);
      CopyArray(data, ref pos, nameBytes);
      CopyArray(data, ref pos, windowsUserNameBytes);

      return data;
    }

    /// <summary>
    /// Writes the length prefix and then the data at pos, and moves pos past both.
    /// </summary>
    protected static void CopyArray(byte[] dst, ref int pos, byte[] data)
    {
      int length = data.Length;
      Array.Copy(IntToBytes(length), 0, dst, pos, 4);
      Array.Copy(data, 0, dst, pos + 4, length);
      pos += 4 + length;
    }

    /// <summary>
    /// Little-endian order: 300 gives {0x2C, 0x01, 0, 0}.
    /// </summary>
    private static byte[] IntToBytes(int i)
    {
      return new byte[] {(byte)(i & 0xFF), (byte)((i >> 8) & 0xFF), (byte)((i >> 16) & 0xFF), (byte)((i >> 24) & 0xFF)};
    }

    /// <summary>
    /// Returns -1 when fewer than 4 bytes remain, which GetLicenseData treats as a malformed
    /// packet.
    /// </summary>
    private static int BytesToInt(byte[] data, int pos)
    {
      if (data.Length < pos+4)
        return -1;

      return data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos+3] << 24);
    }

    /// <summary>
    /// Strips a domain prefix, so domain\bob gives bob. A name without a backslash is returned
    /// whole, and any exception gives UNKNOWN_USER.
    /// </summary>
    protected static string GetWindowsUserName()
    {
      try
      {
        WindowsIdentity id = WindowsIdentity.GetCurrent();
        if (id == null)
          return UNKNOWN_USER;

        string name = id.Name;
        int idx = name.IndexOf('\\');
        if (idx == -1 || idx == name.Length)
          return name;
        return name.Substring(idx + 1);
      }
      catch (Exception)
      {
        return UNKNOWN_USER;
      }
    }

    /// <summary>
    /// Reverses CreateLicensePackage. It returns null when the product id differs or any length is
    /// negative or runs past the end, and windowsUserName then stays UNKNOWN_USER.
    /// </summary>
    [CanBeNull]
    protected LicenseData GetLicenseData(byte[] data, out string windowsUserName)
    {
      windowsUserName = UNKNOWN_USER;
      // Reads all four bytes; this matches ProductId because the sender leaves bytes 1 to 3 at
      // zero.
      int productId = BytesToInt(data, 0);
      if (productId != ProductId)
        return null;

      int licLen = BytesToInt(data, 4);
      if (licLen < 0 || data.Length - 8 < licLen)
        return null;
      String enc = Encoding.Unicode.GetString(data, 8, licLen);

      string licenseKey = EncryptionUtil.Decrypt(enc);

      int nameLen = BytesToInt(data, licLen + 8);
      if (nameLen < 0 || data.Length - licLen - 12 < nameLen)
        return null;
      string name = Encoding.Unicode.GetString(data, licLen + 12, nameLen);

      int windowsUserNamePos = licLen + 12 + nameLen;
      int winNameLen = BytesToInt(data, windowsUserNamePos);
      if (winNameLen < 0 || data.Length - windowsUserNamePos - 4 < winNameLen)
        return null;
      windowsUserName = Encoding.Unicode.GetString(data, windowsUserNamePos + 4, winNameLen);

      // Only the key and the user name are carried; the other fields are null.
      return new LicenseData(null, licenseKey, name, null);
    }

    bool IPortListener.ContinueListening
    {
      get
      {
        return myContinueListening;
      }
    }

    void IPortListener.OnBytesReceived(IPEndPoint from, byte[] data)
    {
      string windowsUserName;
      LicenseData userLicense = GetLicenseData(data, out windowsUserName);
      Logger.LogMessage("[ULCCC] Received from={0}, windowUserName={1} userName={2}", from, windowsUserName, userLicense != null ? userLicense.UserName : "(null)");

      // if the message is sent by the current application instance, ignore
      if (SocketManager.IsFromUs(from))
        return;

      // ignore if this product doesn't have the endless license
      if (myCurrentLicenseData == null || !myCurrentLicenseData.IsEndless || myCurrentLicenseData.LicenseType == LicenseType.Academic)
        return;

      // login equals but windows user name differs
      if (userLicense != null && userLicense.UserName == myCurrentLicenseData.UserName &&
          userLicense.LicenseKey == myCurrentLicenseData.LicenseKey &&
          !windowsUserName.Equals(GetWindowsUserName(), System.StringComparison.InvariantCultureIgnoreCase))
      {
        // The dialog is queued on myInvocator and bound to the lifetime of the license that is
        // current now.
        myInvocator.Queue(myCurrentLifetime, "OnBytesReceived", () =>
          {
            using (var form = new LicenseConflictForm(this, myLicenseChecker, from.Address, myDescriptor))
            {
              DialogResult result = form.ShowDialog(MainWindow);
              if (result != DialogResult.OK) // form closed with error
              {
                // Clearing the flag tells the port listener that listening should end before the
                // product shuts down.
                myContinueListening = false;
                ShutdownProduct();
              }
            }
          });
      }
    }

    private void ShutdownProduct()
    {
      myLicenseChecker.ShutdownProduct();
    }
  }
}
