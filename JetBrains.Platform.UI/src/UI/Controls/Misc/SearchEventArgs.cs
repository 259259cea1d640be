/*
 * Routed event data for SearchTextBox.SearchEvent carrying the searched text, which the
 * constructor keeps from being null, since only it sets SearchText.
 */
namespace JetBrains.UI.Controls.Misc
  {
  using System;
  using System.Windows;

  using JetBrains.Annotations;

  public class SearchEventArgs : RoutedEventArgs
    {
      [NotNull] 
      public string SearchText { get; private set; }

      public SearchEventArgs(object source, [NotNull] string text)
        : base(SearchTextBox.SearchEvent, source)
          {
          if (text == null)
            {
            throw new ArgumentNullException("text");
            }

          SearchText = text;
          }
    }
  }
