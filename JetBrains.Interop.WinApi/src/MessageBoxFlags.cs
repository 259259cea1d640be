using System;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The uType of MessageBoxW: one button set combined with one icon.
  /// </summary>
  [Flags]
  public enum MessageBoxFlags : uint
  {
    YesNoCancel = 0x00000003,
    YesNo = 0x00000004,
    Error = 0x00000010,
    Question = 0x00000020,
    Exclamation = 0x00000030,
    Information = 0x00000040,
    IconExclamation = Exclamation,
    // MB_DEFBUTTON2: the second button (No of Yes/No) is the default.
    DefaultNo = 0x00000100,
  }

  /// <summary>
  /// The button-set part of <see cref="MessageBoxFlags"/>.
  /// </summary>
  public enum MbButton : uint
  {
    OK = 0x00000000,
    OKCancel = 0x00000001,
    YesNoCancel = 0x00000003,
    YesNo = 0x00000004,
  }

  /// <summary>
  /// The icon part of <see cref="MessageBoxFlags"/>.
  /// </summary>
  public enum MbIcon : uint
  {
    None = 0x00000000,
    Error = 0x00000010,
    Question = 0x00000020,
    Warning = 0x00000030,
    Information = 0x00000040,
  }

  /// <summary>
  /// The button a dialog box was closed with, as returned by MessageBoxW.
  /// </summary>
  public enum DialogBoxCommandId
  {
    IDOK = 1,
    IDCANCEL = 2,
    IDABORT = 3,
    IDRETRY = 4,
    IDIGNORE = 5,
    IDYES = 6,
    IDNO = 7,
    IDCLOSE = 8,
    Ok = IDOK,
    Yes = IDYES,
    No = IDNO,
  }
}
