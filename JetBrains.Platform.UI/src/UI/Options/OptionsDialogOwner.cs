/*
 * Opens the Options dialog. The constructor captures the shell services in a delegate that passes
 * each show request to WindowUtil.ShowDialogWithGuardedCreation, which supplies a lifetime
 * definition for the new window. CreateDialog builds a per-dialog component container chained to
 * the application's factoring container, injects the session, logger, theming and the nested
 * helper classes, composes it, and returns the view made by ViewCreator. The nested classes get
 * their dependencies from that container. OptionsSessionDefinition carries the requested page and
 * layer, and OptionsDialogSettingsContext binds the application-wide settings.
 * OptionsDialogSelectionMru and ViewSizeMru restore and save the selected page and window
 * position, and ViewCreator ends the session lifetime when the window closes.
 */
namespace JetBrains.UI.Options
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Runtime.InteropServices;
  using System.Windows;
  using DataFlow;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.DataContext;
  using JetBrains.Application.Settings;
  using JetBrains.Application.Settings.Store.Implementation;
  using JetBrains.Application.Settings.UserInterface;
  using JetBrains.Application.Settings.Logging;
  using JetBrains.UI.CommonControls.Fonts;
  using JetBrains.UI.Application;
  using static JetBrains.UI.Application.WindowUtil;
  using JetBrains.UI.Components.Theming;
  using JetBrains.Application.Components;
  using JetBrains.UI.Options.OptionsDialog2;
  using JetBrains.UI.Settings;
  using JetBrains.UI.Theming;
  using JetBrains.Threading;

  [ShellComponent]
  public class OptionsDialogOwner
  {
    #region Fields

    /// <summary>
    /// Built once in the constructor, and every Show call goes through it, so all dialogs opened
    /// from this owner share the services the constructor captured.
    /// </summary>
    [NotNull]
    [Guard(Rgc.Guarded)]
    private readonly Action<Modality, string, UserFriendlySettingsLayer.Identity> myFShow;

    #endregion

    #region Constructors and Destructors

    public OptionsDialogOwner(
      Lifetime lifetimeComponent, IThreading threading, [Optional] IMainWindow mainWindow, 
      DataContexts datacontexts, 
      ISettingsLogger logging, 
      JetBrains.UI.Icons.ThemedIconManager.IconIdOwnersMap iconowners, 
      IStatusBarColorsManager statusBarColorsManager, 
      FontsManager fontsman)
    {
      // Wraps CreateDialog so the show delegate only has to supply a session; the other arguments
      // are the constructor's parameters captured in the closure.
      Func<OptionsSessionDefinition, Window> fCreateDialog = session =>
        CreateDialog(session, threading, datacontexts, logging, iconowners, statusBarColorsManager, fontsman);

      // The factory lambda receives a LifetimeDefinition for the new dialog and stores it in the
      // OptionsSessionDefinition, so the dialog's container, theming and settings bindings are all
      // tied to it. The second lifetime parameter is not used.
      this.myFShow = (modality, page, layer) =>
        WindowUtil.ShowDialogWithGuardedCreation(
          lifetimeComponent, 
          modality, 
          (DataFlow.LifetimeDefinition definition, Lifetime lifetime) => 
            fCreateDialog(new OptionsSessionDefinition(definition, page, layer)), 
          threading, 
          mainWindow);
    }

    #endregion

    #region Public Methods and Operators

    /// <summary>
    ///   Show Options dialog.
    /// </summary>
    /// <param name="modality"> Modal or nonmodal. </param>
    /// <param name="page"> If set, this page will be selected. </param>
    /// <param name="layer"> If set, this layer will be selected. </param>
    [Guard(Rgc.Guarded)]
    public void Show(Modality modality = Modality.Modal, string page = null, UserFriendlySettingsLayer.Identity layer = null)
    {
      // page and layer may be null; OptionsDialogSelectionMru then falls back to the saved page
      // and leaves the layer selection as it is.
      this.myFShow(modality, page, layer);
    }

    #endregion

    #region Methods

    /// <summary>
    /// The order of steps matters. The container is chained to the factoring container before
    /// composing, so components it cannot supply itself are looked up there, and Compose must run
    /// before GetComponent. Throws InvalidOperationException if the application-wide data context
    /// has no factoring container.
    /// </summary>
    private static Window CreateDialog(
      OptionsSessionDefinition session, 
      IThreading threading, 
      DataContexts datacontexts, 
      ISettingsLogger logging, 
      JetBrains.UI.Icons.ThemedIconManager.IconIdOwnersMap iconowners, 
      IStatusBarColorsManager statusBarColorsManager, 
      FontsManager fontsman)
    {
      // The data context is created under a temporary lifetime from Lifetimes.Using that ends once
      // the container has been read; only the returned container is used afterwards.
      ComponentContainerForFactoring containerForFactoring = Lifetimes.Using<ComponentContainerForFactoring>(
        lifeDC => datacontexts.CreateOnApplicationWideState(lifeDC, null).GetData<ComponentContainerForFactoring>(JetBrains.Application.DataContext.DataConstants.ComponentContainerForFactoring));
      if (containerForFactoring == null)
      {
        throw new InvalidOperationException("There is no component container available for factoring the options pages.");
      }

      // Everything created below is bound to the session lifetime, so terminating it (ViewCreator
      // does this when the window closes) also ends the theme manager, theming and container.
      Lifetime lifetime = session.LifetimeDefinition.Lifetime;
      var themeManager = new ThemeManager(lifetime, threading, new ViewableCollection<IThemeColorFiller>(lifetime));
      ITheming theming = new ThemingAggregator(lifetime, threading, iconowners, logging.Logger, null, statusBarColorsManager, themeManager, fontsman);

      var container = new ComponentContainer(lifetime, "OptionsDialogComponents");
      container.ChainTo(containerForFactoring.Container);
      container.Inject(session);
      container.Inject(logging.Logger);
      container.Inject(theming);
      container.Inject(themeManager);
      // Types injected without an instance are built during Compose from constructor parameters
      // this container can resolve. For example, OptionsDialogSelectionMru needs
      // OptionsDialogSettingsContext, OptionsDialogModel and the injected session.
      container.Inject<OptionsDialogModel>();
      container.Inject<OptionsDialogUidata>();
      container.Inject<OptionsDialogSettingsContext>();
      container.Inject<OptionsDialogSelectionMru>();
      container.Inject<ViewCreator>();
      container.Inject<ViewSizeMru>();
      container.Compose();

      // Resources are populated after composition, because the view only exists once ViewCreator
      // has been constructed.
      OptionsDialogView view = container.GetComponent<ViewCreator>().View;
      theming.PopulateResourceDictionary(lifetime, view.Resources);
      return view;
    }

    #endregion

    /// <summary>
    ///   Used to transfer the options session parameters (requested page and settings layer) from the option dialog launcher to the options model.
    /// </summary>
    public class OptionsSessionDefinition
    {
      #region Fields

      /// <summary>
      /// Terminating this definition ends the lifetime that every per-dialog object was created
      /// with.
      /// </summary>
      [NotNull]
      public readonly LifetimeDefinition LifetimeDefinition;

      /// <summary>
      /// Null means no page was requested, and the saved SelectedPageId is used instead.
      /// </summary>
      [CanBeNull]
      public readonly string InitialPageId;

      [CanBeNull]
      public readonly UserFriendlySettingsLayer.Identity InitialLayerId;

      #endregion

      #region Constructors and Destructors

      public OptionsSessionDefinition(
        [NotNull] LifetimeDefinition lifetimeDefinition, [CanBeNull] string initialPageId, 
        [CanBeNull] UserFriendlySettingsLayer.Identity initialLayerId)
      {
        if (lifetimeDefinition == null)
        {
          throw new ArgumentNullException("lifetimeDefinition");
        }

        this.LifetimeDefinition = lifetimeDefinition;
        this.InitialPageId = initialPageId;
        this.InitialLayerId = initialLayerId;
      }

      #endregion
    }
    
    /// <summary>
    /// Shares options dialog application settings store between different components of Options dialog.
    /// </summary>
    public class OptionsDialogSettingsContext
    {
      #region Fields

      /// <summary>
      /// Application-wide live binding, released when the passed lifetime ends. It is used to read
      /// the initial key and to write the selected page and window position back.
      /// </summary>
      public readonly IContextBoundSettingsStoreLive BoundContext;
      
      /// <summary>
      /// Read once, when this context is constructed.
      /// </summary>
      public readonly OptionsDialogSettings InitialSettings;

      #endregion

      #region Constructors and Destructors

      public OptionsDialogSettingsContext(Lifetime lifetime, ISettingsStore store, ISettingsOptimization settingsOptimization)
      {
        this.BoundContext = store.BindToContextLive(lifetime, ContextRange.ApplicationWide, BindToContextFlags.Normal);
        this.InitialSettings = this.BoundContext.GetKey<OptionsDialogSettings>(settingsOptimization);
      }

      #endregion
    }

    /// <summary>
    /// Remembers MRU selected item in options tree.
    /// </summary>
    public class OptionsDialogSelectionMru
    {
      #region Constructors and Destructors

      /// <summary>
      /// A page id passed in the session takes precedence over the saved SelectedPageId. An id that
      /// the tree does not recognise leaves the default selection. After that, every page selection
      /// is written back to settings. A requested layer is selected only when it resolves to an
      /// existing layer.
      /// </summary>
      public OptionsDialogSelectionMru(Lifetime lifetime, OptionsDialogSettingsContext settings, OptionsDialogModel model, OptionsSessionDefinition session)
      {
        OptionsModel models = model.Options;

        // Example: Show with page null and the entry's default saved value "Root" requests the
        // page with id "Root", provided IsValidID accepts it.
        string initialId = session.InitialPageId ?? settings.InitialSettings.SelectedPageId;
        if (models.OptionPagesTree.IsValidID(initialId))
        {
          OptionsPageDescriptor descriptor = models.OptionPagesTree.GetElementByID(initialId);
          models.SelectPageRequested.Value = descriptor;
        }

        // The subscription ends with the dialog lifetime, so a closed dialog stops writing
        // SelectedPageId.
        models.PageSelected.Advise(
          lifetime, 
          descriptor => 
            settings.BoundContext.SetValue((OptionsDialogSettings s) => s.SelectedPageId, descriptor.Id));

        UserFriendlySettingsLayer initialLayer = session.InitialLayerId != null ? models.SettingsLayers.TryGetLayerById(session.InitialLayerId) : null;
        if (initialLayer != null)
        {
          models.SelectLayerRequested.Value = initialLayer;
        }
      }

      #endregion
    }

    /// <summary>
    /// Creates options dialog view.
    /// </summary>
    public class ViewCreator
    {
      #region Fields

      public readonly OptionsDialogView View;

      #endregion

      #region Constructors and Destructors

      public ViewCreator(OptionsDialogUidata uidata, OptionsSessionDefinition session)
      {
        // The view's bindings resolve against the composed OptionsDialogUidata.
        this.View = new OptionsDialogView { DataContext = uidata };
        // Closing the window terminates the session lifetime, which ends the container and
        // everything CreateDialog bound to that lifetime.
        this.View.Closed += (sender, args) => session.LifetimeDefinition.Terminate();
        // The owner is whatever window is active when the view is created, which is not
        // necessarily the main window.
        this.View.Owner = WindowUtil.GetActiveWindow();
      }

      #endregion
    }

    /// <summary>
    /// Remembers the position and size of Options dialog window.
    /// </summary>
    public class ViewSizeMru
    {
      #region Constructors and Destructors

      /// <summary>
      /// ViewCreator is a constructor dependency, so the window exists before it is bound to the
      /// Position entry. The binding is scoped to the dialog lifetime.
      /// </summary>
      public ViewSizeMru(Lifetime lifetime, OptionsDialogSettingsContext settings, ViewCreator view, IMainWindow mainWindow)
       => OwnedDialogPosition.BindToSettings(lifetime, settings.BoundContext.GetValueProperty(lifetime, (OptionsDialogSettings s) => s.Position), view.View, mainWindow);

      #endregion
    }
  }
}
