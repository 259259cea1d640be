using System;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// Owner of IconId
  /// </summary>
  public interface IIconIdOwner
  {
    /// <summary>
    /// IconId type
    /// </summary>
    [NotNull]
    Type IconIdType
    { get; }

    /// <summary>
    /// Try to get ImageSource representation of iconId
    /// </summary>
    /// <param name="iconid">IconId, which declared image</param>
    /// <param name="theme">icon theme</param>
    /// <param name="themedIconManagerPerThemeCache">Per theme cache</param>
    /// <param name="onerror">Onerror to use, if the method cannot create instance</param>
    [CanBeNull]
    ImageSource TryGetImage([NotNull] IconId iconid, [NotNull] IconTheme theme,
      [NotNull] IThemedIconManagerPerThemeCache themedIconManagerPerThemeCache,
      [NotNull] OnError onerror);
  }
}
