/*
 * Exposes a non-null observable RenderParams property that controls read when they render.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;

namespace JetBrains.CommonControls
{
  public interface IHaveRenderParams
  {
    [NotNull]
    IProperty<RenderParams> RenderParams { get; }
  }
}
