/*
 * WPF control whose template shows a heading with the current wizard page's title above a wizard
 * view. The static constructor registers CreateTemplate as the builder, which the template helper
 * calls with a lifetime and the ImportExportWizardUidata.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JetBrains.DataFlow;
using JetBrains.ReSharper.VSI.Misc;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.src.Settings.ImportExport.Uidata;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.UI.src.Settings.ImportExport.View
{
  [ViewAttribute(ViewKind.Wpf)]
  public class ImportExportWizardView : Control, IView<ImportExportWizardUidata>
  {

    static ImportExportWizardView()
    {
      Control.TemplateProperty.OverrideMetadata(typeof(ImportExportWizardView),
        new FrameworkPropertyMetadata(AvalonTemplates.SetTemplate<ImportExportWizardUidata, ImportExportWizardView>(new ControlTemplate(), CreateTemplate)));
    }


    public static UIElement CreateTemplate(Lifetime lifetime, ImportExportWizardUidata uidata,
      ImportExportWizardView view)
    {

      var result = new Grid();

      IProperty<string> pageName = new Property<string>(lifetime, "StageName", "Loading…");
      // While no page is selected, the title stays at the same "Loading…" text as the initial
      // value.
      uidata.Wizard.SelectedPage.FlowInto(lifetime, pageName, page => page == null ? "Loading…" : page.Title);

      result.AddRowChild(null, new TextBlock { Foreground = Brushes.Navy, FontSize = 16 }
        .Append("Import & Export :: ")
        .Append(new RunBindable().BindFrom(lifetime, pageName))
        );

      // The second row, sized "*", holds the wizard view bound to uidata.Wizard.
      result.AddRowChild("*",                        
                          new WizardView { DataContext = uidata.Wizard}
                          );

      return result;
    }

  }
}
