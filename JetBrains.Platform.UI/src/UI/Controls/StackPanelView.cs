/*
 * Renders a stack-panel automation as an ItemsControl over the automation's Children, so each
 * child is shown by whatever WPF templates apply to it.
 */
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Wpf;

#pragma warning disable 612,618

namespace JetBrains.UI.Controls
{
  [View(ViewKind.Wpf)]
  public class StackPanelView : ViewControl<StackPanelAutomation>
  {
    protected override System.Windows.UIElement OnRenderView(Lifetime lifetime, StackPanelAutomation automation)
    {
      var holder = new ItemsControl();
      holder.ItemsSource = automation.Children;

      return holder;
    }
  }
}
