/*
 * Creates a new settings layer under the selected injected-layers host. The user names a target
 * path in a save dialog. Any file already at that path is deleted, and then the path is injected
 * as a file layer. Update, the host check and the duplicate check follow the existing-file action;
 * the differences are the save dialog and the delete step before injection.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Application.Settings.UserInterface.FileInjectedLayers;
using static JetBrains.Application.Settings.UserInterface.UserFriendlySettingsLayer;
using JetBrains.Util;
using Microsoft.Win32;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class InjectNewFileLayerIntoInjectedLayersHostAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;
      return context.CheckAllNotNull(DataConstants.InjectedLayersHost_IncludingHostItself);
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      FileInjectedLayers fileInjectedLayers = PlatformObsoleteStatics.Instance.GetComponent<FileInjectedLayers>();
      var group = context.GetData(DataConstants.InjectedLayersHost_IncludingHostItself);
      if (group == null || group.Value == null)
      {
        MessageBox.ShowError("There is no group selected to add the new file layer into.");
        return;
      }

      // A save dialog lets the user name a file that does not exist yet. AddExtension lets the
      // dialog add the filter's extension when the user types none.
      var dlg = new SaveFileDialog {AddExtension = true, Filter = "Settings Files (*.DotSettings)|*.DotSettings|All Files|*.*"};
      if (dlg.ShowDialog() != true)
        return;
      var path = new FileSystemPath(dlg.FileName);
      // The duplicate check comes before the delete, so choosing a file that is already a layer
      // keeps its contents.
      if (fileInjectedLayers.IsLayerInjected(group.Value, path)) {
        MessageBox.ShowError("This file is already added as a settings layer.");
        return;
      }
      
      try
      {
        // Deleting first means nothing stored earlier at that path is injected as part of the new
        // layer.
        path.Delete();
      }
      catch (Exception e)
      {
        // Any delete failure stops before InjectLayer, so no layer is added. The rendered
        // exception message follows the text after a blank line.
        MessageBox.ShowError("The settings file could not be overwritten to create a new layer." + System.Environment.NewLine + System.Environment.NewLine + ExceptionRenderer.RenderException(e).Message);
        return;
      }
      
      fileInjectedLayers.InjectLayer(group.Value, path);
    }
  }
}
