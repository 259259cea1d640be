// Stand-in for the Avalon Controls Library's task dialog (the library is not to be had here): a WPF dialog with a
// header beside the main icon, content, command links and an expandable part, with only the members 004 and 042 call.
// Show is modal; Result tells the command link that closed it.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;

namespace Avalon.Windows.Controls
{
  public class TaskDialog : Control
  {
    public static readonly DependencyProperty MainIconProperty =
      DependencyProperty.Register("MainIcon", typeof(ImageSource), typeof(TaskDialog));

    private readonly ObservableCollection<TaskDialogButtonData> myCommandLinks = new ObservableCollection<TaskDialogButtonData>();

    public TaskDialog()
    {
      AllowDialogCancellation = true;
      ExpansionPosition = TaskDialogExpansionPosition.Header;
      ExpansionButtonContent = "Details";
      Result = new TaskDialogResult(null);
    }

    public string Title { get; set; }

    public object Header { get; set; }

    public object Content { get; set; }

    public object ExpansionContent { get; set; }

    public object ExpansionButtonContent { get; set; }

    public TaskDialogExpansionPosition ExpansionPosition { get; set; }

    public bool IsExpanded { get; set; }

    /// <summary>
    /// When false, the dialog closes only through one of its command links.
    /// </summary>
    public bool AllowDialogCancellation { get; set; }

    /// <summary>
    /// The native window that owns the dialog, zero for none.
    /// </summary>
    public IntPtr Win32Owner { get; set; }

    public ObservableCollection<TaskDialogButtonData> CommandLinks
    {
      get { return myCommandLinks; }
    }

    public TaskDialogResult Result { get; private set; }

    /// <summary>
    /// Shows the dialog and returns when it is closed.
    /// </summary>
    public void Show()
    {
      TaskDialogButtonData clicked = null;
      var window = new Window
        {
          Title = Title ?? "",
          SizeToContent = SizeToContent.WidthAndHeight,
          MaxWidth = MaxWidth,
          ResizeMode = ResizeMode.NoResize,
          ShowInTaskbar = Win32Owner == IntPtr.Zero,
          WindowStartupLocation = Win32Owner == IntPtr.Zero ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
      if (Win32Owner != IntPtr.Zero)
        new WindowInteropHelper(window).Owner = Win32Owner;

      var body = new StackPanel { Margin = new Thickness(12) };

      var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
      var icon = new Image { Width = 32, Height = 32, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
      icon.SetBinding(Image.SourceProperty, new Binding { Source = this, Path = new PropertyPath(MainIconProperty) });
      DockPanel.SetDock(icon, Dock.Left);
      headerRow.Children.Add(icon);
      headerRow.Children.Add(new ContentControl { Content = Header, FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
      body.Children.Add(headerRow);

      Expander expander = null;
      if (ExpansionContent != null)
        expander = new Expander { Header = ExpansionButtonContent, IsExpanded = IsExpanded, Content = ExpansionContent, Margin = new Thickness(0, 4, 0, 4) };

      if (expander != null && ExpansionPosition == TaskDialogExpansionPosition.Header)
        body.Children.Add(expander);

      if (Content != null)
        body.Children.Add(new ContentControl { Content = Content is string ? new TextBlock { Text = (string)Content, TextWrapping = TextWrapping.Wrap } : Content, Margin = new Thickness(0, 0, 0, 8) });

      foreach (TaskDialogButtonData link in myCommandLinks)
      {
        TaskDialogButtonData data = link;
        var linkBody = new StackPanel();
        linkBody.Children.Add(new Label { Content = data.Header, FontWeight = FontWeights.Bold, Padding = new Thickness(0) });
        if (data.Content != null)
          linkBody.Children.Add(new TextBlock { Text = data.Content.ToString(), TextWrapping = TextWrapping.Wrap });
        var button = new Button { Content = linkBody, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 2, 0, 2) };
        button.Click += (sender, args) =>
          {
            clicked = data;
            window.Close();
          };
        body.Children.Add(button);
      }

      if (expander != null && ExpansionPosition == TaskDialogExpansionPosition.Below)
        body.Children.Add(expander);

      window.Content = body;
      window.Closing += (sender, args) =>
        {
          if (clicked == null && !AllowDialogCancellation)
            args.Cancel = true;
        };

      window.ShowDialog();
      if (expander != null)
        IsExpanded = expander.IsExpanded;
      Result = new TaskDialogResult(clicked);
    }
  }
}
