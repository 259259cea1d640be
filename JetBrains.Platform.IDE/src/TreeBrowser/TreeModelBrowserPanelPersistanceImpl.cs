/*
 * Stores a browser panel's preview layout in the settings store as indexed entries keyed by the
 * panel's key string: whether the preview is visible, its orientation, and a splitter position for
 * each orientation. Each load reads the settings key in the solution's context and returns the
 * caller's default when nothing is stored for that key. Each save binds the store to that context
 * and writes one indexed value.
 */
namespace JetBrains.IDE.TreeBrowser
{
  using System;
  using System.Windows.Forms;
  using Annotations;
  using Application.DataContext;
  using DataFlow;
  using ProjectModel;
  using ProjectModel.DataContext;
  using Application.Settings;

  public class TreeModelBrowserPanelPersistanceImpl : ITreeModelBrowserPanelPersistance
  {
    /// <summary>
    /// Index into each indexed setting, so panels with different keys keep separate values.
    /// </summary>
    [NotNull] private readonly string mySettingsKey;
    [NotNull] private readonly ISettingsStore mySettingsStore;
    [NotNull] private readonly Func<Lifetime, DataContexts, IDataContext> myContext;

    public TreeModelBrowserPanelPersistanceImpl(string index, [NotNull] ISettingsStore settingsStore,
      [CanBeNull] ISolution solution)
    {
      mySettingsKey = index;
      mySettingsStore = settingsStore;
      // Without a solution, settings are read and written with empty data contexts.
      myContext = solution != null ? solution.ToDataContext() : (lifetime, contexts) => contexts.Empty;
    }

    public bool LoadPreviewVisible(bool def)
    {
      var settings = mySettingsStore.GetKey<TreeModelBrowserPanelPersistanceSettings>(myContext, SettingsOptimization.OptimizeDefault);
      bool isPreviewVisibleValue;
      // TryGet fails when nothing has been stored under this key, for example on first use, so def
      // is returned.
      return settings.IsPreviewVisible.TryGet(mySettingsKey, out isPreviewVisibleValue) ? isPreviewVisibleValue : def;
    }

    public void SavePreviewVisible(bool value)
    {
      var store = mySettingsStore.BindToContexts(myContext, (lifetime, contexts) => contexts.Empty);
      store.SetIndexedValue<TreeModelBrowserPanelPersistanceSettings, string, bool>(s => s.IsPreviewVisible, mySettingsKey, value);
    }

    public Orientation LoadPreviewOrientation(Orientation def)
    {
      var settings = mySettingsStore.GetKey<TreeModelBrowserPanelPersistanceSettings>(myContext, SettingsOptimization.OptimizeDefault);
      Orientation val;
      return settings.PreviewOrientation.TryGet(mySettingsKey, out val) ? val : def;
    }

    public void SavePreviewOrientation(Orientation value)
    {
      var store = mySettingsStore.BindToContexts(myContext, (lifetime, contexts) => contexts.Empty);
      store.SetIndexedValue<TreeModelBrowserPanelPersistanceSettings, string, Orientation>(s => s.PreviewOrientation, mySettingsKey, value);
    }

    public int LoadPreviewSplitterPosition(Orientation orientation, int def)
    {
      var settings = mySettingsStore.GetKey<TreeModelBrowserPanelPersistanceSettings>(myContext, SettingsOptimization.OptimizeDefault);
      int val;
      // Splitter positions are stored per orientation, so switching orientation brings back the
      // position last saved for that orientation.
      var indexedPosition = (orientation == Orientation.Horizontal
        ? settings.PreviewSplitterHorizontalPosition
        : settings.PreviewSplitterVerticalPosition);
      return indexedPosition.TryGet(mySettingsKey, out val) ? val : def;
    }

    public void SavePreviewSplitterPosition(Orientation orientation, int value)
    {
      var store = mySettingsStore.BindToContexts(myContext, (lifetime, contexts) => contexts.Empty);
      // Writes the same per-orientation entry that LoadPreviewSplitterPosition reads.
      if (orientation == Orientation.Horizontal)
        store.SetIndexedValue<TreeModelBrowserPanelPersistanceSettings, string, int>(s => s.PreviewSplitterHorizontalPosition, mySettingsKey, value);
      else
        store.SetIndexedValue<TreeModelBrowserPanelPersistanceSettings, string, int>(s => s.PreviewSplitterVerticalPosition, mySettingsKey, value);
    }
  }
}
