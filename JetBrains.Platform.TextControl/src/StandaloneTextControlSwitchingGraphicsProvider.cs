using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Impl;

namespace JetBrains.TextControl
{
  /// <summary>
  /// <c>StandaloneTextControlSwitchingGraphicsProvider</c> provides an <see cref="IEditorGraphics"/> implementation according to
  /// current TextControl mode.
  /// </summary>
  [ShellComponent]
  [SuppressMessage("ReSharper", "VirtualMemberNeverOverriden.Global")]
  public class StandaloneTextControlSwitchingGraphicsProvider
  {
    /// <summary>
    /// Always returns the shared Windows Forms drawing provider; as a virtual method, subclasses
    /// can return a different provider.
    /// </summary>
    [NotNull]
    public virtual IEditorGraphicsProvider CreateGraphicsProvider()
    {
      return DrawingEditorGraphicsProvider.INSTANCE;
    }
  }
}
