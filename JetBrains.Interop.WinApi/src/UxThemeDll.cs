/*
 * Declares uxtheme.dll entry points that take raw handles as void pointers. The handle returned by
 * OpenThemeData for a window and class list is what DrawThemeBackground draws with and what
 * CloseThemeData releases.
 */
using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi.Declarations.Structures;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  ///   P/Invokes for handling visual theme data.
  /// </summary>
  public static class UxThemeDll
  {
    #region Methods

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int CloseThemeData(void* hTheme);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int DrawThemeBackground(
      void* hTheme, void* hdc, int iPartId, int iStateId, RECT* pRect, RECT* pClipRect);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* OpenThemeData(void* hwnd, string pszClassList);

    public static unsafe bool IsAvailable()
    {
      // The module counts as available when loading it returns a non-null handle.
      void* module = Kernel32Dll.LoadLibraryW("UxTheme.dll");
      return module != null;
    }
    #endregion
  }
}
