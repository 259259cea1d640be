/*
 * Wraps a settings-source model in view-facing properties for choosing where settings are read
 * from or written to. The view can pick a source kind as an integer index and a store. It can also
 * select several mount points, set a file path with a browse dialog, and toggle replace versus
 * append. Each nested mode builds its own properties or lists under the shared lifetime and binds
 * them both ways to the matching part of the model. Edits on either side then reach the other
 * until the lifetime ends. The outer constructor builds all four parts, binds the index, and only
 * then forces the model's source kind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using Microsoft.Win32;

namespace JetBrains.UI.src.Settings.ImportExport.Uidata
{
  public class SourceSelectionUidata: IAutomation, INotifyPropertyChanged
  {
    public readonly IProperty<int> SelectedSourceIndex;
    public readonly StoreMode Store;
    public readonly MountingPointMode MountingPoint;
    public readonly FileStorageMode FileStorage;
    public readonly AllModesCommon Common;


    public SourceSelectionUidata(
      [NotNull] Lifetime lifetime, [NotNull] SettingsSourceModel model, bool isForWriting)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (model == null)
        throw new ArgumentNullException("model");
      Common = new AllModesCommon(lifetime, model.Common, isForWriting);
      Store = new StoreMode(lifetime, model.@Store);
      MountingPoint = new MountingPointMode(lifetime, model.MountingPoint);
      FileStorage = new FileStorageMode(lifetime, model.FileStorage);

      SelectedSourceIndex = new Property<int>(lifetime, "SelectedSourceIndex");
      // The index is the enum's numeric value cast in each direction, with no range check on
      // values coming back from the view.
      PropertyBinding.CreateBidirectional(lifetime, model.SelectedSource, SelectedSourceIndex,
        kind => (int) kind, (n => (SettingsSourceModel.SourceKind) n));

      // Set after the binding exists, so the forced kind also flows into SelectedSourceIndex:
      // FileStorage when writing, Store when reading.
      model.SelectedSource.Value = isForWriting
        ? SettingsSourceModel.SourceKind.FileStorage
        : SettingsSourceModel.SourceKind.Store;
    }



    /// <summary>
    /// The accessors drop every handler, so PropertyChanged is never raised; change notification
    /// travels through the IProperty and list members instead.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      add { }
      remove { }
    }



    public class StoreMode
    {
      private readonly SettingsSourceModel.StoreMode myModel;

      public readonly IListEvents<AvailableStore> AvailableStores;

      public readonly IProperty<object> SelectedStore;

      public readonly IProperty<bool?> IsReadingDefaultsFromSource;



      public StoreMode([NotNull] Lifetime lifetime, [NotNull] SettingsSourceModel.StoreMode model)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (model == null)
          throw new ArgumentNullException("model");
        AvailableStores = new ListEvents<AvailableStore>(lifetime, "AvailableStores");
        // Mirrors the model's available layers into AvailableStores, wrapping each layer in an
        // AvailableStore; the two-way mapping keeps lookups in both directions, which the
        // SelectedStore binding below relies on.
        var bridge = model.AvailableStores.AvailableLayers.BridgeInto(
          lifetime, AvailableStores, (m) => new AvailableStore(m), mappinginfo: ListBridge.MappingInfo.TwoWay);

        SelectedStore = new Property<object>(lifetime, "SelectedStore");
        // Model to view: a layer with no wrapper yields null. View to model: anything that is not
        // an AvailableStore, null included, falls back to the model's DefaultLayer.
        PropertyBinding
          .CreateBidirectional(lifetime, model.SelectedStore, SelectedStore, layer => bridge.MapSourceToTarget.TryGetValue(layer)
            , m => m is AvailableStore? bridge.MapTargetToSource.GetValue((AvailableStore) m): model.AvailableStores.DefaultLayer
          );

        IsReadingDefaultsFromSource = new Property<bool?>(lifetime, "IsReadingFromSource");
        // A null from the view, such as an indeterminate check box, is stored in the model as
        // false.
        PropertyBinding.CreateBidirectional(lifetime, model.IsReadingDefaultsFromSource, IsReadingDefaultsFromSource,
          b => (bool?) b, b => b ?? false);
      }



      public class AvailableStore
      {
        private readonly UserFriendlySettingsLayer myModel;



        public AvailableStore([NotNull] UserFriendlySettingsLayer model)
        {
          myModel = model;
          if (model == null)
            throw new ArgumentNullException("model");
        }



        /// <summary>
        /// Returns the layer's own property rather than a copy of its text, so a renamed layer
        /// shows up live.
        /// </summary>
        public IProperty<string> DisplayName
        {
          get { return myModel.DisplayName; }
        }
      }
    }



    public class MountingPointMode
    {
      public readonly IListEvents<AvailableMount> AvailableMountPoints;

      public readonly IProperty<IList<object>> SelectedMountPointsForList;



      public MountingPointMode(
        [NotNull] Lifetime lifetime, [NotNull] SettingsSourceModel.MountingPointMode model)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (model == null)
          throw new ArgumentNullException("model");

        AvailableMountPoints = new ListEvents<AvailableMount>(lifetime, "AvailableMountPoints");
        // Each model mount point gets an AvailableMount wrapper, and the bridge keeps the mappings
        // that both handlers below use.
        var bridge = model.AvailableMountPoints.BridgeInto(lifetime, AvailableMountPoints, (mount => new AvailableMount(mount)));

        SelectedMountPointsForList = new Property<IList<object>>(lifetime, "SelectedMountPointsForList",
          EmptyArray<object>.Instance);

        // Marks changes made by these two handlers themselves, so each can ignore the echo of the
        // other instead of looping forever.
        DataFlow.StandardPreconditions.ReadonlyToken tokenArtificialChange = new DataFlow.StandardPreconditions.ReadonlyToken("ArtificialChange");
        model.SelectedMountPoints.AddRemove.Advise(lifetime, args =>
        {
          if (args.Cookie == tokenArtificialChange)
            return;

          // Finds the wrapper of the mount that the model just added or removed.
          var ava = bridge.MapSourceToTarget[args.Value];

          if (args.IsAdding)
          {
            // Adds the wrapper only if it is absent and builds a new list, so the property
            // receives a new value rather than an in-place edit.
            if (!(SelectedMountPointsForList.Value ?? EmptyArray<object>.Instance).Contains(ava))
              SelectedMountPointsForList.SetValue(
                (SelectedMountPointsForList.Value ?? EmptyArray<object>.Instance).Concat(ava).ToList(),
                tokenArtificialChange);
          } else
          {
            // Removal likewise happens only when the wrapper is present, again producing a fresh
            // list.
            if ((SelectedMountPointsForList.Value ?? EmptyArray<object>.Instance).Contains(ava))
              SelectedMountPointsForList.SetValue(
                (SelectedMountPointsForList.Value ?? EmptyArray<object>.Instance).Except(ava).ToList(),
                tokenArtificialChange);
          }

        });
        SelectedMountPointsForList.Change.Advise(lifetime, args =>
        {
          if (args.Cookie == tokenArtificialChange)
            return;
          // Acknowledging notifications carry no new selection, so they are skipped.
          if (args.IsAcknowledging)
            return;

          // Maps the view's selection back to model mounts, dropping items that are not
          // AvailableMount and any that have no source mapping.
          var realMounts = SelectedMountPointsForList.Value.OfType<AvailableMount>().
            SelectNotNull(ava => bridge.MapTargetToSource.TryGetValue(ava)).ToList();

          // Adds every selected mount first and then removes the rest. For example, if the model
          // holds {A,B} and the view selects [A,C], this adds A and C and then removes B. Both
          // steps are tagged so the model handler above skips them.
          foreach (var realMount in realMounts)
            model.SelectedMountPoints.Add(realMount, tokenArtificialChange);
          // ToList takes a snapshot first, because removing from the collection while enumerating
          // it would break the loop.
          foreach (var realMount in model.SelectedMountPoints.Except(realMounts).ToList())
            model.SelectedMountPoints.Remove(realMount, tokenArtificialChange);
        });
      }



      public class AvailableMount
      {
        private readonly ISettingsStorageMountPoint myMount;



        public AvailableMount([NotNull] ISettingsStorageMountPoint mount)
        {
          if (mount == null)
            throw new ArgumentNullException("mount");
          myMount = mount;
        }



        public string DisplayName
        {
          get { return myMount.Name; }
        }
      }
    }



    public class FileStorageMode
    {
      private readonly SettingsSourceModel.FileStorageMode myModel;

      public readonly IProperty<string> FileStorageMountPath;


      public readonly DelegateCommand ShowBrowseFileDialogCommand;



      public FileStorageMode([NotNull] Lifetime lifetime, [NotNull] SettingsSourceModel.FileStorageMode model)
      {
        myModel = model;
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (model == null)
          throw new ArgumentNullException("model");

        // Starts from the default mount path until the binding below fills in the model's value.
        FileStorageMountPath = new Property<string>(lifetime, "FileStorageMountPath",
          SettingsStorageMountPoint.MountPath.Default.Value);
        // The view sees the path as the string content of its key path component; typed strings
        // are wrapped back into a MountPath.
        PropertyBinding.CreateBidirectional(lifetime, model.FileStorageMountPath, FileStorageMountPath,
          path => path.KeyPathComponent.Content, 
          s => new SettingsStorageMountPoint.MountPath(KeyPathComponent.FromString(s)));
        
        ShowBrowseFileDialogCommand = new DelegateCommand(() =>
        {
          // The dialog opens on the current file name and accepts only an existing file.
          var dialog = new OpenFileDialog
          {
            CheckFileExists = true, DefaultExt = ".DotSettings", 
            Filter = "Settings Files (*.DotSettings)|*.DotSettings|All Files|*.*",
            Multiselect = false, ShowReadOnly = true, FileName = FileStorageFilename.Value
          };
          var dialogResult = dialog.ShowDialog();
          // ShowDialog returns a nullable bool; both null and false (cancel) leave the file name
          // unchanged.
          if (dialogResult ?? false)
            FileStorageFilename.Value = dialog.FileName;
        });
      }



      /// <summary>
      /// Hands out the model's own property, so the dialog's result is written straight into the
      /// model.
      /// </summary>
      public IProperty<string> FileStorageFilename
      {
        get { return myModel.FileStorageFilename; }
      }
    }



    public class AllModesCommon
    {
      public readonly IProperty<bool?> IsOverwritingEverythingInSource;

      public readonly bool IsForWriting;


      public AllModesCommon(
        [NotNull] Lifetime lifetime, [NotNull] SettingsSourceModel.AllModesCommon model, bool isForWriting)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (model == null)
          throw new ArgumentNullException("model");

        IsForWriting = isForWriting;

        IsOverwritingEverythingInSource = new Property<bool?>(
          lifetime, "IsOverwritingEverythingInSource");
        // True maps to Replace; false or null maps to Append; any HowToWrite other than Replace
        // shows as false.
        PropertyBinding.CreateBidirectional(lifetime,
          model.HowToWriteToSource, IsOverwritingEverythingInSource,
          write => write == SettingsSourceModel.AllModesCommon.HowToWrite.Replace,
          b => b??false ? SettingsSourceModel.AllModesCommon.HowToWrite.Replace : SettingsSourceModel.AllModesCommon.HowToWrite.Append);
      }

    }

  }
}
