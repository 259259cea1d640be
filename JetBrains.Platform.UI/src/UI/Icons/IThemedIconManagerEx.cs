/*
 * Extends the themed icon manager with a lookup of an icon loader by compiled icon class type.
 */
using System;
using JetBrains.Annotations;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.Util;

namespace JetBrains.UI.Icons
{
  public static class IThemedIconManagerEx
  {
    public static ThemedIconLoader GetIcon<TIconClass>([NotNull] this IThemedIconManager thіs) where TIconClass : CompiledIconClass
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      ThemedIconManagerIcons icons = thіs.Icons;
      // A type that yields no compiled icon id falls back to the invalid icon's id, so the indexer
      // never gets null.
      IconId iconId = CompiledIconClassAttribute.TryGetCompiledIconClassId(typeof(TIconClass), OnError.LogException) ?? UI.Resources.SpecialThemedIcons.InvalidIcon.Id;
      return icons[iconId];
    }
  }
}
