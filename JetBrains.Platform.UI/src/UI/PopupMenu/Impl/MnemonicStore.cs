/*
 * Keeps a one-to-one map between popup menu items and their keyboard mnemonics, stored as
 * characters upper-cased in the current UI culture so lookups ignore case. Watch hooks an item
 * list: removed items are unregistered, and each added item first tries its manual mnemonic and
 * then an automatic pick from its display text. A manual mnemonic is either positional, marked
 * with '&', or a single free character placed at its best occurrence. Each registration goes
 * through RegisterMnemonic, which rejects a second mnemonic for an item or a second item for a
 * character.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.PopupMenu.Impl
{
  public class MnemonicStore
  {
    /// <summary>
    /// The item is on the left and the upper-cased character on the right; both sides are unique,
    /// which RegisterMnemonic checks before adding.
    /// </summary>
    [NotNull] protected readonly BidirectionalMap<JetPopupMenuItem, char> myMapMnemonicToItem = new BidirectionalMap<JetPopupMenuItem, char>();

    public static char PreprocessMnemonic(char ch)
    {
      // Every stored and looked-up character passes through here, so 'a' and 'A' are the same
      // mnemonic.
      return char.ToUpper(ch, CultureInfo.CurrentUICulture);
    }

    [NotNull]
    public IList<JetPopupMenuItem> GetItemsByMnemonic(char ch)
    {
      // Returns at most one item, since a character maps to a single item, and an empty array when
      // there is none.
      var item = TryGetItemByMnemonic(ch);
      if (item == null) return EmptyArray<JetPopupMenuItem>.Instance;
      return new[] {item};
    }

    [CanBeNull]
    public JetPopupMenuItem TryGetItemByMnemonic(char ch)
    {
      JetPopupMenuItem item;
      myMapMnemonicToItem.TryGetLeftByRight(PreprocessMnemonic(ch), out item);
      return item;
    }

    public char RegisterMnemonic(char ch, [NotNull] JetPopupMenuItem item)
    {
      if (item == null) throw new ArgumentNullException("item");

      ch = PreprocessMnemonic(ch);
      // Both checks run before the map changes, so a rejected call leaves the store and the item
      // as they were.
      if (myMapMnemonicToItem.ContainsLeft(item))
        throw new InvalidOperationException(string.Format("The menu item “{0}” whom you're trying to assign the “{1}” mnemonic is already assigned the “{2}” mnemonic.", item.DisplayName.Text, ch, TryGetMnemonicByItem(item)));
      if (myMapMnemonicToItem.ContainsRight(ch))
        throw new InvalidOperationException(string.Format("The mnemonic “{0}” to whom you're trying to assign the menu item “{1}” is already assigned to the “{2}” menu item.", ch, item.DisplayName.Text, TryGetItemByMnemonic(ch).DisplayName.Text));

      myMapMnemonicToItem.Add(item, ch);
      // The item keeps its own copy of the character, which TryUnregister clears again.
      item.Mnemonic = ch;
      return ch;
    }
    public char RegisterMnemonicAndHighlight(char ch, [NotNull] JetPopupMenuItem item, int index)
    {
      if (item == null) throw new ArgumentNullException("item");

      ch = RegisterMnemonic(ch, item);
      if (index < -1) throw new ArgumentOutOfRangeException("index", index, "The index must be either a valid string index, or -1.");
      if (index >= 0)
      {
        if (index >= item.DisplayName.Length)
          throw new InvalidOperationException(string.Format("The mnemonic index does not fall within the text length, “{0}” at {1} outside “{2}” of length {3}.", ch, index, item.DisplayName.Text, item.DisplayName.Length));
        // Underlines the single character at index in the display name; an index of -1 registers
        // the mnemonic without any highlight.
        item.DisplayName.SetStyle(FontStyle.Underline, index, 1);
      }

      return ch;
    }

    public char? TryGetMnemonicByItem([NotNull] JetPopupMenuItem item)
    {
      if (item == null) throw new ArgumentNullException("item");

      char ch;
      if (!myMapMnemonicToItem.TryGetRightByLeft(item, out ch)) return null;
      return ch;
    }

    public bool IsMnemonicUsed(char ch)
    {
      return myMapMnemonicToItem.ContainsRight(PreprocessMnemonic(ch));
    }

    public bool TryUnregister([NotNull] JetPopupMenuItem item)
    {
      if (item == null) throw new ArgumentNullException("item");

      // Returns false for an item that was never registered, so it can be called for any removed
      // item.
      if (!myMapMnemonicToItem.ContainsLeft(item)) return false;
      myMapMnemonicToItem.RemoveLeft(item);
      item.Mnemonic = null;
      return true;
    }

    public static string RemoveMnemonicMark([NotNull] string text)
    {
      string stripped;
      int ixMnemonicEscaped, ixMnemonicStripped;
      RemoveMnemonicMark(text, out stripped, out ixMnemonicEscaped, out ixMnemonicStripped);
      return stripped;
    }
    /// <summary>
    /// Strips '&amp;' marks from menu text: "&amp;&amp;" becomes a literal '&amp;', a single
    /// '&amp;' marks the next character, and a trailing lone '&amp;' is dropped. Only the first
    /// marked character is reported, by its index in both the escaped and the stripped text; both
    /// stay -1 if there is none. Example: "Save &amp;As" gives "Save As" with escaped index 6 and
    /// stripped index 5, while "A&amp;&amp;B" gives "A&amp;B" with -1 and -1.
    /// </summary>
    public static void RemoveMnemonicMark([NotNull] string escaped, [NotNull] out string stripped, out int nEscapedMnemonicIndex, out int nStrippedMnemonicIndex)
    {
      if (escaped == null) throw new ArgumentNullException("escaped");

      nEscapedMnemonicIndex = nStrippedMnemonicIndex = -1;
      if (escaped.Length == 0)
      {
        stripped = escaped;
        return;
      }
      // Text with no '&' comes back unchanged, without building a new string.
      if (escaped.IndexOf('&') == -1)
      {
        stripped = escaped;
        return;
      }

      var strippedText = new StringBuilder();
      var mnemonics = false;
      for (var i = 0; i < escaped.Length; ++i)
      {
        var ch = escaped[i];
        if (ch == '&')
        {
          if (mnemonics)
          {
            strippedText.Append('&');
            mnemonics = false;
          }
          else mnemonics = true;
        } 
        else
        {
          // Later marks are stripped but not reported.
          if (mnemonics && nEscapedMnemonicIndex == -1)
          {
            nEscapedMnemonicIndex = i;
            nStrippedMnemonicIndex = strippedText.Length;
          }
          mnemonics = false;
          strippedText.Append(ch);
        }
      }
      stripped = strippedText.ToString();
    }

    public void Watch([NotNull] Lifetime lifetime, [NotNull] IListEvents<JetPopupMenuItem> items)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (items == null) throw new ArgumentNullException("items");

      // Unregistering on removal frees the character for later items.
      items.AddRemove.Advise_Remove(lifetime, delegate(AddRemoveIndexEventArgs<JetPopupMenuItem> args) { TryUnregister(args.Value); });
      items.AddRemove.Advise_Add(lifetime, delegate(AddRemoveIndexEventArgs<JetPopupMenuItem> args)
      {
        AssignMnemonic_Manual(args.Value);
      });
      // The auto handler is subscribed after the manual one and skips items that are already
      // registered.
      items.AddRemove.Advise_Add(lifetime, delegate(AddRemoveIndexEventArgs<JetPopupMenuItem> args)
      {
        AssignMnemonic_Auto(args.Value);
      });
    }

    protected void AssignMnemonic_Auto(JetPopupMenuItem item)
    {
      if (myMapMnemonicToItem.ContainsLeft(item)) return;

      // Letters and decimal digits are mnemonic candidates, and every other character separates
      // words; the array is sorted so BinarySearch can test membership.
      var categories = new[] {
        UnicodeCategory.UppercaseLetter, UnicodeCategory.LowercaseLetter, UnicodeCategory.TitlecaseLetter,
        UnicodeCategory.OtherLetter, UnicodeCategory.DecimalDigitNumber,
      };

      Array.Sort(categories);

      var iMnemonic_Perfect = -1;
      var iMnemonic_FirstLetterWord = -1;
      var iMnemonic_FirstCapsWord = -1;
      var iMnemonic_First = -1;

      var s = item.DisplayName.Text;
      var word_start = true;
      for (var i = 0; i < s.Length; i++)
      {
        var ch = s[i];
        // chLower holds the upper-cased character, the form used for lookups; bCaps is true when
        // the text already has it upper-case, which also holds for digits.
        var chLower = char.ToUpper(ch, CultureInfo.CurrentUICulture);

        var bWordStart = word_start;
        // After this line word_start is true when the current character is not a candidate, while
        // bWordStart holds whether the previous one was not, so it is true when this character
        // begins a word or sits at index 0.
        word_start = Array.BinarySearch(categories, char.GetUnicodeCategory(s, i)) < 0;
        if (!word_start && !IsMnemonicUsed(chLower))
        {
          var bCaps = ch == chLower;
          var bFirstLetter = bWordStart;
          // Preferences sorted by decreasing desirability.
          if (bFirstLetter && bCaps)
            iMnemonic_Perfect = iMnemonic_Perfect != -1 ? iMnemonic_Perfect : i;
          else if (bFirstLetter)
            iMnemonic_FirstLetterWord = iMnemonic_FirstLetterWord != -1 ? iMnemonic_FirstLetterWord : i;
          else if (bCaps)
            iMnemonic_FirstCapsWord = iMnemonic_FirstCapsWord != -1 ? iMnemonic_FirstCapsWord : i;
          else
            iMnemonic_First = iMnemonic_First != -1 ? iMnemonic_First : i;
        }
      }
      // The first occurrence of the best class wins. Example: for "Go to file" with G free, the G
      // at index 0 is upper-case at a word start; if G is taken, the 't' at index 3 starts a word
      // and is picked next.
      var iMnemonic = (iMnemonic_Perfect != -1 ? iMnemonic_Perfect : 
        iMnemonic_FirstLetterWord != -1 ? iMnemonic_FirstLetterWord :
        iMnemonic_FirstCapsWord != -1 ? iMnemonic_FirstCapsWord :
        iMnemonic_First != -1 ? iMnemonic_First : -1);

      // If every candidate character is taken, or the text has none, the item gets no mnemonic.
      if (iMnemonic != -1)
        RegisterMnemonicAndHighlight(s[iMnemonic], item, iMnemonic);
    }

    protected void AssignMnemonic_Manual([NotNull] JetPopupMenuItem item)
    {
      if (item == null) throw new ArgumentNullException("item");

      if (myMapMnemonicToItem.ContainsLeft(item)) return;

      var sManualMnemonic = item.ManualMnemonic;
      if (string.IsNullOrEmpty(sManualMnemonic)) return;

      // The positional form is tried first; it may rewrite sManualMnemonic to a single character,
      // which the free form then uses.
      AssignMnemonic_Manual_Positioned(item, ref sManualMnemonic);
      // A successful positional registration ends here; otherwise the free form gets the string,
      // rewritten or not.
      if (myMapMnemonicToItem.ContainsLeft(item)) return;

      AssignMnemonic_Manual_Free(item, sManualMnemonic);
    }

    protected void AssignMnemonic_Manual_Free([NotNull] JetPopupMenuItem item, [NotNull] string sManualMnemonic)
    {
      if (myMapMnemonicToItem.ContainsLeft(item)) return;

      // Only a one-character string counts as a free mnemonic; longer strings are positional and
      // are ignored here.
      if (sManualMnemonic.Length != 1) return;
      if (IsMnemonicUsed(sManualMnemonic[0])) return;

      var iFirstCapsWordOccurrence = -1;
      var iFirstWordOccurrence = -1;
      var iFirstCapsOccurrence = -1;
      var iFirstOccurrence = -1;

      int iMnemonic = -1;
      var sItemName = item.DisplayName.Text;
      // Finds each case-insensitive occurrence of the character in the display name, starting one
      // past the previous hit.
      while ((iMnemonic = sItemName.IndexOf(sManualMnemonic[0].ToString(CultureInfo.CurrentUICulture), iMnemonic + 1, StringComparison.CurrentCultureIgnoreCase)) != -1)
      {
        // present means the occurrence is upper-case, and word_start means it sits at index 0 or
        // after whitespace; the same four-level preference as the automatic pick applies.
        var present = sItemName[iMnemonic] == char.ToUpper(sItemName[iMnemonic], CultureInfo.CurrentUICulture);
        var word_start = iMnemonic == 0 || char.IsWhiteSpace(sItemName[iMnemonic - 1]);
        // Preferences sorted by decreasing desirability.
        if (present && word_start)
          iFirstCapsWordOccurrence = iFirstCapsWordOccurrence != -1 ? iFirstCapsWordOccurrence : iMnemonic;
        else if (word_start)
          iFirstWordOccurrence = iFirstWordOccurrence != -1 ? iFirstWordOccurrence : iMnemonic;
        else if (present)
          iFirstCapsOccurrence = iFirstCapsOccurrence != -1 ? iFirstCapsOccurrence : iMnemonic;
        else
          iFirstOccurrence = iFirstOccurrence != -1 ? iFirstOccurrence : iMnemonic;
      }
      var iPreferred = (iFirstCapsWordOccurrence != -1 ? iFirstCapsWordOccurrence :
                       iFirstWordOccurrence != -1 ? iFirstWordOccurrence :
                       iFirstCapsOccurrence != -1 ? iFirstCapsOccurrence :
                       iFirstOccurrence != -1 ? iFirstOccurrence : -1);

      if (iPreferred != -1)
      {
        RegisterMnemonicAndHighlight(sItemName[iPreferred], item, iPreferred);
        return;
      }
      // When the character does not appear in the text it is still registered, just with nothing
      // underlined.
      RegisterMnemonicAndHighlight(sManualMnemonic[0], item, -1);
    }

    protected void AssignMnemonic_Manual_Positioned([NotNull] JetPopupMenuItem item, [NotNull] ref string sManualMnemonic)
    {
      if (myMapMnemonicToItem.ContainsLeft(item)) return;

      // At least two characters are needed, a mark plus the character it marks.
      if (sManualMnemonic.Length <= 1) return;

      string sManualMnemonicStripped;
      int iMnemonic_Escaped, iMnemonic_Stripped;
      RemoveMnemonicMark(sManualMnemonic, out sManualMnemonicStripped, out iMnemonic_Escaped, out iMnemonic_Stripped);
      // No '&' mark was found, so there is no position to apply.
      if (iMnemonic_Escaped < 0) return;

      // The stripped index is used on the display text, so the manual string is expected to strip
      // to that text. A character already in use is logged and left unassigned; the free pass then
      // skips this multi-character string, which leaves the item to the automatic pick.
      if (IsMnemonicUsed(item.DisplayName.Text[iMnemonic_Stripped]))
      {
        Logger.LogError("The manually-assigned menu item mnemonic “{0}” is duplicate. Both “{1}” and “{2}” menu items have it assigned.", PreprocessMnemonic(item.DisplayName.Text[iMnemonic_Stripped]), item.DisplayName.Text, TryGetItemByMnemonic(item.DisplayName.Text[iMnemonic_Stripped]).DisplayName.Text);
        return;
      }
      // If the marked character differs from the display text at that position, the error is
      // logged and the display character is handed back for the free pass to place.
      if (PreprocessMnemonic(sManualMnemonic[iMnemonic_Escaped]) != PreprocessMnemonic(item.DisplayName.Text[iMnemonic_Stripped]))
      {
        Logger.LogError("The manually-specified menu item mnemonic “{0}” is positional, but its position {1} points to a wrong character “{2}” in the menu text “{3}”.", sManualMnemonic, iMnemonic_Escaped, item.DisplayName.Text[iMnemonic_Stripped], item.DisplayName.Text);
        sManualMnemonic = item.DisplayName.Text[iMnemonic_Stripped].ToString(CultureInfo.CurrentCulture);
        return;
      }
      RegisterMnemonicAndHighlight(item.DisplayName.Text[iMnemonic_Stripped], item, iMnemonic_Stripped);
    }
  }
}
