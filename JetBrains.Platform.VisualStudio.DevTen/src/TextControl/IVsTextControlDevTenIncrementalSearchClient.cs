/*
 * Lets callers ask whether Visual Studio incremental search is active in a given, non-null WPF
 * text view.
 */
using System.Windows;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Text.Editor;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  public interface IVsTextControlDevTenIncrementalSearchClient
  {
    bool IsVsIncrementalSearchActive([NotNull] IWpfTextView wpfTextView);
  }
}
