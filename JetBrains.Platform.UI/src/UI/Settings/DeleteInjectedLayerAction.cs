/*
 * Deletes the selected user-injected settings layers after a yes/no prompt. Update enables the
 * action only when the selection is non-empty and every selected layer is user-injected. Execute
 * names the layers in the prompt by count, or by quoted display name when there is just one. It
 * then deletes each injected layer in its own Logger.Catch call.
 */
using System.Globalization;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Util;

namespace JetBrains.UI.Settings {
  [ActionHandler]
  public class DeleteInjectedLayerAction : IActionHandler {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) {
      var injector = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
      var selection = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);
      if (selection == null || selection.IsEmpty()) return false;
      return selection.All(layer => injector.IsUserInjectedLayer(layer));
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute) {
      var injector = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
      var layers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);
      if (layers == null || layers.IsEmpty()) return;

      var env = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>();
      // Three layers read "remove 3 layers"; one reads "remove "Name" layer". First relies on that
      // single layer being injected, which Update checks before enabling.
      string layersStr = layers.Count != 1
                     ? layers.Count.ToString(CultureInfo.InvariantCulture)
                     : "\"" + injector.GetAllUserInjectedLayers().First(x => x.Id == layers[0]).DisplayName.Value + "\"";
      string suffix = layers.Count > 1 ? "s" : "";
      if (MessageBox.ShowYesNo(string.Format("Are you sure to remove {0} layer{1} from layers list?", layersStr, suffix), env.ProductName)) {
        // Non-injected layers are filtered out again, since Execute does not depend on Update
        // having run.
        layers
          .Where(layer => injector.IsUserInjectedLayer(layer))
          .ForEach(layer => Logger.Catch(() => injector.DeleteUserInjectedLayer(layer)));
      }
    }
  }
}
