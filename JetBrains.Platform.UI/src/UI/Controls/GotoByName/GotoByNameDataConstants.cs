/*
 * Declares the data-context constant that publishes the current goto-by-name search text together
 * with an optional selected range inside it; the text itself may be null.
 */
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Util;

namespace JetBrains.UI.Controls.GotoByName
{
  public static class GotoByNameDataConstants
  {
    public class SearchTextData
    {
      [CanBeNull] public readonly string Text;
      public readonly TextRange? Selection;

      public SearchTextData(string text, TextRange? selection)
      {
        Text = text;
        Selection = selection;
      }
    }

    public static readonly DataConstant<SearchTextData> CurrentSearchText = new DataConstant<SearchTextData>("CurrentSearchText");
  }
}
