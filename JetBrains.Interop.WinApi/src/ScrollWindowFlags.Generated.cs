using System;
using System.Diagnostics.CodeAnalysis;


namespace JetBrains.Interop.WinApi
{
/// <summary>
/// Each value is a distinct bit, so the flags can be combined and tested with HasFlag.
/// </summary>
[Flags]
public enum ScrollWindowFlags : UInt32
{
  /// <summary>
  /// <para>Erases the newly invalidated region when the <strong>ScrollWindowEx </strong>function is called. If this flag is not specified, the invalidated region is not erased and an application should erase the region or redraw the window at a later time.</para>
  /// </summary>
  SW_ERASE = 0x00000004,
  /// <summary>
  /// <para>Invalidates the region that is uncovered as a result of scrolling. If this flag is not specified, the region is not invalidated and an application should invalidate the region or redraw the window at a later time.</para>
  /// </summary>
  SW_INVALIDATE = 0x00000002,
  /// <summary>
  /// <para>Scrolls all child windows that intersect the rectangle pointed to by the <i>prcScroll</i> parameter by the number of pixels specified by the <i>dx</i> and <i>dy</i> parameters.</para>
  /// <para>To prevent child windows from being scrolled, do not specify <b>SW_SCROLLCHILDREN</b>. Windows always scrolls child windows that intersect the rectangle pointed to by the <i>prcScroll</i> parameter when the <strong>ScrollWindowEx </strong>function scrolls the client area of the parent window, whether or not <b>SW_SCROLLCHILDREN</b> is specified.</para>
  /// </summary>
  SW_SCROLLCHILDREN = 0x00000001,
  /// <summary>
  /// <para>Windows leaves the invalidated rectangle in a stretched state instead of just filling in the invalidated region with the background brush. A device context with a translation mode of MM_ANISOTROPIC is stretched when the mapping mode or window extents of the device context change.</para>
  /// </summary>
  SW_SMOOTHSCROLL = 0x00000010
}
} // namespace JetBrains.Interop.WinApi
