/*
 * Resolves a rotated icon id to the unrotated image of its static icon from the per-theme cache;
 * any other IconId type passed in fails the cast.
 */
using System;
using System.Windows.Media;
using JetBrains.Util;

namespace JetBrains.UI.Icons.Animation
{
  public class RotatedIconIdOwner : IIconIdOwner
  {
    ImageSource IIconIdOwner.TryGetImage(IconId iconid, IconTheme theme,
                                          IThemedIconManagerPerThemeCache themedIconManagerPerThemeCache,
                                          OnError onerror)
    {
      return themedIconManagerPerThemeCache.TryGetIconImageSource(((RotatedIconId) iconid).StaticIcon);
    }

    Type IIconIdOwner.IconIdType
    {
      get { return typeof (RotatedIconId); }
    }
  }
}
