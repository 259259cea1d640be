/*
 * Builds the view model of the options dialog from an OptionsModel, and keeps the selected
 * settings layer and options page in step between the two. The constructor wires everything
 * through lifetime-bound properties, list bridges and signals. Model layers are mapped one-to-one
 * into layer view models, and a two-way map links the model selection to the UI selection. The
 * selected page, the selected layer and a per-reset page factory together produce the page shown
 * in the preview. Dialog buttons are routed back to the model: Reset reverts, Apply commits, and
 * OnBeforeCommit runs each created page's OnOk first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.Icons;
using JetBrains.UI.Settings;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Options.OptionsDialog2
{
  public partial class OptionsUidata : INotifyPropertyChanged
  {
    /// <summary>
    /// Selected layer on the model side; each change must be non-null and listed in
    /// AvailableLayers, or the change throws.
    /// </summary>
    public readonly IProperty<UserFriendlySettingsLayer> SelectedSettingsLayer_Model;

    public readonly IList<OptionsPageWithoutContextUidata> TopLevelPagesInTree;
    public readonly Property<OptionsPageDescriptor> SelectedPage_Model;
    public readonly Property<OptionsPageWithoutContextUidata> SelectedPageForTree;

    /// <summary>
    /// Receives the page-in-context only after the grouping delay, so it can lag behind the
    /// immediate selection.
    /// </summary>
    public readonly Property<OptionsPageInOptionsContextUidata> SelectedPageInContextForPreview;

    /// <summary>
    /// UI-side mirror of SelectedSettingsLayer_Model, kept equal to it through the two-way bridge
    /// maps.
    /// </summary>
    public readonly IProperty<UserFriendlySettingsLayerUidata> SelectedSettingsLayer;
    public readonly IListEvents<UserFriendlySettingsLayerUidata> SettingsLayersForTabs;
    public readonly IListEvents<UserFriendlySettingsLayerUidata> SettingsLayersForAddTabMenu;
    public readonly IListEvents<UserFriendlySettingsLayerUidata> SettingsLayersAllAvailable;

    /// <summary>
    /// Every available layer except the default one, ordered by ascending Priority.
    /// </summary>
    public IListEvents<UserFriendlySettingsLayerUidata> SaveToLayers { get; private set; }
    public readonly UserFriendlySettingsLayerUidata DefaultSelectedSettingsLayer;

    public readonly SignalCommand CommandImportExport;
    public readonly SignalCommand CommandManageSettingsFiles;
    public readonly SignalCommand CommandTroubleshoot;
    public readonly ISimpleSignal ResetRequested;
    public readonly ISignal<CancelEventArgs<UserFriendlySettingsLayerUidata>> ApplyRequested;

    public ChildrenOnlyOptionsAutomation OptionsAutomation { get; private set; }

    /// <summary>
    /// Handlers added here are discarded, so this interface never notifies anyone.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged { add { } remove { } }

    public OptionsUidata(
      [NotNull] Lifetime lifetime, [NotNull] OptionsModel model, [NotNull] IThreading threading,
      [NotNull] UserInjectedSettingsLayers injector, ProductConfigurationsEx.InternalMode internalmode,
      [NotNull] IThemedIconManager iconman)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (model == null) throw new ArgumentNullException("model");
      if (threading == null) throw new ArgumentNullException("threading");
      if (injector == null) throw new ArgumentNullException("injector");
      if (iconman == null) throw new ArgumentNullException("iconman");

      // Changes pushed through this event are grouped over 0.1 s before they reach the preview
      // (see the FlowInto_Grouped call below).
      var groupSelectionChanges = threading.GroupingEvents[Rgc.Guarded].CreateEvent(
        lifetime, "GroupSelectionChanges", TimeSpan.FromSeconds(0.1), null);

      // NOTE: Delay selections from the user. It is bad when we try to update the UI while it is not finished creating.


      //
      // Construct the viewmodels from models
      // 

      // Settings layer selection

      SelectedSettingsLayer_Model = new Property<UserFriendlySettingsLayer>(
          lifetime, "SelectedSettingsLayer.Model", model.SelectLayerRequested.Value ?? model.SettingsLayers.DefaultLayer);

      // Just sanity checks
      SelectedSettingsLayer_Model.BeforeChange.Advise_NoAcknowledgement(lifetime, args =>
      {
        // This only checks later changes; the initial value given above does not pass through it.
        if (args.New == null)
          throw new ArgumentNullException("SelectedSettingsLayer_Model must not be Null.");
        if (!model.SettingsLayers.AvailableLayers.Contains(args.New))
        {
          var error = new InvalidOperationException(
            "Cannot select a settings layer which is not listed in the known settings layers list.");
          throw error;
        }
      });
      // When the selected layer is removed from the model, the layer now at the same index is
      // selected, clamped to the last one. With three layers, removing index 2 leaves a count of
      // 2, so Min(2, 1) = 1 is chosen.
      model.SettingsLayers.AvailableLayers.AddRemove.Advise_Remove(lifetime, args =>
        {
          if (SelectedSettingsLayer_Model.Value == args.Value)
            SelectedSettingsLayer_Model.Value = model.SettingsLayers.AvailableLayers[
              Math.Min(args.Index, model.SettingsLayers.AvailableLayers.Count - 1)];
        });

      // Change requested from outside (Bulb command for a particular setting)
      model.SelectLayerRequested.Change.Advise_HasNew(lifetime,  args =>
      {
        // A null request is ignored, so clearing SelectLayerRequested keeps the current selection.
        args.New.WithNotNull(layer => SelectedSettingsLayer_Model.Value = layer);  
      });


      // Layers to save items to and to show tabs for

      SettingsLayersAllAvailable = new ListEvents<UserFriendlySettingsLayerUidata>(
        lifetime, "SettingsLayersAllAvailable");

      // The same list instance, so the add-tab menu always offers every available layer.
      SettingsLayersForAddTabMenu = SettingsLayersAllAvailable;

      SettingsLayersForTabs = new ListEvents<UserFriendlySettingsLayerUidata>(
          lifetime, "SettingsLayersForTabs");

      ListBridge<UserFriendlySettingsLayer, UserFriendlySettingsLayerUidata> bridgeOptionsContexts;

      // TwoWay mapping fills both MapSourceToTarget and MapTargetToSource, which the bindings and
      // ApplyRequested use to convert between layer and layer view model.
      bridgeOptionsContexts = model.SettingsLayers.AvailableLayers.BridgeInto(lifetime, SettingsLayersAllAvailable, 
        ocm => new UserFriendlySettingsLayerUidata(lifetime, ocm, injector, iconman),
        null, ListBridge.MappingInfo.TwoWay);

      // The bridge was filled from AvailableLayers just above, so it must already hold an entry
      // for the initial selection.
      DefaultSelectedSettingsLayer = bridgeOptionsContexts.MapSourceToTarget[SelectedSettingsLayer_Model.Value];

      // Layers linked to GUI elements (i.e. the tab control)
      SelectedSettingsLayer = new Property<UserFriendlySettingsLayerUidata>(
        lifetime, "SelectedSettingsLayer", DefaultSelectedSettingsLayer);
      PropertyBinding.CreateBidirectional(lifetime, SelectedSettingsLayer_Model, SelectedSettingsLayer,
        m => bridgeOptionsContexts.MapSourceToTarget[m],
        u => bridgeOptionsContexts.MapTargetToSource[u]);


      // Make sure the selection always results in layers between the tabs
      SettingsLayersForTabs.AddRemove.Advise(lifetime, args => 
      {
        // Acknowledging notifications are skipped; on a real removal of the selected tab, the same
        // clamped-index choice as in the model-side handler is applied.
        if (!args.IsAcknowledging && args.IsRemoving && SelectedSettingsLayer.Value == args.Value)
        {
          SelectedSettingsLayer.Value = SettingsLayersForTabs[Math.Min(args.Index, SettingsLayersForTabs.Count - 1)];
        }
      });

      

      SaveToLayers = new ListEvents<UserFriendlySettingsLayerUidata>(
        lifetime, "SaveToLayers");

      var unsorted = new ListEvents<UserFriendlySettingsLayerUidata>(lifetime, "SaveToLayersUnsorted");

      // Excludes the default layer before sorting.
      SettingsLayersAllAvailable.BridgeInto(lifetime, unsorted,
        funcFilter: uidataLayer => !uidataLayer.IsDefault);

      unsorted.FlowIntoSorted(lifetime, SaveToLayers, 
        Comparer.Create<UserFriendlySettingsLayerUidata>(
          (uidata, layerUidata) => uidata.Priority.CompareTo(layerUidata.Priority)));


      // Options pages without context

      var factoryPagesWithoutContext = new OptionsPageWithoutContextUidataFactory(
        lifetime, model.OptionPagesTree, internalmode);
      // The tree is built from model.OptionPagesTree; internalmode is passed on to the factory.
      TopLevelPagesInTree = factoryPagesWithoutContext.TopLevelViewModels;

      SelectedPage_Model = new Property<OptionsPageDescriptor>(
        lifetime, "SelectedPage_Model", GetFisrtLeaf(factoryPagesWithoutContext), true);
      SelectedPageForTree = new Property<OptionsPageWithoutContextUidata>(
        lifetime, "SelectedPageInTree_ViewModel");

      // A request for the page with Id "Root" is redirected to the first leaf, so the bare root is
      // never selected by request.
      Func<OptionsPageDescriptor, OptionsPageDescriptor> rootAvoidingToShow = x => 
        x.Id == "Root" ? GetFisrtLeaf(factoryPagesWithoutContext) : x;
        
      PropertyBinding.CreateBidirectional(lifetime, SelectedPage_Model, SelectedPageForTree,
        descriptor => (descriptor == null) ? null : factoryPagesWithoutContext.ModelToViewModel(descriptor),
        uidata => (uidata == null) ? null : factoryPagesWithoutContext.ViewModelToModel(uidata));

      // Requests from outside go into SelectedPage_Model; any new non-null value is then reported
      // back through model.PageSelected by the next handler.
      model.SelectPageRequested.Change.Advise(lifetime, args => 
        args.GetNewOrNull().WithNotNull(page => SelectedPage_Model.Value = rootAvoidingToShow(page)));
      SelectedPage_Model.Change.Advise(lifetime, args =>
        args.GetNewOrNull().WithNotNull(page => model.PageSelected.Fire(page)));


      // OptionsPageInOptionsContextUidataFactory: options pages with their OptionsModels
      // It may vary because page AND options context are both required to create these.

      var inPreview = new Property<OptionsPageInOptionsContextUidata>(
        lifetime, "SelectedPageInPreview_ViewModel.Immediate");
      SelectedPageInContextForPreview = new Property<OptionsPageInOptionsContextUidata>(
        lifetime, "SelectedPageInPreview_ViewModel");


      var propFactoryPagesInContext = new Property<OptionsPageInOptionsContextUidataFactory>(
        lifetime, "FactoryPagesInContext");

      var sequenceFactories = new SequentialLifetimes(lifetime);

      // Each reset replaces the factory, so pages built against the state before the reset are not
      // reused; propFactoryPagesInContext changing also re-runs the three-way binding below.
      Action eventEverythingWasReset = () =>
        sequenceFactories.Next(lifeFactory => 
          propFactoryPagesInContext.Value = new OptionsPageInOptionsContextUidataFactory(
            lifetime, model.ContainerForPageViews, threading));
      
      // Called once at once, so a factory exists before the binding and the automation
      // subscription read it.
      eventEverythingWasReset();
      model.EverythingWasReset.Advise(lifetime, eventEverythingWasReset);

      // Recomputes the preview page whenever the page, the layer or the factory changes;
      // GetOrCreate receives the page (or the first leaf if it is null), the layer and a clean
      // transaction for that layer.
      PropertyBinding.Create3<
          OptionsPageDescriptor, UserFriendlySettingsLayer,    OptionsPageInOptionsContextUidataFactory, OptionsPageInOptionsContextUidata>(
        lifetime,
        SelectedPage_Model, SelectedSettingsLayer_Model, propFactoryPagesInContext,    inPreview,
        (page, opcontext, factory) => factory.GetOrCreate(
          page ?? GetFisrtLeaf(factoryPagesWithoutContext), opcontext, model.GetCleanTransactionForLayer(opcontext)));

      inPreview.FlowInto_Grouped(lifetime, SelectedPageInContextForPreview, groupSelectionChanges);

      // Pages get to validate and save their state before the model commits.
      model.BeforeCommit.Advise(lifetime, args => OnBeforeCommit(threading, args, propFactoryPagesInContext));

      OptionsAutomation = new ChildrenOnlyOptionsAutomation(lifetime);
      // Nested lifetimes: each options page that implements IOptionsAutomation2 is a child only
      // while its factory, its page-in-context and the page itself are alive, so a reset removes
      // the children added earlier.
      propFactoryPagesInContext.ForEachValue_NotNull(lifetime, (lifeFactory, factory) => 
        factory.CreatedPageInContextAutomationObjects.ForEachItem(
          lifeFactory, 
          (lifetimePageInContext, pageInContext) => pageInContext.CreatedOptionsPage.ForEachValue_NotNull(
            lifetimePageInContext, (lifePageAutomation, pageMaybeWithAutomation) =>
              (pageMaybeWithAutomation as IOptionsAutomation2).WithNotNull(pageAutomation =>
                  OptionsAutomation.Children.Add(
                    lifePageAutomation, pageAutomation)))));


      // Toolbar / buttons

      CommandImportExport = new SignalCommand(lifetime, "CommandImportExport");
      // Shows an info message inside a short Lifetimes.Using scope.
      CommandImportExport.Advise (lifetime, () => { Lifetimes.Using(lifeWnd => { MessageBox.ShowInfo("TODO!!"); }); });

      CommandManageSettingsFiles = new SignalCommand(lifetime, "CommandManageSettingsFiles");
      CommandManageSettingsFiles.Advise(lifetime, () => 
        Lifetimes.Using(lifeWnd => ShowManageSettingsFiles(lifeWnd, lifetime, model)));

      CommandTroubleshoot = new SignalCommand(lifetime, "CommandTroubleshoot");
      // Always shows the same fixed message.
      CommandTroubleshoot.Advise(lifetime, () => MessageBox.ShowInfo("There were no exceptions recorded with Settings subsystem."));
      
      

      // Dialog buttons

      ResetRequested = new SimpleSignal(lifetime, "ResetRequested");
      // Reset goes straight to the model; this object keeps its subscriptions.
      ResetRequested.Advise(lifetime, model.Revert);
      

      // Do whatever with options contexts, then reset this object
      ApplyRequested = new Signal<CancelEventArgs<UserFriendlySettingsLayerUidata>>(
        lifetime, "ApplyRequested");
      // A null layer means the model's default layer; otherwise the view model is mapped back to
      // its model layer. A failed commit sets Cancel so the caller can keep the dialog open.
      ApplyRequested.Advise(lifetime, (args =>
      {
        var layerToSave = args.Value == null
          ? model.SettingsLayers.DefaultLayer
          : bridgeOptionsContexts.MapTargetToSource[args.Value];
        if (!model.CommitToContext(layerToSave, NullProgressIndicator.Instance))
          args.Cancel = true;
      }));
    }


    /// <summary>
    /// Follows the first child down to a leaf: Root → A → A1 yields A1. A root with no children is
    /// returned itself.
    /// </summary>
    private OptionsPageDescriptor GetFisrtLeaf(OptionsPageWithoutContextUidataFactory factory)
    {
      var root = factory.RootModel;
      while (root.Children.Count != 0)
        root = root.Children.First();
      return root;
    }

    /// <summary>
    /// Shows the settings layers ("settings files") dialog modally, through the shell's dialog
    /// owner as the show-layers action does; the options stay open behind it.
    /// </summary>
    private static void ShowManageSettingsFiles([NotNull] Lifetime lifeWnd, [NotNull] Lifetime lifetime, [NotNull] OptionsModel model)
    {
      JetBrains.Application.PlatformObsoleteStatics.Instance.GetComponent<SettingsLayersDialogOwner>().Show(JetBrains.UI.Application.WindowUtil.Modality.Modal);
    }

    /// <summary>
    /// Calls OnOk on each page the current factory created; if there is no factory yet, nothing is
    /// checked.
    /// </summary>
    private void OnBeforeCommit(
      IThreading threading, OptionsModel.BeforeCommitEventArgs args, 
      IProperty<OptionsPageInOptionsContextUidataFactory> propFactoryPagesInContext)
    {
      // Must run on the guarded thread, the same context as the grouping events used above.
      threading.LogAssertGuarded();

      var factory = propFactoryPagesInContext.Value;
      if (null == factory)
        return;

      foreach (var keyValuePageInContext in factory.EnumCreatedPages())
      {
        var page = keyValuePageInContext.Value.TryGetOptionsPage();
        // Pages whose OptionsPage was never created are skipped.
        if (page != null && !Logger.Catch(() => page.OnOk()))
        {
          // if OnOk fails, mark page as failed (select it)
          args.PagesFailedToCommit.Add(keyValuePageInContext.Key.First /* page */);
          SelectedPage_Model.Value = keyValuePageInContext.Key.First;
          SelectedSettingsLayer_Model.Value = keyValuePageInContext.Key.Second;
        }
      }
    }
  }

}
