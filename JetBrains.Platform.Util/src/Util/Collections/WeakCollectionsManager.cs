/*
 * Exposes one shared Statistics instance, allocated once under a fixed collections category name.
 */
using System;

namespace JetBrains.Util.Collections
{
  public static class WeakCollectionsManager
  {
    public static readonly Statistics Statistics =
      JetBrains.Util.Statistics.Allocate(String.Format("Collections.WeakWhatever"));
  }
}
