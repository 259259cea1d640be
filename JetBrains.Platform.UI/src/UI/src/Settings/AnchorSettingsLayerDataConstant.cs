/*
 * Wraps a settings layer identity so it can be placed in a data context under the static
 * DataConstant key.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Util;

namespace JetBrains.UI.src.Settings
{
  /// <summary>
  /// Anchor для получения идентификатора выбранного слоя настроек
  /// </summary>
  public class AnchorSettingsLayerDataConstant
  {
    [NotNull]
    public readonly UserFriendlySettingsLayer.Identity Value;

    public AnchorSettingsLayerDataConstant([NotNull] UserFriendlySettingsLayer.Identity value)
    {
      // A null identity is rejected here, so Value is never null.
      if (value == null) throw new ArgumentNullException("value");
      Value = value;
    }

    public static readonly DataConstant<AnchorSettingsLayerDataConstant> DataConstant =
      new DataConstant<AnchorSettingsLayerDataConstant>("AnchorSettingsLayerDataConstant");
  }
}
