namespace JetBrains.VsIntegration.Interop.Shim.TextManager
{
  /// <summary>
  /// A text buffer whose text-changed events can be muted for a while (e.g. around moving the caret, which must not
  /// be taken for an edit).
  /// </summary>
  public interface IVsTextLinesEx
  {
    /// <summary>
    /// 1 mutes the buffer's text-changed events, 0 lets them through again.
    /// </summary>
    void SetSuppressTextChangedEvent(int isSuppressed);
  }
}
