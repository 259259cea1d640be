#if RESHARPER || SYNELIO || DOTCOVER

using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using JetBrains.UI.Avalon.Interop;
using JetBrains.UI.RichText;

namespace JetBrains.UI.Avalon.Controls
{
  public class RichTextPresenter : TextBlock
  {
    public static readonly DependencyProperty RichTextProperty =
      DependencyProperty.Register("RichText", typeof(RichText.RichText), typeof(RichTextPresenter),
      new PropertyMetadata(null, (d, e) => ((RichTextPresenter) d).UpdateContent()));

    public static readonly DependencyProperty IsKeyAccessedProperty =
      DependencyProperty.Register("IsKeyAccessed", typeof(bool), typeof(RichTextPresenter),
        new UIPropertyMetadata(false, (d, e) => ((RichTextPresenter) d).UpdateContent()));

    private string myRegisteredAccessKey;

    public RichTextPresenter()
    {
      TextWrapping = TextWrapping.Wrap;
    }

    public RichTextPresenter(RichText.RichText text) : this()
    {
      RichText = text;
    }

    public RichText.RichText RichText
    {
      get { return (RichText.RichText) GetValue(RichTextProperty); }
      set { SetValue(RichTextProperty, value); }
    }

    public bool IsKeyAccessed
    {
      get { return (bool) GetValue(IsKeyAccessedProperty); }
      set { SetValue(IsKeyAccessedProperty, value); }
    }

    private void UpdateContent()
    {
      RichText.RichText richText = RichText;
      if (richText != null)
      {
        Inlines.Clear();
        Inlines.Add(richText.ToSpan(IsKeyAccessed));
      }
      if (IsKeyAccessed)
        RegisterAccessKey();
      else
        UnregisterAccessKey();
    }

    private string GetAccessKey()
    {
      if (RichText == null)
        return null;
      
      return GetAccessKey(RichText.Text);
    }

    private string GetAccessKey(string text)
    {
      int index = text.IndexOf('_');
      if (index == -1 || index == text.Length - 1)
        return null;

      return text.Substring(index + 1, 1);
    }

    private void RegisterAccessKey()
    {
      if (myRegisteredAccessKey != null)
        UnregisterAccessKey();

      myRegisteredAccessKey = GetAccessKey();

      if (!String.IsNullOrEmpty(myRegisteredAccessKey))
        AccessKeyManager.Register(myRegisteredAccessKey, this);
    }

    private void UnregisterAccessKey()
    {
      if (myRegisteredAccessKey == null)
        return;

      AccessKeyManager.Unregister(myRegisteredAccessKey, this);
      myRegisteredAccessKey = null;
    }
  }
}

#endif
