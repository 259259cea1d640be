/*
 * Shows a list of options pages bound through the Pages dependency property. A click on an item
 * becomes a PageRequested event that carries that item's page data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;

namespace JetBrains.UI.Options.OptionsDialog2
{
  /// <summary>
  /// Interaction logic for OptionsPageList.xaml
  /// </summary>
  public partial class OptionsPageList : UserControl
  {
    /// <summary>
    /// Registered with a null default, so Pages stays null until a binding or caller sets it.
    /// </summary>
    public static readonly DependencyProperty PagesProperty = DependencyProperty.Register(
      "Pages", typeof (IEnumerable<OptionsPageWithoutContextUidata>),
      typeof (OptionsPageList), new UIPropertyMetadata(null));

    public IEnumerable<OptionsPageWithoutContextUidata> Pages
    {
      get { return (IEnumerable<OptionsPageWithoutContextUidata>) GetValue(PagesProperty); }
      set { SetValue(PagesProperty, value); }
    }

    public event EventHandler<EventArgs<OptionsPageWithoutContextUidata>> PageRequested;

    public OptionsPageList()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Reads the page from the clicked element's DataContext. Nothing is raised if the sender is
    /// not a FrameworkElement, if the context is another type, or if no handler is subscribed.
    /// </summary>
    private void OnItemClick(object sender, MouseButtonEventArgs e)
    {
      FrameworkElement source = sender as FrameworkElement;
      if (source == null)
        return;
      OptionsPageWithoutContextUidata uidata = source.DataContext as OptionsPageWithoutContextUidata;
      if (uidata != null && PageRequested != null)
        PageRequested(this, new EventArgs<OptionsPageWithoutContextUidata>(uidata));
    }
  }
}
