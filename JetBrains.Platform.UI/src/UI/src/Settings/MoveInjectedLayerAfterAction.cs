/*
 * Moves the selected user-injected settings layers so they sit after an anchor layer given in the
 * data context. Update requires both the injected-layers host and the anchor to be present, and
 * Execute checks them again before reordering.
 */
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Util;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.Settings;

namespace JetBrains.UI.src.Settings
{
  using DataConstants = JetBrains.UI.Settings.DataConstants;

  [ActionHandler]
  public class MoveInjectedLayerAfterAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return context.CheckAllNotNull(
        DataConstants.InjectedLayersHost_ExcludeHostItself,
        AnchorSettingsLayerDataConstant.DataConstant);
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var userlayers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
      var userinj    = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();

      // The same check as Update, repeated because the context can differ at execution time.
      if (!context.CheckAllNotNull(
        DataConstants.InjectedLayersHost_ExcludeHostItself,
        AnchorSettingsLayerDataConstant.DataConstant))
      {
        return;
      }

      var dataLayers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);

      if (dataLayers.IsNullOrEmpty())
      {
        return;
      }

      var anchor = context.GetData(AnchorSettingsLayerDataConstant.DataConstant);

      // Layers are moved one at a time in ascending Priority order, each placed after the same
      // anchor.
      foreach (var layer in dataLayers.OrderBy(layer => userlayers.GetLayerById(layer).Priority))
      {
        userinj.ReorderInjectedLayers(layer, 
          UserInjectedSettingsLayers.ReorderInjectedLayersFlags.PutAfter, 
          anchor.Value);
      }
    }
  }
}
