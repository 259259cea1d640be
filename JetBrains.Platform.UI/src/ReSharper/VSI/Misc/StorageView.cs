/*
 * Builds a WPF viewer and a raw-value editor for one settings storage. Create puts a toolbar, a
 * search box and a tree in a grid, and the tree's items come from a StorageViewEntryFactory. The
 * factory caches one StorageViewEntry per key, and each entry computes its children lazily from
 * the storage's key list, as a path tree or a flat list depending on the shared IsHierarchical
 * property. Storage change notifications are folded into one common key prefix, grouped with a
 * delay, then fired as ContentChanged on the matching cached entries, which re-read their value
 * and update their live child lists. EditRawStorageValue pairs an EditRawStorageValueViewModel
 * with a non-modal window whose selected tab decides the value type written back, and
 * DataConstants turns selected tree entries into storage/key pairs for actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Action = System.Action;
using JetBrains.Annotations;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Controls.Misc;
using JetBrains.UI.Controls.TreeListView;
using JetBrains.UI.Extensions;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.ReSharper.VSI.Misc
{
  /// <summary>
  /// Hierarchical viewer of physical stored data
  /// </summary>
  public static class StorageView
  {
    /// <summary>
    /// Action group whose actions fill the toolbar that Create places above the tree.
    /// </summary>
    [PublicAPI, NotNull] public static readonly string ToolbarActionGroupId = "SettingsStoreView.Storage.Toolbar";

    /// <summary>
    /// Returns a grid of three rows: toolbar, search box, and the tree filling the remaining
    /// height. Everything built here lives until lifetime ends, which also disposes the factory's
    /// entry cache. The caller's isHierarchical property keeps driving the tree layout after
    /// creation.
    /// </summary>
    public static FrameworkElement Create(
      [NotNull] Lifetime lifetime,
      [NotNull] ISettingsStorage storage,
      [NotNull] IProperty<bool> isHierarchical,
      [NotNull] IThreading threading,
      [NotNull] IActionBarManager barman)
    {
      var ret = new Grid();
      // The toolbar row goes first, so it heads the grid; ret is passed as the control the action
      // bar works against, and the data rules added next are answered from it.
      ret.AddRowChild(null, barman.CreateActionBarForAvalonControl(lifetime, ToolbarActionGroupId, ret));
      // Toolbar actions resolve their data context through this routed event, so the storage and
      // the hierarchy flag reach them even when nothing is selected.
      ret.AddHandler(UI.Avalon.DataContext.GetDataRulesEventArgs.GetDataRulesEvent, new UI.Avalon.DataContext.GetDataRulesEventArgs.GetDataRulesEventHandler((sender, args) =>
        {
          // The storage is supplied as a one-element array; the hierarchy flag is passed as the
          // live property itself, not its current value.
          args.DataRules.AddRule("StorageViewStorage", global::JetBrains.ReSharper.VSI.Misc.DataConstants.SettingsStorages, context => new[] { storage })
            .AddRule("IsStoragesViewHierarchical", DataConstants.IsViewHierarchical, ctx => isHierarchical);
        }));

      // The tree publishes its selected items into the data context, where the rule in
      // DataConstants turns them into storage entries.
      var tree = new TreeListViewWithDataContext();
      var factory = new StorageViewEntryFactory(lifetime, storage, threading);
      // Keeps the factory's own flag following the caller's; any change of it makes the factory
      // schedule a full refresh of every cached entry.
      isHierarchical.FlowInto(lifetime, factory.IsHierarchical);
      // Empty search text removes the filter. Otherwise an entry is kept when its display name,
      // type name or value text contains the search text, ignoring case: searching true matches a
      // Boolean entry holding true, since its value renders as True. A null Type renders as an
      // empty string and a null Value is replaced by one.
      ret.AddRowChild(null, new SearchTextBox
        {
          SearchBehavior = (_, args) => tree.FilterDescriptor = args.SearchText.IsEmpty() ? null : new DelegateFilterDescriptor<StorageViewEntry>(entry => new[] { entry.DisplayName, entry.Type.ToString(), (entry.Value ?? "").ToString() }.Any(s => s.IndexOf(args.SearchText, StringComparison.OrdinalIgnoreCase) >= 0))
        });
      ret.AddRowChild("*", tree);
      // Root items are the children of a hidden root entry, so top-level keys show without an
      // extra root node.
      tree.ItemsSource = factory.RootItems;
      SetTreeStyle(tree);

      return ret;
    }

    /// <summary>
    /// Sets how the tree finds children and adds the Key, Type and Value columns bound to
    /// StorageViewEntry dependency properties. Only Key and Type get a sort descriptor; Value holds
    /// objects of mixed types.
    /// </summary>
    public static void SetTreeStyle([NotNull] TreeListViewWithDataContext tree)
    {
      if (tree == null)
        throw new ArgumentNullException("tree");

      // Each node's children come from StorageViewEntry.Children, a live list that the entry
      // updates in place when the storage changes.
      tree.ChildrenBinding = new System.Windows.Data.Binding().Path((StorageViewEntry e) => e.Children) ;
      tree.Columns.Add(new TreeListViewColumn
        {
          Header = "Key",
          SortDescriptor = SortDescriptor.IComparableSortDescriptor,
          DisplayMemberBinding = new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(StorageView.StorageViewEntry.DisplayNameProperty) }
        });
      tree.Columns.Add(new TreeListViewColumn
        {
          Header = "Type",
          SortDescriptor = SortDescriptor.IComparableSortDescriptor,
          DisplayMemberBinding = new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(StorageView.StorageViewEntry.TypeProperty) }
        });
      tree.Columns.Add(new TreeListViewColumn
        {
          Header = "Value",
          DisplayMemberBinding = new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(StorageView.StorageViewEntry.ValueProperty) }
        });
    }

    /// <summary>
    /// Opens the editor for one key and writes the result back through SetObsolete. Set writes the
    /// value of the tab selected at that moment; Reset writes null, which the Reset button
    /// describes as removing the key. The window is shown without blocking, so the write happens
    /// later from a button click.
    /// </summary>
    public static void EditRawStorageValue(
      [NotNull] Lifetime lifeLimit,
      [CanBeNull] System.Windows.Window owner,
      [NotNull] ISettingsStorage storage,
      [CanBeNull] string key,
      [NotNull] object value,
      bool isKeyEditable = false)
    {
      var model = new EditRawStorageValueViewModel
        {
          StorageName = storage.Name,
          IsKeyEditable = isKeyEditable
        };
      // A null key forces the key box editable even when isKeyEditable is false; a null value is
      // edited as an empty string.
      model.SetData(key, value);

      EditRawStorageValueView(lifeLimit, owner, model, isSet =>
        {
          // The callback runs after this method has returned, so the caller's lifetime may have
          // ended meanwhile; in that case nothing is written.
          if (lifeLimit.IsTerminated)
            return; // window was closed

          // data.A is the key as edited; data.B is the value of the property matching the selected
          // type tab.
          var data = model.GetData();
          // isSet is false only from Reset, which writes null for the key.
          storage.SetObsolete(data.A, isSet ? data.B : null);
        });
    }

    /// <summary>
    /// Builds and shows the dialog for model under a nested lifetime of lifeLimit. FSetValue gets
    /// true from Set and false from Reset on any tab; if it throws, the exception is logged and
    /// shown in a message box and the window stays open, otherwise the window closes. Controls bind
    /// to model through the window's DataContext.
    /// </summary>
    public static void EditRawStorageValueView([NotNull] Lifetime lifeLimit, [CanBeNull] System.Windows.Window owner, [NotNull] EditRawStorageValueViewModel model, Action<bool> FSetValue)
    {
      if (lifeLimit == null) throw new ArgumentNullException("lifeLimit");
      if (model == null) throw new ArgumentNullException("model");

      // The nested lifetime and the window end each other: ending lifeLimit closes the window, and
      // closing the window ends the nested lifetime.
      Lifetimes.Define(lifeLimit, "EditRawStorageValue", (definition, lifetime) =>
      {
        // dialog
        var window = new System.Windows.Window
        {
          Width = 600,
          Height = 300,
          Title = "Edit Storage Value",
          Background = System.Windows.SystemColors.ControlBrush,
          Owner = owner,
          DataContext = model
        };
        // Ending the lifetime, including through termination of lifeLimit, closes the window.
        lifetime.AddAction(window.Close);

        window.Closed += (param0, param1) => definition.Terminate(); // terminate when user closes

        // content

        var grid = new Grid(); // top most
        // Rows of this grid: caption, storage name, key, then the type tabs taking the remaining
        // height.
        window.Content = grid;
        grid.AddRowChild("Auto", new TextBlock().Append("Editing raw value in one of the settings physical key-value storages"));
        {
          var innerGrid = new Grid();
          grid.AddRowChild("Auto", innerGrid);
          innerGrid.AddColumnChild("Auto", new Label { Content = "Stora_ge:" });
          // StorageName is a plain property read once here, so this box does not follow later
          // changes to it.
          innerGrid.AddColumnChild("*", new TextBox
            {
              BorderThickness = new System.Windows.Thickness(0),
              IsReadOnly = true,
              Text = model.StorageName,
              Background = null
            });
        }
        {
          var innerGrid = new Grid();
          grid.AddRowChild("Auto", innerGrid);
          innerGrid.AddColumnChild("Auto", new Label { Content = "_Key:" });
          // Key binds two-way with a PropertyChanged trigger, so the model holds every keystroke
          // and GetData sees the current text even if the box still has focus when Set is invoked.
          // A non-editable key is read-only and loses its background, so it reads as plain text
          // like the storage name.
          innerGrid.AddColumnChild("*", new TextBox
            {
              BorderThickness = new System.Windows.Thickness(0)
            }.Bind(TextBox.TextProperty, new System.Windows.Data.Binding
            {
              Path = new System.Windows.PropertyPath(EditRawStorageValueViewModel.KeyProperty),
              Mode = System.Windows.Data.BindingMode.TwoWay,
              UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            })
            .Bind(TextBox.IsReadOnlyProperty, new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(EditRawStorageValueViewModel.IsKeyEditableProperty), Converter = ValueConverter.Create((bool b) => !b)})
            .Bind(TextBox.BackgroundProperty, new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(EditRawStorageValueViewModel.IsKeyEditableProperty), Converter = ValueConverter.Create((bool b) => !b ? null : System.Windows.SystemColors.WindowBrush) })
            );
        }
        {
          // Tabs are added in the order Boolean, Integer, Floating, String, Blob; because
          // SelectedIndex is bound to DataTypeAsIndex, a tab's position has to equal the integer
          // value of its StorageValueTypeId, and reordering or inserting tabs changes which type
          // gets written.
          var tabControl = new TabControl
          {
            TabStripPlacement = System.Windows.Controls.Dock.Left, // The header says the storage type
          };
          grid.AddRowChild("*", tabControl);

          // Builds a fresh Set/Reset/Cancel panel for each tab, since one WPF element cannot be
          // placed under several parents.
          Action<WrapPanel> fillButtonPanel =
            (panelForButtons) =>
            {
              // Set is the default button, so Enter on any tab triggers it; the window closes only
              // if FSetValue(true) did not throw.
              panelForButtons.AddChild(new Button { Content = "Set", IsDefault = true, ToolTip = "Sets the current storage key to the value of the currently selected type" }
                .OnEvent(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, () =>
                {
                  try
                  {
                    FSetValue(true); 
                    window.Close();
                  }
                  catch (Exception ex)
                  {
                    // On failure the dialog stays open with the entered data, so the user can
                    // correct it and retry.
                    Logger.LogExceptionSilently(ex);
                    JetBrains.Util.MessageBox.ShowInfo(ex.Message, "Cannot Set Value");
                  }
                }));
              // Reset passes false, which EditRawStorageValue turns into writing null for the key;
              // its error handling matches Set.
              panelForButtons.AddChild(new Button { Content = "Reset", ToolTip = "Removes this key from the storage" }
                .OnEvent(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, () =>
                { 
                  try
                  {
                    FSetValue(false);
                    window.Close();
                  }
                  catch (Exception ex)
                  {
                    Logger.LogExceptionSilently(ex);
                    JetBrains.Util.MessageBox.ShowInfo(ex.Message, "Cannot Set Value");
                  }
                }));
              // Cancel closes without calling FSetValue; IsCancel also maps Esc to it.
              panelForButtons.AddChild(new Button { Content = "Cancel", IsCancel = true, ToolTip = "Cancels editing" }
                .OnEvent(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, window.Close));
            };

          {
            tabControl.Items.Add(new TabItem { Header = "_Boolean", Content = new Grid() });
            // SelectedIndex binds two-way by default, so picking a tab changes DataType, and the
            // DataType set by SetData selects the starting tab. The binding resolves against the
            // window's DataContext, the model.
            tabControl.Bind(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(EditRawStorageValueViewModel.DataTypeAsIndexProperty) });
            // The tab just added is the last item, so its grid is fetched at index Count - 1.
            var tabGrid = (Grid)((TabItem)tabControl.Items[tabControl.Items.Count - 1]).Content;
            // IsChecked binds two-way by default, so toggling writes BooleanValue directly.
            tabGrid.AddRowChild("Auto", new CheckBox { Content = "Boolean _Value" }
              .Bind(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(EditRawStorageValueViewModel.BooleanValueProperty) }));
            // Empty element in the star row pushes the button panel to the bottom of the tab.
            tabGrid.AddRowChild("*", new System.Windows.UIElement { });
            tabGrid.AddRowChild("Auto", new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }.With(fillButtonPanel));
          }
          {
            tabControl.Items.Add(new TabItem { Header = "_Integer", Content = new Grid() });
            var tabGrid = (Grid)((TabItem)tabControl.Items[tabControl.Items.Count - 1]).Content;
            // Text binds two-way to a long property and updates on lost focus; text that does not
            // convert to a number fails the binding and leaves IntegerValue unchanged.
            tabGrid.AddRowChild("Auto", new TextBox { }.Bind(TextBox.TextProperty, new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(EditRawStorageValueViewModel.IntegerValueProperty) }));
            tabGrid.AddRowChild("*", new UIElement());
            tabGrid.AddRowChild("Auto", new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }.With(fillButtonPanel));
          }
          {
            tabControl.Items.Add(new TabItem { Header = "_Floating", Content = new Grid() });
            var tabGrid = (Grid)((TabItem)tabControl.Items[tabControl.Items.Count - 1]).Content;
            // Same as the integer tab but against a double; text that does not convert leaves
            // FloatingValue as it was.
            tabGrid.AddRowChild("Auto", new TextBox { }.Bind(TextBox.TextProperty, new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(EditRawStorageValueViewModel.FloatingValueProperty) }));
            tabGrid.AddRowChild("*", new UIElement());
            tabGrid.AddRowChild("Auto", new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }.With(fillButtonPanel));
          }
          {
            tabControl.Items.Add(new TabItem { Header = "_String", Content = new Grid { } });
            var tabGrid = (Grid)((TabItem)tabControl.Items[tabControl.Items.Count - 1]).Content;
            tabGrid.AddRowChild("Auto", new TextBox { }.Bind(TextBox.TextProperty, new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath(EditRawStorageValueViewModel.StringValueProperty) }));
            tabGrid.AddRowChild("*", new UIElement());
            tabGrid.AddRowChild("Auto", new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }.With(fillButtonPanel));

          }
          {
            // The Blob tab has no editor, so Set on it writes BlobValue exactly as SetData left
            // it.
            tabControl.Items.Add(new TabItem { Header = "Bl_ob", Content = new Grid { } });
            var tabGrid = (Grid)((TabItem)tabControl.Items[tabControl.Items.Count - 1]).Content;
            tabGrid.AddRowChild("*", new UIElement());
            tabGrid.AddRowChild("Auto", new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }.With(fillButtonPanel));
          }
        }
        // Show is non-modal and returns at once; results arrive later through the button handlers.
        window.Show();
      }, (ILogger)null);
    }

    /// <summary>
    /// Describes one key.
    /// 
    /// Its Twoway dependency properties are useful for data binding.
    /// 
    /// It is possible that one storage contains one key with a value of all several different types together.
    /// </summary>
    public class EditRawStorageValueViewModel : System.Windows.DependencyObject
    {
      #region dependency properties

      /// <summary>
      /// Key and IsKeyEditable are dependency properties so the key box can bind to them two-way
      /// and switch its read-only state.
      /// </summary>
      public static readonly System.Windows.DependencyProperty KeyProperty =
          System.Windows.DependencyProperty.Register("Key",
                typeof(string),
                typeof(EditRawStorageValueViewModel));

      public static readonly System.Windows.DependencyProperty IsKeyEditableProperty =
          System.Windows.DependencyProperty.Register("IsKeyEditable",
                typeof(bool),
                typeof(EditRawStorageValueViewModel));

      public string Key
      {
        get { return (string)GetValue(KeyProperty); }
        set { SetValue(KeyProperty, value); }
      }

      public bool IsKeyEditable
      {
        get { return (bool)GetValue(IsKeyEditableProperty); }
        set { SetValue(IsKeyEditableProperty, value); }
      }

      /// <summary>
      /// Plain property, read once when the dialog is built.
      /// </summary>
      public string StorageName { get; set; }

      #endregion
      #region dependency properties for value storage types

      /// <summary>
      /// Type of the value being edited; it picks which value property GetData returns.
      /// </summary>
      public static readonly System.Windows.DependencyProperty DataTypeProperty =
          System.Windows.DependencyProperty.Register("DataType",
                typeof(Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId),
                typeof(EditRawStorageValueViewModel));

      /// <summary>
      /// Integer form of DataType for the tab control's SelectedIndex, kept in sync by the binding
      /// set in the constructor.
      /// </summary>
      public static readonly System.Windows.DependencyProperty DataTypeAsIndexProperty =
          System.Windows.DependencyProperty.Register("DataTypeAsIndex",
                typeof(int),
                typeof(EditRawStorageValueViewModel));

      public static readonly System.Windows.DependencyProperty BooleanValueProperty =
          System.Windows.DependencyProperty.Register("BooleanValue",
                typeof(bool),
                typeof(EditRawStorageValueViewModel));

      /// <summary>
      /// The default is written as 0L because a default value of another type than long is rejected
      /// when the property is registered.
      /// </summary>
      public static readonly System.Windows.DependencyProperty IntegerValueProperty =
          System.Windows.DependencyProperty.Register("IntegerValue",
                typeof(long),
                typeof(EditRawStorageValueViewModel),
                new System.Windows.PropertyMetadata(0L));

      public static readonly System.Windows.DependencyProperty FloatingValueProperty =
          System.Windows.DependencyProperty.Register("FloatingValue",
                typeof(double),
                typeof(EditRawStorageValueViewModel));

      public static readonly System.Windows.DependencyProperty StringValueProperty =
          System.Windows.DependencyProperty.Register("StringValue",
                typeof(string),
                typeof(EditRawStorageValueViewModel));

      public static readonly System.Windows.DependencyProperty BlobValueProperty =
          System.Windows.DependencyProperty.Register("BlobValue",
                typeof(byte[]),
                typeof(EditRawStorageValueViewModel));

      /// <summary>
      /// One value property per type id; SetData writes and GetData reads through this map, so each
      /// type keeps its own value and switching tabs does not lose what was typed on another. A
      /// type id absent from the map makes both throw KeyNotFoundException.
      /// </summary>
      public static readonly System.Collections.Generic.Dictionary<Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId, System.Windows.DependencyProperty> MapDataTypeToProperty = new System.Collections.Generic.Dictionary<Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId, System.Windows.DependencyProperty>
        {
          { Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId.Boolean, BooleanValueProperty },
          { Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId.Integer, IntegerValueProperty },
          { Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId.Floating, FloatingValueProperty },
          { Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId.String, StringValueProperty },
          { Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId.Blob, BlobValueProperty },
        };
      #endregion

      /// <summary>
      /// Binds DataTypeAsIndex to DataType on this same object in both directions through a plain
      /// integer cast, so either side can be set: SetData sets DataType, the tab control sets the
      /// index. A type id with integer value 3 selects the fourth tab.
      /// </summary>
      public EditRawStorageValueViewModel()
      {
        System.Windows.Data.BindingOperations.SetBinding(this, DataTypeAsIndexProperty,
          new System.Windows.Data.Binding
          {
            Source = this,
            Path = new System.Windows.PropertyPath(DataTypeProperty),
            Mode = System.Windows.Data.BindingMode.TwoWay,
            Converter = ValueConverter.CreateTwoWay((Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId typeid) => ((int)typeid), (int index) => ((Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId)index))
          });
      }

      /// <summary>
      /// Loads a key and value. A null key becomes an empty, editable key; a null value becomes an
      /// empty string and so is edited as a String. The value is stored in the property of its type
      /// id, and setting DataType moves the tab selection through the index binding.
      /// </summary>
      public void SetData([CanBeNull] string key, [CanBeNull] object value)
      {
        Key = key ?? "";
        if (key == null)
          IsKeyEditable = true;

        if (value == null)
          value = "";

        // The type id is looked up by the value's runtime type.
        DataType = Application.Settings.Storage.SettingsStorageHelpers.MapTypeIds.GetLeftByRight(value.GetType());
        SetValue(MapDataTypeToProperty[DataType], value);
      }

      /// <summary>
      /// Returns the key and only the value for the current DataType; values typed under other tabs
      /// are ignored.
      /// </summary>
      public JetBrains.Util.JetTuple<string, object> GetData()
      {
        return JetBrains.Util.JetTuple.Of(Key, GetValue(MapDataTypeToProperty[DataType]));
      }

      public Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId DataType
      {
        get { return (Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId)GetValue(DataTypeProperty); }
        set { SetValue(DataTypeProperty, value); }
      }

      public int DataTypeAsIndex
      {
        get { return (int)GetValue(DataTypeAsIndexProperty); }
        set { SetValue(DataTypeAsIndexProperty, value); }
      }

      public bool BooleanValue
      {
        get { return (bool)GetValue(BooleanValueProperty); }
        set { SetValue(BooleanValueProperty, value); }
      }

      public long IntegerValue
      {
        get { return (long)GetValue(IntegerValueProperty); }
        set { SetValue(IntegerValueProperty, value); }
      }

      public double FloatingValue
      {
        get { return (double)GetValue(FloatingValueProperty); }
        set { SetValue(FloatingValueProperty, value); }
      }

      public string StringValue
      {
        get { return (string)GetValue(StringValueProperty); }
        set { SetValue(StringValueProperty, value); }
      }

      public byte[] BlobValue
      {
        get { return (byte[])GetValue(BlobValueProperty); }
        set { SetValue(BlobValueProperty, value); }
      }
    }

    /// <summary>
    /// Entry of a storage. It can be a key or an hierarchical path of prefix of a key.
    /// </summary>
    public class StorageViewEntry : DependencyObject
    {
      /// <summary>
      /// Shared factory supplying the storage, the hierarchy flag and the entry cache used for
      /// children.
      /// </summary>
      private readonly StorageViewEntryFactory myFactory;

      /// <summary>
      /// Child list handed to the tree, held weakly: after collection it is rebuilt on the next
      /// Children access, and ContentChanged updates it only while it is alive.
      /// </summary>
      [CanBeNull]
      private JetBrains.Util.WeakReference<ListEvents<StorageViewEntry>> myMruChildren;

      [NotNull] public ISettingsStorage Storage { get { return myFactory.Storage; } }
      /// <summary>
      /// Fired by the factory when a change may affect this entry. It is created on
      /// EternalLifetime, so neither it nor the handler added in Init_OnContentChanged is ended by
      /// a lifetime.
      /// </summary>
      public readonly ISimpleSignal ContentChanged = new SimpleSignal(EternalLifetime.Instance, "ContentChanged");

      /// <summary>
      /// A null key makes the hidden root entry, which has no value. The Type binding and the
      /// ContentChanged handler are set up here, and that handler's update also runs once now.
      /// </summary>
      public StorageViewEntry(
        [CanBeNull] string key,
        [NotNull] StorageViewEntryFactory factory)
      {
        if (factory == null) throw new ArgumentNullException("factory");

        Key = key;
        myFactory = factory;

        if (!IsFakeRootEntry)
        {
          Value = Storage.GetObsolete(key);
        }

        // Type follows Value one way: null gives null, otherwise the type id of the value's
        // runtime type, so every Value update refreshes the Type column.
        BindingOperations.SetBinding(this, TypeProperty,
          new System.Windows.Data.Binding
          {
            Path = new System.Windows.PropertyPath(ValueProperty),
            Source = this,
            Mode = System.Windows.Data.BindingMode.OneWay,
            Converter = ValueConverter.Create(
              (object value) => value == null ? null : (Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId?)Application.Settings.Storage.SettingsStorageHelpers.MapTypeIds.GetLeftByRight(value.GetType()))
          });

        Init_OnContentChanged();
      }

      private void Init_OnContentChanged()
      {
        // Recomputes Value and DisplayName; the root has no value. In the hierarchical view the
        // name is the last path segment: separators at both ends are trimmed, then everything up
        // to the last remaining separator is cut, so a key of segments a, b, c with separators
        // around them shows as c. The flat view shows the whole key.
        Action FUpdateProps = () =>
          {
            Value = IsFakeRootEntry ? null : Storage.GetObsolete(KeyNotNull);

            if (IsFakeRootEntry)
            {
              DisplayName = "Fake Root Entry";
            }
            else if (myFactory.IsHierarchical.Value)
            {
              string name = KeyNotNull.Trim(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator);
              int index = name.LastIndexOf(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator);
              if (index >= 0)
                name = name.Substring(index + 1);
              DisplayName = name;
            }
            else
            {
              DisplayName = KeyNotNull;
            }
          };

        ContentChanged.Advise(EternalLifetime.Instance, () =>
        {
          FUpdateProps();

          // Only a child list that is still referenced is updated, with an empty list where no
          // children are computed. Because GetOrCreate returns cached instances, unchanged keys
          // give the same entry objects in the fresh list.
          ListEvents<StorageViewEntry> list = myMruChildren != null ? myMruChildren.Target : null;
          if (list != null)
            SettingsSchemaView.SchemaTreeNode.UpdateLiveList(list, EnumCurrentChildren() ?? new List<StorageViewEntry>());
        });

        // First run, right after construction, fills DisplayName and re-reads Value.
        FUpdateProps();
      }

      /// <remarks>Can be <c>null</c> for a fake root node, <see cref="IsFakeRootEntry"/>.</remarks>
      [CanBeNull]
      public string Key
      {
        get { return (string)GetValue(KeyProperty); }
        set { SetValue(KeyProperty, value); }
      }

      /// <remarks>In contrast to <see cref="Key"/>, this is a shortcut for subclasses that actually need a non-<c>null</c> key.</remarks>
      [NotNull]
      public string KeyNotNull { get { if (Key == null) throw new InvalidOperationException("This is a fake root node, it does not have a valid key.");
      return Key; } }
      public string DisplayName
      {
        get { return (string)GetValue(DisplayNameProperty); }
        set { SetValue(DisplayNameProperty, value); }
      }
      public Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId? Type
      {
        get { return (Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId?)GetValue(TypeProperty); }
        set { SetValue(TypeProperty, value); }
      }
      public object Value
      {
        get { return GetValue(ValueProperty); }
        set { SetValue(ValueProperty, value); }
      }
      /// <summary>
      /// The root is recognised only by its null key; every entry made by GetOrCreate has a
      /// non-null key.
      /// </summary>
      public bool IsFakeRootEntry
      {
        get
        {
          return Key == null;
        }
      }

      /// <summary>
      /// Computes child entries from the storage's key list, or null. Hierarchical view: keys under
      /// Key plus separator (all keys for the root) split into direct children, whose rest has no
      /// separator, and deeper keys, which contribute a synthetic key of this key plus their first
      /// segment unless a direct child already has that name. Flat view: the root lists every key,
      /// a key without an inner separator gets an empty list, any other key gets null. Keys are
      /// sorted and mapped through GetOrCreate.
      /// </summary>
      [CanBeNull]
      private IList<StorageViewEntry> EnumCurrentChildren()
      {
        IEnumerable<string> keys;
        if (myFactory.IsHierarchical.Value)
        {
          var entries = myFactory.Storage.EnumKeysObsolete(Key != null ? (Key + Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator) : "")
            .SelectNotNull(enumedkey =>
              {
                // Both ends are trimmed before comparing, so the entry's own key, if enumerated,
                // is dropped.
                enumedkey = enumedkey.Trim(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator);
                if (enumedkey == Key)
                  return null;
                // Under Key a, stored key a, separator, x gives rest x without a separator, a
                // direct child named x; a, separator, y, separator, z gives a deeper entry with
                // local name y.
                string restName = enumedkey.Substring(Key != null ? Key.Length : 0).Trim(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator); // "" or local name if Key==null;
                if (restName.IsEmpty())
                  return new { key = enumedkey, isDirectChild = false, localName = "" };
                int index = restName.IndexOf(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator);
                return new { key = enumedkey, isDirectChild = index < 0, localName = index >= 0 ? restName.Substring(0, index) : restName };
              })
            .ToList();

          IEnumerable<string> directChildren = entries.Where(data => data.isDirectChild).Select(data => data.key);
          var hashDirectChildrenLocalNames = EnumerableExJet.ToHashSet(entries.Where(data => data.isDirectChild).Select(data => data.localName));

          // Synthetic keys start with Key without trailing separators plus one separator, or with
          // nothing at the root.
          string sBaseKeyForFakeChildren = (Key ?? "").TrimEnd(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator);
          if (!sBaseKeyForFakeChildren.IsEmpty())
            sBaseKeyForFakeChildren += Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator;
          
          // Deeper keys y, separator, z and y, separator, w under a both yield a, separator, y,
          // and Distinct keeps one; if that key is itself stored, it is already a direct child and
          // both deeper entries are dropped here.
          IEnumerable<string> realChildrenPrefixOnly = entries
            .Where(data => !data.isDirectChild)
            .Where(data => !hashDirectChildrenLocalNames.Contains(data.localName)) // refuse real children that has been already added during direct children enumeration above
            .Select(data => sBaseKeyForFakeChildren + data.localName);

          // Sorting makes child order independent of the storage's enumeration order.
          keys = directChildren.Concat(realChildrenPrefixOnly).Distinct().OrderBy();
        }
        else if (IsFakeRootEntry)
        {
          keys = Application.Settings.Storage.ISettingsStorageEx_Obsolete.EnumKeysObsolete(myFactory.Storage, "").OrderBy();
        }
        else if (!Key.Trim(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator).Contains(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator))
        {
          // it's a leaf (the Key is not a hierarchical name) in a flat view
          keys = EmptyList<string>.InstanceList;
        }
        else
        {
          keys = null;
        }

        return keys == null
          ? null
          : keys.Select(subkey => myFactory.GetOrCreate(subkey)).ToList();
      }

      /// <summary>
      /// Returns the weakly cached list while it is alive, otherwise enumerates again and caches
      /// the new list; a null enumeration is returned as null and not cached, so it is recomputed
      /// on every access.
      /// </summary>
      [CanBeNull]
      public ListEvents<StorageViewEntry> Children
      {
        get
        {
          ListEvents<StorageViewEntry> ret = myMruChildren != null ? myMruChildren.Target : null;
          if (ret == null)
          {
            var data = EnumCurrentChildren();
            if (data != null)
            {
              ret = new ListEvents<StorageViewEntry>("StorageViewEntryChildren", data, false);
              myMruChildren = new JetBrains.Util.WeakReference<ListEvents<StorageViewEntry>>(ret);
            }
          }
          return ret;
        }
      }

      /// <summary>
      /// Registered as dependency properties so the tree's column bindings and the internal Type
      /// binding can observe them.
      /// </summary>
      public static readonly System.Windows.DependencyProperty KeyProperty =
          System.Windows.DependencyProperty.Register("Key",
                typeof(string),
                typeof(StorageViewEntry));
      public static readonly System.Windows.DependencyProperty DisplayNameProperty =
          System.Windows.DependencyProperty.Register("DisplayName",
                typeof(string),
                typeof(StorageViewEntry),
                new System.Windows.PropertyMetadata(null));
      public static readonly System.Windows.DependencyProperty TypeProperty =
          System.Windows.DependencyProperty.Register("Type",
                typeof(Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId?),
                typeof(StorageViewEntry));
      public static readonly System.Windows.DependencyProperty ValueProperty =
          System.Windows.DependencyProperty.Register("Value",
                typeof(object),
                typeof(StorageViewEntry));
    }

    /// <summary>
    /// Creates and caches one entry per key, owns the hidden root, and turns storage change
    /// notifications into ContentChanged on the affected entries.
    /// </summary>
    public class StorageViewEntryFactory
    {
      /// <summary>
      /// Drives hierarchical versus flat layout for every entry of this factory.
      /// </summary>
      [NotNull]
      public readonly IProperty<bool> IsHierarchical;

      /// <summary>
      /// Maps keys to entries held weakly, so unused entries can be collected and GetOrCreate
      /// builds a new one for a collected key. Disposed when the lifetime ends.
      /// </summary>
      private readonly StrongToWeakDictionary<string, StorageViewEntry> myCacheEntries;

      public readonly ISettingsStorage Storage;
      /// <summary>
      /// Hidden root with a null key; it is not in the cache, so FireContentChanged adds it
      /// explicitly for full refreshes.
      /// </summary>
      private readonly StorageViewEntry myFakeRootEntry;

      public StorageViewEntryFactory([NotNull] Lifetime lifetime, [NotNull] ISettingsStorage storage, [NotNull] IThreading threading)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (storage == null) throw new ArgumentNullException("storage");
        if (threading == null) throw new ArgumentNullException("threading");

        this.Storage = storage;
        // Starts hierarchical; Create then makes it follow the caller's property.
        this.IsHierarchical = new Property<bool>(lifetime, "IsHierarchical", true);
        this.myCacheEntries = new StrongToWeakDictionary<string, StorageViewEntry>();
        lifetime.AddDispose(myCacheEntries);
        this.myFakeRootEntry = new StorageViewEntry(null, this);
        // Children is computed and weakly cached on first access; touching it here builds the root
        // list before change tracking starts.
        var x = myFakeRootEntry.Children;// create lazily evaluated field now
        if (x == null)
          throw new InvalidOperationException("The fake root item is expected to have children.");
        Init_ContentChanged(lifetime, threading);
      }

      /// <summary>
      /// Tracks pending changes as the common prefix of all changed keys: null means nothing
      /// pending, an empty string means refresh everything. Each change of that prefix feeds a
      /// grouping event with a three-second delay; when it fires, the prefix is taken, cleared and
      /// turned into ContentChanged on the entries it covers.
      /// </summary>
      private void Init_ContentChanged(Lifetime lifetime, IThreading threading)
      {
        IProperty<string> sCommonChangedPrefix = new Property<string>(lifetime, "CommonChangedPrefix", null);

        // aggregate flood by a small latency
        GroupingEvent aggregatedChanges = threading.GroupingEvents[Rgc.Invariant].CreateEvent(
          lifetime, "StorageViewContentChanged", TimeSpan.FromSeconds(3), null);
        // Every update of the prefix counts as incoming traffic for the grouping event.
        sCommonChangedPrefix.Change.FlowInto(lifetime, aggregatedChanges.IncomingDontProlongate);

        // Switching layout requests a full refresh, since every DisplayName and child list depends
        // on it.
        IsHierarchical.Change.Advise_HasNew(lifetime, () => sCommonChangedPrefix.Value = "");

        // Shrinks the pending prefix to what all keys changed since the last flush share. With
        // pending prefix abc, a changed key abd leaves ab; with nothing pending, the first key
        // becomes the prefix itself. Once empty, it stays empty until the flush.
        Storage.AdviseChange(lifetime, args =>
          {
            foreach (string key in args.Keys.Select(k => k.RenderToStringSlow(true)))
            {
              string prefix = sCommonChangedPrefix.Value;
              if (prefix == null)
              {
                sCommonChangedPrefix.Value = key;
                continue;
              }

              // Counts matching leading characters up to the shorter of the two lengths.
              int maxsubstr = Math.Min(prefix.Length, key.Length), i = 0;
              while (i < maxsubstr && prefix[i] == key[i])
                ++i;
              sCommonChangedPrefix.Value = prefix.Substring(0, i);
            }
          });

        // Takes and clears the pending prefix first, so changes arriving during the refresh start
        // a new group.
        aggregatedChanges.Outgoing.Advise(lifetime, () =>
        {
          string prefix = sCommonChangedPrefix.Value;
          sCommonChangedPrefix.Value = null;
          if (prefix == null)
            return;

          // In the hierarchical view the prefix is cut short before its last separator, widening
          // the set of cached keys that start with it, so entries above the changed segment, whose
          // child lists may change, are refreshed too.
          if (IsHierarchical.Value)
          {
            // remove last segment as a precised rest part
            prefix = prefix.TrimEnd(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator);
            int j = prefix.LastIndexOf(Application.Settings.Store.Implementation.StoreToStorageTranslation.PathComposition.KeyPathSeparator);
            if (j >= 0)
              prefix = prefix.Substring(0, j - 1);

            FireContentChanged(prefix);
          }
          else
          {
            // The flat view always refreshes the root, because added or removed keys change its
            // one-level list.
            myFakeRootEntry.ContentChanged.Fire();
            FireContentChanged(prefix);
          }
        });
        // Starts one grouping round at once; if no change has arrived by the time it fires, the
        // flush finds null and returns.
        aggregatedChanges.FireIncoming();
      }

      /// <param name="prefix">
      /// "" for all roots is changed;
      /// non empty for a subtree is changed</param>
      private void FireContentChanged([NotNull] string prefix)
      {
        if (prefix == null)
        {
          throw new ArgumentNullException("prefix");
        }
        // "" is an empty string that will broadcast the whole change
        List<StorageViewEntry> iterateCopy =
          (prefix.IsEmpty()
            ? myCacheEntries.Values.Concat(myFakeRootEntry)
            : myCacheEntries.Values.Where(entry => entry.Key != null && entry.Key.StartsWith(prefix)))
            .ToList();

        // Targets are copied to a list first, because the handlers enumerate children through
        // GetOrCreate, which can add to the cache while it would otherwise still be iterated. A
        // non-empty prefix matches cached keys by StartsWith, and the root only joins for an empty
        // prefix.
        foreach (StorageViewEntry item in iterateCopy)
          item.ContentChanged.Fire();
      }

      [NotNull]
      public ListEvents<StorageViewEntry> RootItems
      {
        get
        {
          // Both layouts give the root a list, never null.
          return myFakeRootEntry.Children;
        }
      }

      /// <summary>
      /// Returns the cached entry for key or builds one, which reads the key's value from storage
      /// at once. Reusing instances keeps tree items the same objects across refreshes for
      /// unchanged keys.
      /// </summary>
      [NotNull]
      public StorageViewEntry GetOrCreate([NotNull] string key)
      {
        if (key == null) throw new ArgumentNullException("key");

        StorageViewEntry ret;
        if(!this.myCacheEntries.TryGetValue(key, out ret))
          this.myCacheEntries[key] = ret = new StorageViewEntry(key, this);
        return
          ret;
      }
    }

    /// <summary>
    /// Shell component that registers, for the lifetime it is built with, a rule deriving storage
    /// entries from the tree selection.
    /// </summary>
    [ShellComponent]
    public class DataConstants
    {
      public DataConstants(Lifetime lifetime, DataContexts contexts)
      {
        // Returns the selected StorageViewEntry items as storage/key pairs, skipping other
        // selected objects; null when nothing is selected or no selected item is a storage entry.
        contexts.RegisterDataRule<IList<StorageEntry>>(lifetime, "SettingsStorageEntriesFromTreeNodes", SettingsStorageEntries, (IDataContext context) =>
          {
            IList<object> selectedobjs = context.GetData(TreeListViewWithDataContext.DataConstants.SelectedItems) as IList<object>;
            if (selectedobjs == null || selectedobjs.IsEmpty())
              return null;

            var formatters = selectedobjs.OfType<StorageViewEntry>().ToList();
            if (formatters.IsEmpty())
              return null;

            return formatters.Select(ve => new StorageEntry(ve.Storage, ve.Key)).ToList();
          });
      }

      /// <summary>
      /// Filled by the rule above from the selected tree items.
      /// </summary>
      public static readonly DataConstant<IList<StorageEntry>> SettingsStorageEntries = new DataConstant<IList<StorageEntry>>("SettingsStorageEntries");
      /// <summary>
      /// Supplied by the data rule in Create with the caller's live hierarchy property, which
      /// actions can read or set.
      /// </summary>
      public static readonly DataConstant<IProperty<bool>> IsViewHierarchical = new DataConstant<IProperty<bool>>("IsViewHierarchical");

      /// <summary>
      /// Storage plus key naming one stored value, independent of the tree entry it came from.
      /// </summary>
      public class StorageEntry
      {
        [NotNull]
        public readonly ISettingsStorage Storage;

        [NotNull]
        public readonly string Key;

        public StorageEntry([NotNull] ISettingsStorage storage, [NotNull] string key)
        {
          if (storage == null) throw new ArgumentNullException("storage");
          // An empty key is rejected too, with ArgumentNullException.
          if (key.IsEmpty()) throw new ArgumentNullException("key");

          Storage = storage;
          Key = key;
        }
      }
    }
  }
}
