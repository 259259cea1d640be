using System;
using JetBrains.Annotations;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// The icons of a themed icon manager, indexed by icon id. A lightweight wrapper: each lookup gives a new loader
  /// bound to the manager, whose images follow the manager's current theme.
  /// </summary>
  public class ThemedIconManagerIcons
  {
    [NotNull] private readonly IThemedIconManager myThemedIconManager;

    public ThemedIconManagerIcons([NotNull] IThemedIconManager themedIconManager)
    {
      if (themedIconManager == null) throw new ArgumentNullException("themedIconManager");
      myThemedIconManager = themedIconManager;
    }

    [NotNull]
    public ThemedIconLoader this[[NotNull] IconId iconid]
    {
      get { return new ThemedIconLoader(iconid, myThemedIconManager); }
    }
  }
}
