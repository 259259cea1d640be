using System;
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// An editor text view as the text control window sees it: the view itself, its windows and the
  /// error stripe beside it (paint, clicks, size, visibility, cursor). Disposing it detaches
  /// everything that was attached to the view.
  /// </summary>
  public interface IVsTextViewShared : IDisposable
  {
    event PaintEventHandler ErrorStripePaint;

    event MouseEventHandler ErrorStripeMouseClick;

    void InvalidateErrorStripe();

    IWin32Window EditPaneWindow { get; }

    IntPtr ErrorStripeCursor { get; set; }

    Size ErrorStripeSize { get; }

    IWin32Window ErrorStripeWindow { get; }

    bool HasErrorStipe { get; set; }

    bool IsCustomizationFinished { get; }

    Microsoft.VisualStudio.TextManager.Interop.IVsTextView TextView { get; }

    IWin32Window TextViewWindow { get; }
  }
}
