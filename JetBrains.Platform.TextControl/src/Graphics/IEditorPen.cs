namespace JetBrains.TextControl.Graphics
{
  /// <summary>
  /// A pen handed out by an <see cref="IEditorGraphics"/>; only the graphics that made it know what
  /// it holds, and it lives until they are disposed.
  /// </summary>
  public interface IEditorPen
  {
  }
}
