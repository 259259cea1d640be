/*
 * Managed mirrors of native text-manager enums and structs for interop. The structs declare
 * sequential layout and are marked NoReorder, so their field order fixes the memory image the
 * native side reads. The enum numbers are fixed values that must equal the native ones.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Interop.Declarations.TextManager
{
  [SuppressMessage("ReSharper", "UnusedMember.Global")]
  [Guid("bccebe05-d29c-11d2-aabd-00c04f688dde")]
  public enum vsIndentStyle
  {
    vsIndentStyleNone = 0,
    vsIndentStyleDefault = 1,
    vsIndentStyleSmart = 2,
  }

  /// <summary>
  /// Pack = 4 caps field alignment at 4 bytes, and the two uints give an 8-byte struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  [NoReorder]
  public struct FRAMEPREFERENCES
  {
    public uint fHorzScrollbar;
    public uint fVertScrollbar;
  }
#pragma warning disable 169


  /// <summary>
  /// After the 48 bytes of the 24-char buffer, the fields follow in declared order: each uint and
  /// the enum take 4 bytes, and the Guid comes last.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  [NoReorder]
  public struct LANGPREFERENCES
  {
    /// <summary>
    /// Fixed 24-character inline buffer, so the struct size stays constant and the following fields keep
    /// their native offsets.
    /// </summary>
    public unsafe fixed char szFileType[24];
    public uint fShowCompletion;
    public uint fShowSmartIndent;
    public uint fHideAdvancedAutoListMembers;
    public uint uTabSize;
    public uint uIndentSize;
    public uint fInsertTabs;
    public vsIndentStyle IndentStyle;
    public uint fAutoListMembers;
    public uint fAutoListParams;
    public uint fVirtualSpace;
    public uint fWordWrap;
    public uint fTwoWayTreeview;
    public uint fHotURLs;
    public uint fDropdownBar;
    public uint fLineNumbers;
    public Guid guidLang;
  }

  #pragma warning restore 169

  /// <summary>
  /// Apart from zero, each value is a single bit (1, 2, 16, 4096, 8192), so values can be OR-ed
  /// together. RSS_DEFAULT and RSS_TOP_LAYER both equal 0, and the obsolete lowercase names alias
  /// the same numbers.
  /// </summary>
  public enum RelativeSelectionStateFlags : uint
  {
    RSS_DEFAULT = 0u,
    RSS_TOP_LAYER = 0u,
    RSS_BUFFER = 1u,
    RSS_RELATIVE_LAYER = 2u,
    RSS_TRACKSEL = 16u,
    RSS_SET_WITHOUT_SCROLLING = 4096u,
    RSS_SET_TO_NEAREST_LOCAL = 8192u,
    [Obsolete("old flags for compatibility")] rssDefault = 0u,
    [Obsolete("old flags for compatibility")] rssTopLayer = 0u,
    [Obsolete("old flags for compatibility")] rssBuffer = 1u,
    [Obsolete("old flags for compatibility")] rssRelativeLayer = 2u,
    [Obsolete("old flags for compatibility")] rssTrackSel = 16u,
  }
  public enum SELECTIONSTATEFLAGS : uint
  {
    ssfDefault = 0u,
    ssfColumn = 1u,
  }
  public enum GetSelectedAtomFlags : uint
  {
    gsaDefault = 0u,
  }

  [StructLayout(LayoutKind.Sequential)]
  [NoReorder]
  public struct ViewCol
  {
    /// <summary>
    /// Wrapping one int keeps ViewCol the same 4-byte size as the int it replaces in the native
    /// layout.
    /// </summary>
    private int Value;
  }

  /// <summary>
  /// Sequential layout must match the native selection state; each column is a ViewCol wrapping one
  /// int, while lines are 32-bit.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  [NoReorder]
  public struct SELECTIONSTATE
  {
    public ViewCol iAnchorCol;
    public int iAnchorLine;
    public ViewCol iActiveCol;
    public int iActiveLine;
    public SELECTIONSTATEFLAGS dwFlags;
    public uint dwReserved;
  }
}
