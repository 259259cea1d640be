/*
 * Throws ArgumentException when a menu item style combines mutually exclusive flags or sets bits
 * other than Enabled, Separator, GroupHeader and CanExpand. A valid style, including zero, passes
 * silently.
 */
using System;
using System.Linq;
using System.Text;

namespace JetBrains.UI.PopupMenu
{
  public static class MenuItemStyleValidator
  {
    public static void AssertValid(MenuItemStyle style)
    {
      // Check that no two bits following a pattern were set simultaneously
      MenuItemStyle[][] exclusiveFlagSets =
      {
        new[] { MenuItemStyle.Enabled, MenuItemStyle.Separator },
        new[] { MenuItemStyle.Separator, MenuItemStyle.GroupHeader },
        new[] { MenuItemStyle.Separator | MenuItemStyle.CanExpand }
      };
      foreach (MenuItemStyle[] exclusiveFlagSet in exclusiveFlagSets)
      {
        int flagcount = 0;
        foreach (MenuItemStyle flag in exclusiveFlagSet)
        {
          // A set member counts when any of its bits is set in the style.
          if ((style & flag) != 0) 
          {
            flagcount++;
          }
        }
        if (flagcount > 1)
        {
          var flagset = new StringBuilder();
          foreach (MenuItemStyle flag in exclusiveFlagSet)
          {
            if ((style & flag) != 0)
            {
              if (flagset.Length > 0)
                flagset.Append(", ");
              flagset.Append(flag);
            }
          }
          // The message lists the clashing flags in braces; for example, Enabled with Separator
          // gives "The {Enabled, Separator} flags cannot be used together."
          throw new ArgumentException(String.Format("The {{{0}}} flags cannot be used together.", flagset));
        }
      }

      // Check no style bits are unknown
      MenuItemStyle unknownBitsStylesMask = style
        & ~MenuItemStyle.Enabled
        & ~MenuItemStyle.Separator
        & ~MenuItemStyle.GroupHeader
        & ~MenuItemStyle.CanExpand;
      // Exclusive sets are checked first, so a style that has both a clash and unknown bits
      // reports the clash.
      if (unknownBitsStylesMask != 0)
        throw new ArgumentException(String.Format("Unknown item style {0}.", style));
    }
  }
}
