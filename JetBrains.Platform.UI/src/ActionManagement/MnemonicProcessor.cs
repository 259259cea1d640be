using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.UI.PopupMenu.Impl;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Gives the items of one menu level mnemonics ('&amp;' before a character of the text) that differ from each other.
  /// An item keeps the mnemonic its text already marks unless an earlier item took that character; the others get the
  /// first free letter or digit of their text. Items that cannot have a mnemonic, or have no text, are left as they are.
  /// </summary>
  public class MnemonicProcessor
  {
    /// <param name="items">The items, in menu order.</param>
    /// <param name="usedMnemonics">Characters already taken in the menu (by items not passed here); null for none.</param>
    public void UpdateMnemonics([NotNull] IEnumerable<INamedUiItem> items, [CanBeNull] IEnumerable<char> usedMnemonics)
    {
      var used = new HashSet<char>((usedMnemonics ?? Enumerable.Empty<char>()).Select(MnemonicStore.PreprocessMnemonic));
      var pending = new List<KeyValuePair<INamedUiItem, string>>();

      // Marks already in the texts are kept first, in menu order; a taken one is dropped and the item gets a new one.
      foreach (var item in items.Where(item => item.CanHaveMnemonic && item.Text != null))
      {
        string stripped;
        int escapedIndex, strippedIndex;
        MnemonicStore.RemoveMnemonicMark(item.Text, out stripped, out escapedIndex, out strippedIndex);
        if (strippedIndex >= 0 && used.Add(MnemonicStore.PreprocessMnemonic(stripped[strippedIndex])))
          continue;
        pending.Add(new KeyValuePair<INamedUiItem, string>(item, stripped));
      }

      foreach (var pair in pending)
      {
        string stripped = pair.Value;
        int index = -1;
        for (int i = 0; i < stripped.Length; i++)
        {
          if (char.IsLetterOrDigit(stripped[i]) && used.Add(MnemonicStore.PreprocessMnemonic(stripped[i])))
          {
            index = i;
            break;
          }
        }
        pair.Key.Text = Escape(stripped, index);
      }
    }

    /// <summary>
    /// The text with its '&amp;' doubled and a '&amp;' before the character at the index (none for -1).
    /// </summary>
    private static string Escape([NotNull] string stripped, int index)
    {
      var builder = new StringBuilder(stripped.Length + 2);
      for (int i = 0; i < stripped.Length; i++)
      {
        if (i == index)
          builder.Append('&');
        if (stripped[i] == '&')
          builder.Append('&');
        builder.Append(stripped[i]);
      }
      return builder.ToString();
    }
  }
}
