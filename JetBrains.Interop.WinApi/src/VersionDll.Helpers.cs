using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Interop.WinApi
{
  public static partial class VersionDll
  {
    /// <summary>
    /// Reads a file's version resource through the version functions: size, block, then the fixed file info at the root.
    /// </summary>
    public static class Helpers
    {
      /// <summary>
      /// The numeric versions from a file's fixed file info (VS_FIXEDFILEINFO).
      /// </summary>
      public sealed class VersionInfo
      {
        [NotNull] public readonly Version FileVersion;
        [NotNull] public readonly Version ProductVersion;

        public VersionInfo([NotNull] Version fileVersion, [NotNull] Version productVersion)
        {
          FileVersion = fileVersion;
          ProductVersion = productVersion;
        }
      }

      /// <summary>
      /// Reads the version resource of the file.
      /// </summary>
      /// <exception cref="Win32Exception">The file has no version resource or it could not be read.</exception>
      [NotNull]
      public static unsafe VersionInfo GetFileVersionInfo([NotNull] string filename)
      {
        if (filename == null) throw new ArgumentNullException("filename");
        uint handle;
        uint size = GetFileVersionInfoSizeW(filename, &handle);
        if (size == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        var block = new byte[size];
        fixed (byte* pBlock = block)
        {
          if (GetFileVersionInfoW(filename, 0, size, pBlock) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
          void* pInfo;
          uint len;
          // The root block holds VS_FIXEDFILEINFO: signature, struct version, file version MS/LS, product version MS/LS.
          if (VerQueryValueW(pBlock, "\\", &pInfo, &len) == 0 || len < 6 * sizeof(uint))
            throw new Win32Exception(Marshal.GetLastWin32Error(), string.Format("The file {0} has no fixed file info.", filename));
          var info = (uint*) pInfo;
          return new VersionInfo(ToVersion(info[2], info[3]), ToVersion(info[4], info[5]));
        }
      }

      private static Version ToVersion(uint ms, uint ls)
      {
        return new Version((int) (ms >> 16), (int) (ms & 0xFFFF), (int) (ls >> 16), (int) (ls & 0xFFFF));
      }
    }
  }
}
