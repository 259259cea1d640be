namespace JetBrains.TextControl.Impl
{
  /// <summary>
  /// Where a text control is in its disposal: not yet, running the before-dispose handlers, or
  /// done.
  /// </summary>
  internal enum IsDisposedState
  {
    NotDisposed,
    Disposing,
    Done
  }
}
