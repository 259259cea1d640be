/*
 * Exposes the code, tooltip, dialog and menu fonts as observable properties whose values are
 * marked as never null.
 */
using JetBrains.DataFlow;
using JetBrains.UI.Components.Fonts;

namespace JetBrains.UI.CommonControls.Fonts
{
  public interface IFontsManager
  {
    IProperty<EitherFont /*!*/> DefaultCodeFont { get; }
    IProperty<EitherFont /*!*/> TipFont { get; }
    IProperty<EitherFont /*!*/> DialogFont { get; }
    IProperty<EitherFont /*!*/> MenuFont { get; }
  }
}
