/*
 * Presents the user's settings layers in a WPF dialog. Layers from the model are mirrored into an
 * observable list of per-layer view items, with default layers filtered out, and that list is
 * grouped and sorted for display. A selection property drives the commands, the data rules and the
 * toolbars. The simple commands are delegates over the selected layer, while edit and move come
 * from the action manager. The rename action also gets a handler here so that it starts inline
 * rename. Close and back both work by firing CloseRequested, which the owner listens to.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.CommonControls.Validation;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon.DataContext;
using JetBrains.UI.Controls;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.Settings;
using JetBrains.UI.src.Settings;
using JetBrains.ActionManagement;
using JetBrains.UI.ActionSystem.ActionManager.Avalon;
using JetBrains.Threading;
using JetBrains.UI.CommonDialogs;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Options.OptionsDialog2
{
  public class SettingsLayersDialogUidata : INotifyPropertyChanged
  {
    private readonly SettingsLayersDialogModel myModel;
    [NotNull] private readonly IApplicationDescriptor myProduct;
    [NotNull] private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    [NotNull] private readonly FormValidators myFormValidators;
    [NotNull] private readonly IActionManager myActionManager;
    [NotNull] private readonly IThreading myThreading;
    public readonly ISignal<string> HelpRequested;
    public readonly ISimpleSignal CloseRequested;

    public ICommand CommandMoveUp { get; private set; }
    public ICommand CommandMoveDown { get; private set; }
    public ICommand CommandRename { get; private set; }
    public ICommand CommandEdit { get; private set; }
    public ICommand CommandChangeIsActive { get; private set; }
    public ICommand CommandClose { get; private set; }
    public ICommand CommandBack { get; private set; }
    public ICommand CommandHelp { get; private set; }

    public Lifetime Lifetime { get; private set; }
    public ICollectionView GroupedSettingsLayers { get; private set; }

    public ListEvents<UserFriendlySettingsLayerForLayersDialogUidata> SettingsLayers { get; private set; }
    public IProperty<UserFriendlySettingsLayerForLayersDialogUidata> SelectedSettingsLayer { get; private set; }

    /// <summary>
    /// Put into the list's data rules as this instance, so an action handler can tell that a data
    /// context came from this dialog.
    /// </summary>
    private static readonly DataConstant<SettingsLayersDialogUidata> UidataConstant = new DataConstant<SettingsLayersDialogUidata>("UidataConstant");

    public bool CanBackToOptions { get; private set; }

    public string Title { get; private set; }

    public ActionBarAutomation MainToolbar { get; private set; }
    public ActionBarAutomation RightHandToolbar { get; private set; }

    public GetDataRulesEventArgs.GetDataRulesEventHandler GetLayersListDataRules { get; private set; }
    public ActionManagerCommandBindings ActionManagerCommandBindings { get; private set; }
    public ActionManagerContextMenu ListBoxContextMenu { get; private set; }

    public SettingsLayersDialogUidata(Lifetime lifetime, 
      SettingsLayersDialogModel model,
      IApplicationDescriptor product,
      WindowsMessageHookManager windowsMessageHookManager,
      FormValidators formValidators,
      IActionBarManager actionBarManager, 
      UserInjectedSettingsLayers injector,
      IActionManager actionManager, 
      IThreading threading,
      IShortcutManager shortcutman, 
      IThemedIconManager thicman,
      bool canBackToOptions = true)
    {
      myModel = model;
      myProduct = product;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myFormValidators = formValidators;
      myActionManager = actionManager;
      myThreading = threading;

      Lifetime = lifetime;

      Title = WindowUtil.PrependCaptionWithProductName("Settings Layers", product);

      CanBackToOptions = canBackToOptions;

      HelpRequested = new Signal<string>(lifetime, "HelpRequested");
      CloseRequested = new SimpleSignal(lifetime, "CloseRequested");

      SettingsLayers = new ListEvents<UserFriendlySettingsLayerForLayersDialogUidata>(lifetime, "SettingsLayers");
      // Each layer the model reports, except those that OnFuncFilter drops, is wrapped in a view
      // item bound to this lifetime. The bridge fills SettingsLayers now and keeps it in step
      // afterwards.
      model.UserLayers.AvailableLayers.BridgeInto(lifetime, 
        SettingsLayers, 
        ocm => new UserFriendlySettingsLayerForLayersDialogUidata(lifetime, threading, ocm, injector, actionManager, actionBarManager, thicman),
        OnFuncFilter, ListBridge.MappingInfo.None);

      // Each newly added layer becomes the selection. The null check is needed because the bridge
      // above adds the existing layers before SelectedSettingsLayer is created in the next
      // statement.
      SettingsLayers.AddRemove.Advise(lifetime, args =>
      {
        if (args.Action == AddRemove.Add && SelectedSettingsLayer != null)
          SelectedSettingsLayer.Value = args.Value;
      });

      // Starts on the first layer after bridging, or null when there are no layers.
      SelectedSettingsLayer = new Property<UserFriendlySettingsLayerForLayersDialogUidata>(lifetime, "SelectedSettingsLayer", SettingsLayers.FirstOrDefault());

      var view = new CollectionViewSource();
      view.Source = SettingsLayers;
      // Items are grouped by their Group.Value and ordered by ascending Priority within each
      // group, and the underlying list keeps its own order.
      view.GroupDescriptions.Add(new PropertyGroupDescription("Group.Value"));
      view.SortDescriptions.Add(new SortDescription("Priority", ListSortDirection.Ascending));
      GroupedSettingsLayers = view.View;

      // Enabled only when a layer is selected and that layer is not locked.
      CommandRename = new DelegateCommand(OnRename, () => SelectedSettingsLayer.Value != null && !SelectedSettingsLayer.Value.IsLocked.Value);

      CommandHelp = new DelegateCommand<string>(helpid => HelpRequested.Fire(helpid));

      CommandClose = new DelegateCommand(() => CloseRequested.Fire());
      CommandBack = new DelegateCommand(OnBackToOptions);

      // A null selection or a locked layer leaves IsActive unchanged; otherwise the flag is
      // flipped.
      CommandChangeIsActive = new DelegateCommand(x => SelectedSettingsLayer.Value.WithNotNull(layer =>
      {
        if (!layer.IsLocked.Value)
          layer.IsActive.Value = !layer.IsActive.Value;
      }));

      MainToolbar = new ActionBarAutomation(actionBarManager, "SettingsLayersDialogToolbar");
      RightHandToolbar = new ActionBarAutomation(actionBarManager, "SettingsLayersDialogRightHandToolbar");

      // The first rule yields a one-element array with the selected layer's Id, or null when
      // nothing is selected. The second rule exposes this object under UidataConstant.
      GetLayersListDataRules = (sender, args) =>
        args.DataRules.AddRule("ListBoxSelectedLayers", Settings.DataConstants.SelectedUserFriendlySettingsLayers,
          dc => SelectedSettingsLayer.Value == null ? null : new[] { SelectedSettingsLayer.Value.Model.Id }).AddRule("UI Data", UidataConstant, this);

      ActionManagerCommandBindings = new ActionManagerCommandBindings(lifetime, shortcutman, actionManager, threading);
      // These commands run their actions through the action manager bindings; the actions are not
      // implemented in this class.
      CommandEdit = ActionManagerCommandBindings.GetCommand<EditSettingsLayerOptionsAction>();
      CommandMoveUp = ActionManagerCommandBindings.GetCommand<MoveInjectedLayerUpAction>();
      CommandMoveDown = ActionManagerCommandBindings.GetCommand<MoveInjectedLayerDownAction>();

      ListBoxContextMenu = new ActionManagerContextMenu(lifetime, actionBarManager, "SettingsLayersDialogContextMenu", threading);

      // The handler is added for this lifetime only. Its update step passes straight to the next
      // handler, and its execute step is OnExecuteRenameInjectedLayer.
      actionManager.GetExecutableAction<RenameInjectedLayerAction>()
        .AddHandler(lifetime, new DelegateActionHandler(
          (context, presentation, FNext) => FNext(),
          OnExecuteRenameInjectedLayer));
    }

    private bool OnFuncFilter(UserFriendlySettingsLayer f)
    {
      // Default layers are kept out of the dialog list.
      return !f.IsDefault;
    }

    private void OnExecuteRenameInjectedLayer(IDataContext context, DelegateExecute FNext)
    {
      // Rename starts in place only when three things hold: the context has a single selected
      // injected layer id, it carries this dialog's uidata, and a listed layer has that id. In
      // every other case FNext hands execution to the next handler.
      var layerid = context.GetData(Settings.DataConstants.SingleSelectedUserInjectedSettingsLayer).IfNotNull(box => box.Value);

      var uidata = context.GetData(UidataConstant);
      if (layerid != null && uidata != null)
      {
        var layer = SettingsLayers.Where(l => l.Model.Id == layerid).FirstOrDefault();
        if (layer != null)
        {
          layer.IsRenameModeActive.Value = true;
          return;
        }
      }

      FNext();
    }

    private void OnRename()
    {
      if (SelectedSettingsLayer.Value == null)
        return;

      // Setting this flag switches the selected layer's item into inline rename.
      SelectedSettingsLayer.Value.IsRenameModeActive.Value = true;
    }

    private void OnExportToFile()
    {
    }

    private void OnImportFromURL()
    {
      // Returns an error message for the prompt, or null when the text is accepted. Only absolute
      // URIs pass, so a relative path such as settings.xml is rejected.
      Func<string, string> uricheck = s =>
      {
        if (StringUtil.IsEmpty(s))
          return "URI cannot be empty.";

        Uri uri;
        if (!Uri.TryCreate(s, UriKind.Absolute, out uri))
          return "This text could not be parsed as a valid URI.";

        return null;
      };

      Uri uriFrom;
      using (var form = new PromptWinForm(null, "Import Settings From URI", "URI:", "", uricheck, myProduct, myWindowsMessageHookManager,
                                          myFormValidators))
      {
        // A cancelled prompt ends the import without parsing anything.
        if (!form.ShowDialog())
          return;

        // The validator has already accepted this text as an absolute URI, so this constructor
        // does not meet unparsable input.
        uriFrom = new Uri(form.Value, UriKind.Absolute);
      }

      OnImportFromUriCore(uriFrom);
    }

    private void OnImportFromUriCore([NotNull] Uri uri)
    {
      if (uri == null) throw new ArgumentNullException("uri");
    }

    private void OnBackToOptions()
    {
      CloseRequested.Fire();
      // Queued on the threading service instead of run inline, so the options action runs after
      // this command handler returns and not inside the close notification.
      myThreading.Queue("ShowOptions", () => myActionManager.ExecuteAction<ShowOptionsAction>((IDataContext)null));
    }

    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      add { }
      remove { }
    }
  }
}
