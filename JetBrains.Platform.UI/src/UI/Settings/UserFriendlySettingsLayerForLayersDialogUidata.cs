/*
 * Extends the layer display data with what the layers dialog needs: an edit command, an add-layer
 * context menu, data rules that expose this layer's id, and active, rename and path-accessibility
 * flags. The edit command and GetLayerDataRules both publish model.Id under
 * SelectedUserFriendlySettingsLayers, so actions see this layer as the selection. For
 * user-injected layers, IsActive is kept in step with the injector's on/off state.
 */
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.ActionSystem.ActionManager.Avalon;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.DataContext;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.Icons;

namespace JetBrains.UI.Settings
{
  /// <summary>
  /// Анкоры для UserFrendlySettingsLayerUidata для диалога слоёв
  ///Item 1.2 Локальные/шаренные настройки 
  /// </summary>
  public class UserFriendlySettingsLayerForLayersDialogUidata : UserFriendlySettingsLayerUidata
  {
    /// <exception cref="ArgumentNullException">When <paramref name="model"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentNullException">When <paramref name="lifetime"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentNullException">When <paramref name="iconman"/> is <see langword="null" />.</exception>
    public UserFriendlySettingsLayerForLayersDialogUidata([NotNull] Lifetime lifetime,
                                                          [NotNull] IThreading threading,
                                                          [NotNull] UserFriendlySettingsLayer model,
                                                          UserInjectedSettingsLayers injector,
                                                          IActionManager actionman,
                                                          IActionBarManager barman,
      IThemedIconManager iconman)
      : base(lifetime, model, injector, iconman)
    {
      CommandEditLayer = new DelegateCommand(() =>
      {
        // The work goes to threading.ExecuteOrQueue under the name EditLayer instead of running
        // inline. The action then runs with a data context whose rule marks this layer as
        // selected.
        threading.ExecuteOrQueue("EditLayer", () =>
        {
          actionman.ExecuteAction<EditSettingsLayerOptionsAction>(
            (ldc, dcs) => dcs.CreateWithDataRules(ldc, DataRules
              .AddRule("ThisLayer", DataConstants.SelectedUserFriendlySettingsLayers, new[] {model.Id})));
        });
      }, null);

      // The menu contents come from the action bar registered as
      // SettingsLayersDialogToolbar.AddLayer.
      AddLayerContextMenu = new ActionManagerContextMenu(lifetime, barman, "SettingsLayersDialogToolbar.AddLayer",
                                                         threading);

      // Adds the same ThisLayer rule to the caller's data rules, so a context built by the view
      // also sees this layer as selected.
      GetLayerDataRules = (sender, args) => DataRules.AddRule(args.DataRules, "ThisLayer",
                                                              DataConstants.SelectedUserFriendlySettingsLayers,
                                                              new[] {model.Id});

      IsPathAccessible = new Property<bool>(lifetime, "IsPathAccessible", true);
      IsActive = new Property<bool>(lifetime, "IsActive", true);
      // Layers that are not injected keep IsActive at true and have no subscription. The current
      // state is read before subscribing, so that first assignment does not call the injector.
      // Later changes, such as a checkbox set to false, call TurnInjectedLayerOnOff(model.Id,
      // false).
      if (injector.IsUserInjectedLayer(model.Id))
      {
        IsActive.Value = injector.IsInjectedLayerOn(model.Id);
        IsActive.Change.Advise_NoAcknowledgement(lifetime, args => injector.TurnInjectedLayerOnOff(model.Id, args.New));
      }

      IsRenameModeActive = new Property<bool>(lifetime, "IsRenameModeActive");
    }

    /// <summary>
    /// Команда, открывающая дополнительную страницу опций с выделенным в ней описанием открытого слоя <see cref="UserFriendlySettingsLayerUidata.Model"/>
    /// </summary>
    public System.Windows.Input.ICommand CommandEditLayer { get; private set; }

    public ActionManagerContextMenu AddLayerContextMenu { get; private set; }

    public IProperty<bool> IsPathAccessible { get; private set; }

    public IProperty<bool> IsActive { get; private set; }

    public IProperty<bool> IsRenameModeActive { get; private set; }

    public GetDataRulesEventArgs.GetDataRulesEventHandler GetLayerDataRules { get; private set; }
  }
}
