/*
 * Five action handlers move the selected injected settings layers inside their host layer: before
 * an anchor layer, down one, to the first place, to the last place, or up one. Each Update enables
 * its action from data-context entries, and for up and down also asks UserInjectedSettingsLayers
 * whether every selected layer can move. Each Execute repeats its Update's data-context check,
 * reads the selected layer ids, sorts them by priority, and calls ReorderInjectedLayers once per
 * layer. The handlers share no state; they fetch their components from PlatformObsoleteStatics on
 * each call.
 */
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.UI.Settings;
using JetBrains.Util;

namespace JetBrains.UI
{
  namespace src.Settings
  {
    using DataConstants = JetBrains.UI.Settings.DataConstants;

    /// <summary>
    /// Moves every selected layer so that it sits before the anchor layer named by
    /// AnchorSettingsLayerDataConstant.
    /// </summary>
    [ActionHandler()]
    public class MoveInjectedLayerBeforeAction : IActionHandler
    {
      /// <summary>
      /// Enabled only when both the injected-layers host and an anchor are in the context; the
      /// selection itself is not checked here.
      /// </summary>
      bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
      {
        return context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself, AnchorSettingsLayerDataConstant.DataConstant);
      }

      void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
      {
        var userlayers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
        var source = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
        // Execute repeats the Update test, so running it without a host or anchor does nothing.
        if (!context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself, AnchorSettingsLayerDataConstant.DataConstant))
          return;

        var layers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);
        // Null or empty selection ends Execute before any reorder call.
        if (CollectionUtil.IsNullOrEmpty(layers))
          return; // sanity check

        var anchor = context.GetData(AnchorSettingsLayerDataConstant.DataConstant);
        // Negating the priority sorts highest first; priorities 3, 7, 5 give keys -3, -7, -5, so
        // the layers are moved in the order 7, 5, 3. Each call moves one layer against the same
        // anchor, so this order decides how the moved layers end up relative to one another.
        foreach (var layer in layers.OrderBy(layer => -userlayers.GetLayerById(layer).Priority))
          source.ReorderInjectedLayers(layer, UserInjectedSettingsLayers.ReorderInjectedLayersFlags.PutBefore, anchor.Value);
      }
    }

    [ActionHandler()]
    public class MoveInjectedLayerDownAction : IActionHandler
    {
      /// <summary>
      /// Unlike the other Update methods, this one asks the store whether each selected layer can
      /// move down one place.
      /// </summary>
      bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
      {
        var source = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
        var layers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);

        // Without a host or with no selection data the action is disabled.
        if (!context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself) || layers == null)
          return false;

        // One layer that cannot move disables the whole action. An empty selection skips the loop
        // and enables the action, and Execute then returns without changes.
        foreach (var layer in layers)
        {
          if (!source.CanReorderInjectedLayers(layer, UserInjectedSettingsLayers.ReorderInjectedLayersFlags.DownOne))
            return false;
        }

        return true;
      }

      void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
      {
        var userlayers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
        var source = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
        if (!context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself))
          return;

        var layers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);
        if (CollectionUtil.IsNullOrEmpty(layers))
          return; // sanity check

        // Highest priority is moved first, the same order used for moving before an anchor and to
        // the first place.
        foreach (var layer in layers.OrderBy(layer => -userlayers.GetLayerById(layer).Priority))
          source.ReorderInjectedLayers(layer, UserInjectedSettingsLayers.ReorderInjectedLayersFlags.DownOne);
      }
    }

    [ActionHandler()]
    public class MoveInjectedLayerFirstAction : IActionHandler
    {
      bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
      {
        return context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself);
      }

      void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
      {
        var userlayers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
        var source = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
        if (!context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself))
          return;

        var layers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);
        if (CollectionUtil.IsNullOrEmpty(layers))
          return; // sanity check

        // Each call makes one layer first, so the layer processed last, the lowest priority one,
        // is the last to be put first.
        foreach (var layer in layers.OrderBy(layer => -userlayers.GetLayerById(layer).Priority))
          source.ReorderInjectedLayers(layer, UserInjectedSettingsLayers.ReorderInjectedLayersFlags.MakeFirst);
      }
    }

    [ActionHandler()]
    public class MoveInjectedLayerLastAction : IActionHandler
    {
      bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
      {
        return context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself);
      }

      void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
      {
        var userlayers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
        var source = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
        if (!context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself))
          return;

        var layers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);
        if (CollectionUtil.IsNullOrEmpty(layers))
          return; // sanity check
        // Ascending priority here, the reverse of the first-place and down handlers; priorities 3,
        // 7, 5 are processed 3, 5, 7.
        foreach (var layer in layers.OrderBy(layer => userlayers.GetLayerById(layer).Priority))
          source.ReorderInjectedLayers(layer, UserInjectedSettingsLayers.ReorderInjectedLayersFlags.MakeLast);
      }
    }

    [ActionHandler()]
    public class MoveInjectedLayerUpAction : IActionHandler
    {
      bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
      {
        var source = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
        var layers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);

        // Same test as the down handler, using the UpOne flag for each selected layer.
        if (!context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself) || layers == null)
          return false;

        foreach (var layer in layers)
        {
          if (!source.CanReorderInjectedLayers(layer, UserInjectedSettingsLayers.ReorderInjectedLayersFlags.UpOne))
            return false;
        }

        return true;
      }

      void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
      {
        var userlayers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
        var source = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
        if (!context.CheckAllNotNull(DataConstants.InjectedLayersHost_ExcludeHostItself))
          return;

        var layers = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);
        if (CollectionUtil.IsNullOrEmpty(layers))
          return; // sanity check

        // Lowest priority is moved up first, the mirror of the descending order the down handler
        // uses.
        foreach (var layer in layers.OrderBy(layer => userlayers.GetLayerById(layer).Priority))
          source.ReorderInjectedLayers(layer, UserInjectedSettingsLayers.ReorderInjectedLayersFlags.UpOne);
      }
    }
  }
}
