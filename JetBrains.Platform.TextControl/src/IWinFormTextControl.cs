using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Extends basic <see cref="ITextControl"/> functionality with the WinForms control that hosts the text.
  /// </summary>
  public interface IWinFormTextControl : ITextControl
  {
    /// <summary>
    /// Gets the WinForms control of this text control.
    /// </summary>
    Control ContentControl { get; }
  }
}
