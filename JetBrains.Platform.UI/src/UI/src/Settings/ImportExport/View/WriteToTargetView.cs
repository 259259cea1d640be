/*
 * WPF view for the write step of a settings export. One grid holds three panels: success, busy and
 * error. Each panel's Visibility is bound through BooleanToVisibilityConverter to one of the model
 * flags IsStateReady, IsStateBusy and IsStateError, so the model decides what shows. The error
 * panel also binds the model's Error exception twice: once for a short message and once for full
 * details.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.UI.Avalon;
using JetBrains.UI.Extensions;
using JetBrains.UI.src.Settings.ImportExport.Uidata;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.src.Settings.ImportExport.View
{
  [ViewAttribute(ViewKind.Wpf)]
  public class WriteToTargetView : Decorator, IView<WriteToTargetUidata>
  {
    public WriteToTargetView()
    {
      // The bindings have no Source, so they resolve against the DataContext, which must be a
      // WriteToTargetUidata for these paths to work.
      var grid = new Grid();
      // Each panel follows its own flag. If two flags are true, both panels are visible; if none
      // are, the view is empty.
      grid.AddChild(Create_Ready().Bind(UIElement.VisibilityProperty, new Binding {Converter = new BooleanToVisibilityConverter()}.Path((WriteToTargetUidata sd) => sd.IsStateReady.Value)));
      grid.AddChild(Create_Busy().Bind(UIElement.VisibilityProperty, new Binding {Converter = new BooleanToVisibilityConverter()}.Path((WriteToTargetUidata sd) => sd.IsStateBusy.Value)));
      grid.AddChild(Create_Error().Bind(UIElement.VisibilityProperty, new Binding {Converter = new BooleanToVisibilityConverter()}.Path((WriteToTargetUidata sd) => sd.IsStateError.Value)));
      Child = grid;
    }

    private static FrameworkElement Create_Ready()
    {
      var grid = new Grid();
      grid.AddRowChild(null,
                       new TextBlock()
                         .Append("The settings you selected have been successfully written to the specified target location.")
                         .Append(new LineBreak())
                         .Append("Mission accomplished."));
      return grid;
    }

    private static FrameworkElement Create_Busy()
    {
      // Centered both ways, so the wait message sits in the middle of the page while the write
      // runs.
      return new TextBlock {
        HorizontalAlignment = HorizontalAlignment.Center, 
        VerticalAlignment = VerticalAlignment.Center
      }.Append("Writing data to the selected target, please wait …");
    }

    private static FrameworkElement Create_Error()
    {
                    var grid = new Grid();
                    grid.AddRowChild(null, 
                                     new TextBlock { FontSize = 16, Foreground = Brushes.Maroon }
                                       .Append("Error writing data"));
                    grid.AddRowChild(null, 
                                     new TextBlock()
                                       .Append("Could not write data into the selected target."));
                    
                    // The bold summary shows the Message of ExceptionRenderer's rendering of
                    // Error.Value. Wrapping keeps long messages within the page width.
                    grid.AddRowChild(null,
                                     new TextBlock {FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap}
                                       .Bind(TextBlock.TextProperty,
                                                     new Binding().Path((WriteToTargetUidata m) => m.Error.Value)
                                                       .Converter((Exception ex) => ExceptionRenderer.RenderException(ex).Message)));

                    grid.AddRowChild(null, 
                                     new TextBlock()
                                       .Append("Go back to the target selection page and correct the input."));

    // The '*' row gives the collapsible details the remaining height. The exception's rendered
    // FullText becomes one paragraph of a new FlowDocument, and scroll bars appear only when that
    // text overflows.
    grid.AddRowChild("*", 
        new Expander{ 
          Header = "Error Details", 
          Content = new FlowDocumentScrollViewer
              {HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalAlignment = HorizontalAlignment.Stretch}
            .Bind(FlowDocumentScrollViewer.DocumentProperty, 
                          new Binding().Path((WriteToTargetUidata m) => m.Error.Value)
                            .Converter((Exception ex) => new FlowDocument().With(fd => fd.AddPara().Append(ExceptionRenderer.RenderException(ex).FullText))))});
                    return grid;
    }
  }
}
