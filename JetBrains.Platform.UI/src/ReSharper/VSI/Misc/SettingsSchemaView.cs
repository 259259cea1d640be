/*
 * Builds a WPF browser for a settings schema: a searchable tree of keys and entries with columns
 * for name, indexing, type, current value and description, beside a details pane for the selected
 * node. SchemaTreeNodeFactory creates and caches the nodes by schema object and the indices of
 * their enclosing indexed keys, so every path through the tree yields one shared node per
 * identity. When a store is given, a toolbar picks which context the store is bound to, and that
 * bound store is pushed into the factory. Each store change fires SettingsChanged on the affected
 * nodes, which then reload their values or refresh their live child lists. The nested node classes
 * differ in how they list children, what they put in Value and which icon brush they take from
 * shared, frozen drawings.
 */
namespace JetBrains.ReSharper.VSI.Misc
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Reflection;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Data;
  using System.Windows.Documents;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Media.TextFormatting;
  using System.Windows.Shapes;

  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.DataContext;
  using JetBrains.Application.Parts;
  using JetBrains.Application.Settings;
  using JetBrains.Application.Settings.Store.Implementation;
  using JetBrains.Application.Settings.Storage;
  using JetBrains.DataFlow;
  using JetBrains.Extension;
  using JetBrains.Threading;
  using JetBrains.UI.Avalon;
  using JetBrains.UI.Avalon.Controls;
  using JetBrains.UI.Avalon.TreeListView;
  using JetBrains.UI.Avalon.TreeListView.Contracts;
  using JetBrains.UI.Controls.Misc;
  using JetBrains.UI.Controls.TreeListView;
  using JetBrains.UI.Extensions;
  using JetBrains.UI.RichText;
  using JetBrains.Util;
  using JetBrains.Util.Special;
  using JetBrains.Util.dataStructures;

  using Brush = System.Windows.Media.Brush;
  using Color = System.Windows.Media.Color;
  using FontFamily = System.Windows.Media.FontFamily;
  using FontStyle = System.Drawing.FontStyle;
  using Pen = System.Windows.Media.Pen;
  using Point = System.Windows.Point;
  using StorageValueTypeId = JetBrains.Application.Settings.Storage.SettingsStorageHelpers.StorageValueTypeId;
  using TextStyle = JetBrains.UI.RichText.TextStyle;

  /// <summary>
  /// Static entry point plus the node model, column templates and icon drawing helpers used by the
  /// schema browser.
  /// </summary>
  public static class SettingsSchemaView
  {
    /// <summary>
    /// The store bindings the context toolbar offers: no store at all, the store bound to the empty
    /// data context, or the store bound to application-wide state.
    /// </summary>
    private enum DefaultContexts
    {
      SchemaOnly,
      Global,
      ApplicationWide
    }

    /// <summary>
    /// Composes the whole view. The context toolbar row is added first, then the splitter grid
    /// holding the tree and the details pane in the row that takes the remaining height.
    /// </summary>
    public static UIElement Create(Lifetime lifetime, ISettingsSchema schema, [CanBeNull] ISettingsStore settingsStore, IShellLocks locks)
    {
      var rootPanel = new Grid();
      var nodefactory = new SchemaTreeNodeFactory(lifetime, schema);

      // Without a store no toolbar is built, so the factory's store stays null and nodes show only
      // schema data with null values.
      if (settingsStore != null)
      {
        rootPanel.AddRowChild(null, Create_ContextSelectionPanel(lifetime, nodefactory, settingsStore, locks));
      }

      var mainPanel = new Grid();
      // Three columns give the tree three parts of the width, the 3px splitter, and one part to
      // the details pane.
      var mainPanel_cols = mainPanel.Cols("3*", "3px", "*");
      mainPanel_cols.Rows("*");

      var schemaTreeView = new TreeListViewWithDataContext
      {
        ItemsSource = nodefactory.RootNodes
      };
      // Adds the columns and the children binding that make the tree show SchemaTreeNode objects.
      SetSchemaNodesTreeStyle(schemaTreeView);

      var schemaTreePanel = new DockPanel();
      // The search box docks above the tree, so the tree fills the rest of the dock panel.
      schemaTreePanel.AddChild(new SearchTextBox { SearchBehavior = (sender, args) =>

        {
          // Empty text clears the filter. Otherwise a node matches when any of its non-null texts
          // (name, description, both type names, tip text, or the value's string form, with a null
          // value read as "") contains the search text as a substring, ignoring case. For example
          // "tab" would match a value "Tabs".
          schemaTreeView.FilterDescriptor = args.SearchText.IsEmpty()
            ? null
            : new DelegateFilterDescriptor<SchemaTreeNode>(
                item => new[]
                {
                  item.LocalName,
                  item.Description, item.Types.MappingKeyType,
                  item.Types.ValueType,
                  item.Types.TipText.Text,
                  (item.Value.Value ?? "").ToString()
                }
                .WhereNotNull()
                .Any(s => s.IndexOf(args.SearchText, StringComparison.OrdinalIgnoreCase) >= 0));
        } }.Dock(Dock.Top));
      schemaTreePanel.AddChild(schemaTreeView);

      mainPanel.AddChild(schemaTreePanel.InGrid(0, 0));
      mainPanel.AddChild(new GridSplitter { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch }.InGrid(1, 0));
      // The details pane follows the tree's selected item, so changing the selection rebuilds the
      // pane's document.
      mainPanel.AddChild(Create_InfoPanel(lifetime, schemaTreeView.SelectedItem).InGrid(2, 0));

      rootPanel.AddRowChild("*", mainPanel);
      return rootPanel;
    }

    /// <summary>
    /// Builds the toolbar that switches which context the factory's store is bound to. Switching
    /// runs through a property whose per-value lifetime sets the factory's store and clears it
    /// again when the value is replaced.
    /// </summary>
    private static UIElement Create_ContextSelectionPanel(Lifetime lifetime, SchemaTreeNodeFactory nodefactory, ISettingsStore settingsStore, IShellLocks locks)
    {
      // Starts on Global, so a store given to Create is bound to the empty data context as soon as
      // the panel is built.
      var CurrentContext = new Property<DefaultContexts>(lifetime, "CurrentContext", DefaultContexts.Global);
      // ForEachValue hands the handler a lifetime that lasts only while this value is current.
      // Binding is done under the shell read lock.
      CurrentContext.ForEachValue(lifetime, (lifeCtx, ctx) => locks.ExecuteWithReadLock(
        () =>
          {
            IContextBoundSettingsStore contextbound;
            switch (ctx)
            {
            case DefaultContexts.SchemaOnly:
              contextbound = null;
              break;
            case DefaultContexts.Global:
              contextbound = settingsStore.BindToContext(settingsStore.DataContexts.Empty);
              break;
            case DefaultContexts.ApplicationWide:
              // The application-wide state is created with the panel's lifetime, not the per-value
              // one.
              contextbound = settingsStore.BindToContext((ldcs, dcs) => dcs.CreateOnApplicationWideState(lifetime, null), true);
              break;
            default:
              throw new ArgumentOutOfRangeException("ctx");
            }

            // The bracket assigns the bound store now and resets it to null when this value's
            // lifetime ends. Each assignment fires SettingsChanged on all cached nodes, so a
            // switch refreshes the tree twice: once empty, once with the new store.
            lifeCtx.AddBracket(
              () => nodefactory.SettingsStore = contextbound,
              () => nodefactory.SettingsStore = null);
          }));

      // One routed command serves every button; the button's CommandParameter carries the chosen
      // context.
      var cmdSetContext = new RoutedUICommand("SetContext", "SetContext", typeof(DashboardView));
      ExecutedRoutedEventHandler cbExec = (sender, args) =>
        {
          if (args.Parameter is DefaultContexts)
          {
            args.Handled = true;
            // The change is run or queued through the shell locks rather than applied inside the
            // WPF command handler. Parameters that are not DefaultContexts are left unhandled.
            locks.ExecuteOrQueue("SetContext", () => CurrentContext.Value = (DefaultContexts)args.Parameter);
          }
        };
      CanExecuteRoutedEventHandler cbCanExec = (sender, args) =>
        {
          if (args.Parameter is DefaultContexts)
          {
            args.Handled = true;
            args.CanExecute = true;
          }
        };
      var cb = new CommandBinding(cmdSetContext, cbExec, cbCanExec);
      var toolbar = new ToolBar { Header = "Context" };
      // The binding sits on the toolbar, so commands routed up from its buttons reach these
      // handlers.
      toolbar.CommandBindings.Add(cb);

      // One button per enum value, labelled with the value's name: SchemaOnly, Global,
      // ApplicationWide.
      EnumEx
        .GetValues<DefaultContexts>()
        .Select(ctx => new Button { Content = ctx.ToString(), Command = cmdSetContext, CommandParameter = ctx})
        .ForEach(btn => toolbar.Items.Add(btn));

      return new ToolBarTray { ToolBars = { toolbar } };
    }

    /// <summary>
    /// Builds the read-only details pane. Each selection change produces a fresh FlowDocument that
    /// flows into a scroll viewer.
    /// </summary>
    private static UIElement Create_InfoPanel(Lifetime lifetime, IProperty<object> singleSelectedItem)
    {
      IProperty<FlowDocument> document = new Property<FlowDocument>(lifetime, "PreviewDocument");
      // Each newly assigned non-null document gets the system font before it is shown.
      document.Change.Advise_NewNotNull(lifetime, args => args.New.SetSystemFont());

      // The per-selection lifetime is passed to RenderDetails, so anything a node attaches to its
      // details ends when the selection moves on.
      singleSelectedItem.ForEachValue(lifetime, (lifeItem, oItem) =>
        {
          var node = oItem as SchemaTreeNode;
          document.Value = new FlowDocument { TextAlignment = TextAlignment.Left }.With(doc =>
            {
              if (node != null)
              {
                node.RenderDetails(lifeItem, doc);
                return;
              }
              doc.AddPara().Append("Select an item to see its details.", FontStyles.Italic);
            });
        });

      var viewer = new FlowDocumentScrollViewer
      {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
      };
      // Keeps the viewer's Document dependency property in step with the document property for the
      // pane's lifetime.
      DependencyPropertyWrapper.FlowInto(document, lifetime, viewer, FlowDocumentScrollViewer.DocumentProperty);

      return new Border { Background = System.Windows.SystemColors.ControlBrush, Child = viewer };
    }

    /// <summary>
    /// Creates and caches tree nodes, holds the currently bound store, and notifies nodes when that
    /// store changes.
    /// </summary>
    public class SchemaTreeNodeFactory
    {
      private readonly ISettingsSchema mySchema;
      /// <summary>
      /// Maps a node's identity plus enclosing key indices to the node. Repeated GetOrCreate calls
      /// therefore return the same object, which keeps live child lists and selection stable across
      /// refreshes.
      /// </summary>
      private readonly StrongToWeakDictionary<NodeCacheIdentity, SchemaTreeNode> myMapCreatedObjects;

      /// <summary>
      /// Null means no store is bound; nodes then show null values, and indexed roots list no real
      /// instances.
      /// </summary>
      private IContextBoundSettingsStore mySettingsStore;

      /// <summary>
      /// When a schema has indexed keys with no respective indexed instances, a dummy instance is added
      /// if there are no allocated real instances in the store.
      /// </summary>
      public bool IsAddingFakeIndexedKeyInstanceWhenNoRealOnes = true;

      /// <summary>
      /// Setting the store, including to null, fires SettingsChanged on every cached node, since
      /// every storage key starts with the empty prefix.
      /// </summary>
      [CanBeNull]
      public IContextBoundSettingsStore SettingsStore
      {
        get { return mySettingsStore; }
        set
        {
          mySettingsStore = value;
          FireSettingsChanged("");
        }
      }

      /// <summary>
      /// Fires SettingsChanged on each cached node whose storage key begins with the prefix; an
      /// empty prefix reaches all of them.
      /// </summary>
      private void FireSettingsChanged([NotNull] string sPrefix)
      {
        if (sPrefix == null) throw new ArgumentNullException("sPrefix");

        // The values are copied to a list first. Handlers refresh child lists through GetOrCreate,
        // which can add new nodes to the map while it is being walked.
        foreach (var node in myMapCreatedObjects.Values.ToList())
        {
          if (node.SettingsStorageKey.StartsWith(sPrefix))
          {
            node.SettingsChanged.Fire();
          }
        }
      }

      /// <summary>
      /// Must run before any node is created. The root nodes are built here through GetOrCreate,
      /// which already reads the cache field.
      /// </summary>
      public SchemaTreeNodeFactory(Lifetime lifetime, ISettingsSchema schema)
      {
        mySchema = schema;
        myMapCreatedObjects = new StrongToWeakDictionary<NodeCacheIdentity, SchemaTreeNode>();
        // The cache is disposed together with the view's lifetime.
        lifetime.AddDispose(myMapCreatedObjects);

        // Root keys have no enclosing indices, so their cache path is null. Indexed roots become
        // SchemaTreeKeyIndexedRoot, others SchemaTreeKeyNonIndexed.
        myRootNodes = schema.RootKeys.Select(key => GetOrCreate(key, null, SchemaTreeKey.CreateKeyOuterNode)).ToList();
      }

      private readonly List<SchemaTreeNode> myRootNodes;
      public List<SchemaTreeNode> RootNodes { [DebuggerStepThrough]get { return myRootNodes; } }

      /// <summary>
      /// Returns the cached node for the identity and path, or calls the factory delegate with the
      /// same identity and path and stores the result. Callers choose identities that keep node
      /// kinds apart, for example a Pair of entry and index combined with the node's type.
      /// </summary>
      public SchemaTreeNode GetOrCreate<T>([NotNull] T identity, [CanBeNull] IDictionary<SettingsKey, object> path, [NotNull] Func<T, SchemaTreeNodeFactory, IDictionary<SettingsKey, object>, SchemaTreeNode> FCreateIfMissing)
      {
        if (FCreateIfMissing == null) throw new ArgumentNullException("FCreateIfMissing");
        if (identity == null) throw new ArgumentNullException("identity");
        var cacheId = new NodeCacheIdentity(identity, path);
        SchemaTreeNode node;
        // Creation happens only on a miss; a second call with an equal identity and equal path
        // contents returns the first node.
        if (!myMapCreatedObjects.TryGetValue(cacheId, out node))
          myMapCreatedObjects[cacheId] = node = FCreateIfMissing(identity, this, path);
        return node;
      }

      /// <summary>
      /// Cache key built from a schema object and an optional map of indexed key to index. Paths
      /// are compared by content, so separately built dictionaries holding the same pairs address
      /// the same node.
      /// </summary>
      private class NodeCacheIdentity
      {
        [NotNull] private readonly object myOrigin;
        [CanBeNull] private readonly IDictionary<SettingsKey, object> myPath;

        public NodeCacheIdentity([NotNull] object origin, IDictionary<SettingsKey, object> path)
        {
          if (origin == null) throw new ArgumentNullException("origin");
          myPath = path;
          myOrigin = origin;
        }

        /// <summary>
        /// Origins are compared with Equals. A null path equals only a null path. Non-null paths
        /// must have the same count, and every key of this path must be present in the other with
        /// an equal value.
        /// </summary>
        public bool Equals(NodeCacheIdentity other)
        {
          if (ReferenceEquals(null, other)) return false;
          if (ReferenceEquals(this, other)) return true;
          if (!Equals(other.myOrigin, myOrigin)) return false;
          if (myPath == null)
          {
            if (other.myPath != null) return false;
          }
          else
          {
            if (other.myPath == null)
              return false;
            // With equal counts, finding every key of this path in the other is enough to prove
            // the two maps hold the same keys.
            if (myPath.Count != other.myPath.Count)
              return false;
            foreach (var pair in myPath)
            {
              object value;
              if (!other.myPath.TryGetValue(pair.Key, out value) || !Equals(pair.Value, value))
                return false;
            }
          }
          return true;
        }

        public override bool Equals(object obj)
        {
          if (ReferenceEquals(null, obj)) return false;
          if (ReferenceEquals(this, obj)) return true;
          if (obj.GetType() != typeof(NodeCacheIdentity)) return false;
          return Equals((NodeCacheIdentity)obj);
        }

        /// <summary>
        /// Starts from the origin's hash and mixes in each key and value with the factor 397. For a
        /// null path the hash is just the origin's hash.
        /// </summary>
        public override int GetHashCode()
        {
          unchecked
          {
            int hash = myOrigin.GetHashCode();
            if (myPath != null)
              foreach (var pair in myPath)
              {
                hash = (hash * 397) ^ pair.Key.GetHashCode();
                hash = (hash * 397) ^ pair.Value.GetHashCode();
              }

            return hash;
          }
        }
      }
    }

    /// <summary>
    /// Base of every tree row. It carries the factory, the indices of enclosing indexed keys, a
    /// value property, and a signal that the factory fires when the store changes.
    /// </summary>
    public abstract class SchemaTreeNode
    {
      protected readonly SchemaTreeNodeFactory myFactory;
      /// <summary>
      /// Maps each enclosing indexed key to its index; Missing.Value marks a sample instance that
      /// has no real index. Null for nodes with no indexed ancestors.
      /// </summary>
      protected readonly IDictionary<SettingsKey, object> myParentKeyIndices;

      protected SchemaTreeNode([NotNull] SchemaTreeNodeFactory factory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
      {
        if (factory == null) throw new ArgumentNullException("factory");
        myFactory = factory;
        myParentKeyIndices = parentKeyIndices;
      }

      [NotNull]
      public abstract IList<SchemaTreeNode> Children { get; }

      /// <summary>
      /// True when any enclosing index is the Missing.Value placeholder, meaning the node lies
      /// under a sample instance and has no real storage location.
      /// </summary>
      public virtual bool IsSchemaOnlyInstance
      {
        get { return myParentKeyIndices != null && myParentKeyIndices.Values.Contains(Missing.Value); }
      }

      /// <summary>
      /// Shown in the Value column and searched by the filter. Subclasses fill it with a stored
      /// value, an index object, or leave it null.
      /// </summary>
      private readonly IProperty<object> myValue = new Property<object>(EternalLifetime.Instance, "NodeValue");
      public IProperty<object> Value { [DebuggerStepThrough] get { return myValue; } }

      public abstract string LocalName { get; }
      public abstract Brush IconBrush { get; }
      public abstract RichText IconTooltip { get; }
      public abstract bool IsIndexed { get; }
      public abstract string Description { get; }
      public abstract ValueTypes Types { get; }
      /// <summary>
      /// The node's relative path in physical storage. The factory also matches it against the
      /// prefix when firing SettingsChanged.
      /// </summary>
      public abstract string SettingsStorageKey { get; }

      /// <summary>
      /// Type names shown in the Type column. The column template is picked by which of
      /// MappingKeyType and ValueType are non-null.
      /// </summary>
      public class ValueTypes
      {
        [CanBeNull] private readonly string myMappingKeyType;
        [CanBeNull] private readonly string myValueType;
        private readonly RichText myTipText;

        public ValueTypes([CanBeNull] string mappingKeyType, [CanBeNull] string valueType, [NotNull] RichText tiptext)
        {
          if (tiptext == null) throw new ArgumentNullException("tiptext");
          myMappingKeyType = mappingKeyType;
          myValueType = valueType;
          myTipText = tiptext;
        }

        [CanBeNull]
        public string MappingKeyType { [DebuggerStepThrough] get { return myMappingKeyType; } }
        [CanBeNull]
        public string ValueType { [DebuggerStepThrough] get { return myValueType; } }

        [NotNull]
        public RichText TipText { [DebuggerStepThrough] get { return myTipText; } }
      }

      /// <summary>
      /// Fired by the factory when the bound store changes. Value nodes reload their value; indexed
      /// roots refresh their live child lists.
      /// </summary>
      public readonly ISimpleSignal SettingsChanged = new SimpleSignal(EternalLifetime.Instance, "SettingsChanged");

      public abstract void RenderDetails(
        [NotNull] Lifetime lifetime,
        FlowDocument doc);

      /// <summary>
      /// Renders a type as namespace part, bold local name, and assembly name. The full name is
      /// split at the last occurrence of the local name.
      /// </summary>
      [NotNull]
      protected Span RenderType([NotNull] PartCatalogueType type)
      {
        if (type == null) throw new ArgumentNullException("type");
        var res = new Span().SetEditorFontC();
        var fname = type.FullName;
        var sname = type.LocalName;
        // Example: FullName "A.B.Foo" with LocalName "Foo" gives idx 4, so "A.B." is drawn navy
        // and "Foo" bold teal. An index of 0 or -1 puts the whole full name in the bold part.
        var idx = fname.LastIndexOf(sname, StringComparison.OrdinalIgnoreCase);
        if (idx > 0)
        {
          sname = fname.Substring(idx);
          fname = fname.Substring(0, idx);
        }
        else
        {
          sname = fname;
          fname = "";
        }

        res
          .Append(fname, foreground: System.Windows.Media.Brushes.Navy)
          .Append(sname, fontWeight: FontWeights.Bold, foreground: System.Windows.Media.Brushes.Teal)
          .Append(", ")
          .Append(type.Assembly.AssemblyName.Name, foreground: System.Windows.Media.Brushes.Purple);
        return res;
      }

      /// <summary>
      /// Edits the live list in place to match the current items instead of replacing it, so a
      /// bound tree sees only inserts and removals. Example: live [A,B,C], current [C,A,D]: removal
      /// leaves [A,C], inserts give [C,A,D,C], trimming gives [C,A,D].
      /// </summary>
      public static void UpdateLiveList<TItem>([NotNull] ListEvents<TItem> livelist, [NotNull] IList<TItem> currentitems)
      {
        if (livelist == null) throw new ArgumentNullException("livelist");
        if (currentitems == null) throw new ArgumentNullException("currentitems");

        var newhashset = EnumerableExJet.ToHashSet(currentitems);
        // Walking backwards keeps the remaining indices valid while items are removed.
        for (var i = livelist.Count - 1; i >= 0; i--)
          if (!newhashset.Contains(livelist[i]))
            livelist.RemoveAt(i);

        // After removal every live item is also in currentitems, so a longer live list means the
        // current items hold fewer distinct entries than the live list.
        if (livelist.Count > currentitems.Count)
          throw new InvalidOperationException(string.Format("After we removed all of the gones, the old list must not be larger than the new one."));

        // Each position that differs gets the wanted item inserted. Displaced items are pushed
        // right and later cut off by the trimming loop.
        for (var i = 0; i < currentitems.Count; i++)
        {
          if (i >= livelist.Count || !Equals(livelist[i], currentitems[i]))
          {
            livelist.Insert(i, currentitems[i]);
          }
        }
        // Drops the leftover tail items that were pushed past the end by the inserts.
        while (livelist.Count > currentitems.Count)
        {
          livelist.RemoveAt(livelist.Count - 1);
        }
      }
    }

    /// <summary>
    /// Base for nodes backed by a settings key. Child subkeys and entries share the same enclosing
    /// indices. For an indexed key, its own Missing.Value placeholder is added to the path.
    /// </summary>
    public abstract class SchemaTreeKey : SchemaTreeNode
    {
      protected readonly SettingsKey myKey;

      public SchemaTreeKey([NotNull] SettingsKey key, SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(nodeFactory, SchemaTreeKey_AddMissingSelfKeyIfIndexed(key, parentKeyIndices))
      {
        if (key == null) throw new ArgumentNullException("key");
        myKey = key;
      }

      /// <summary>
      /// For an indexed key with no index yet in the path, returns a copy with key→Missing.Value.
      /// Non-indexed keys and paths that already hold the key are returned unchanged.
      /// </summary>
      private static IDictionary<SettingsKey, object> SchemaTreeKey_AddMissingSelfKeyIfIndexed(SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
      {
        if (!key.IsIndexed) return parentKeyIndices;
        if (parentKeyIndices != null && parentKeyIndices.ContainsKey(key))
          return parentKeyIndices;
        return SetDictionaryItemCow(parentKeyIndices, key, Missing.Value);
      }

      /// <summary>
      /// Picks the node for a key reached from its parent: an indexed root for SettingsIndexedKey,
      /// otherwise a plain key node.
      /// </summary>
      [NotNull]
      public static SchemaTreeKey CreateKeyOuterNode([NotNull] SettingsKey key, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
      {
        var indexedKey = key as SettingsIndexedKey;
        if (indexedKey == null)
          return new SchemaTreeKeyNonIndexed(key, nodeFactory, parentKeyIndices);
        return new SchemaTreeKeyIndexedRoot(indexedKey, nodeFactory, parentKeyIndices);
      }

      /// <summary>
      /// Builds the node for one instance of an indexed key. Its path maps the key to the index;
      /// the Missing.Value object, compared by reference, selects the sample-schema node.
      /// </summary>
      [NotNull]
      public static SchemaTreeKey CreateKeyInnerNode([NotNull] SettingsIndexedKey key, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices, [NotNull] Object index)
      {
        if (index == null) throw new ArgumentNullException("index");
        if (!key.IsIndexed) throw new ArgumentException("Only indexed keys might have inner nodes.", "key");
        var newKeyIndices = SetDictionaryItemCow(parentKeyIndices, key, index);
        // Every other index object becomes a real instance, whose constructor checks that the
        // index is set.
        if (index == Missing.Value)
          return new SchemaTreeKeyIndexedInstanceSchemaOnly(key, nodeFactory, newKeyIndices);
        return new SchemaTreeKeyIndexedInstanceReal(key, nodeFactory, newKeyIndices);
      }

      /// <summary>
      /// Weak reference to the last child list handed out. While the tree holds that list, later
      /// calls return the same instance.
      /// </summary>
      [CanBeNull]
      private JetBrains.Util.WeakReference<ListEvents<SchemaTreeNode>> myLastReturnedSubkeysAndEntriesChildren;

      /// <summary>
      /// Subkeys come first, then entries, all through the factory with this node's path, so
      /// indices flow down unchanged to children.
      /// </summary>
      [NotNull]
      private IEnumerable<SchemaTreeNode> EnumSubkeysAndEntriesChildren()
      {
        var subkey_nodes = myKey.Children.Select(ch => myFactory.GetOrCreate(ch, myParentKeyIndices, CreateKeyOuterNode));
        var entry_nodes = myKey.Entries.Select(en => myFactory.GetOrCreate(en, myParentKeyIndices, SchemaTreeEntry.CreateEntryOuterNode));
        return subkey_nodes.Concat(entry_nodes);
      }

      /// <summary>
      /// Returns the cached child list, or builds a new one from the schema if none was made yet or
      /// the weak reference has lost its target. These lists are not refreshed on store changes.
      /// </summary>
      [NotNull]
      protected IList<SchemaTreeNode> GetSubkeysAndEntriesChildrenList()
      {
        var res = myLastReturnedSubkeysAndEntriesChildren == null
          ? null
          : myLastReturnedSubkeysAndEntriesChildren.Target;

        if (res == null)
        {
          res = new ListEvents<SchemaTreeNode>(EternalLifetime.Instance, "KeyChildren", EnumSubkeysAndEntriesChildren().ToList(), false);
          myLastReturnedSubkeysAndEntriesChildren = new JetBrains.Util.WeakReference<ListEvents<SchemaTreeNode>>(res);
        }

        return res;
      }

      public override string SettingsStorageKey
      {
        get
        {
          return StoreToStorageTranslation.SettingsKey_To_StorageKey(myKey, myParentKeyIndices, Logger.Interface);
        }
      }

      /// <summary>
      /// Shared folder outline, frozen so the one static drawing can be reused by every icon brush.
      /// </summary>
      protected static readonly Drawing myDrawFolder = new GeometryDrawing(
        System.Windows.Media.Brushes.Yellow,
        new Pen(System.Windows.Media.Brushes.Black, 1),
        new PathGeometry(PathFigureCollection.Parse("M 0,3 L 3,0 6,0 9,3 15,3 15,15 0,15 Z")))
        .Freezed();
      /// <summary>
      /// Red "[]" glyphs drawn over folder icons to mark indexed keys.
      /// </summary>
      protected static readonly Drawing myDrawIndexedOverlay = new GlyphRunDrawing(
        System.Windows.Media.Brushes.Red,
        CreateGlyphRun("[]", "Consolas", 7, new Point(-1, 5)))
        .Freezed();

      /// <summary>
      /// Writes the key's details: icon, name, description, child and entry counts, its CLR type,
      /// indexing facts and storage path. Counts use the "N0" format, so 1234 shows as "1,234" in
      /// an English culture.
      /// </summary>
      public override void RenderDetails(Lifetime lifetime, FlowDocument doc)
      {
        var tp = doc.AddPara()
          .Append(new InlineUIContainer(new Rectangle { Width = 16, Height = 16, Fill = IconBrush }) { BaselineAlignment = BaselineAlignment.Center });
        const string c_indexed = "Indexed ";
        tp.Append(" ").Append(LocalName, fontWeight: FontWeights.Bold).Append(" ").Append(IsIndexed ? c_indexed : "").Append("Settings Key");
        doc.AddPara().Append(Description);
        Func<string, Inline> fRenderString = s => new Run(s) { Foreground = System.Windows.Media.Brushes.Navy }.SetEditorFontC();
        doc.AddPara().Append("Child keys: ").Append(fRenderString(myKey.Children.Count.ToString("N0"))).Append(", entries: ").Append(fRenderString(myKey.Entries.Count.ToString("N0")));
        doc.AddPara().Append("CLR class type: ").Append(RenderType(myKey.SettingsKeyClassClrType));
        var indkey = myKey as SettingsIndexedKey;
        if (indkey != null)
        {
          // Counts the store's index values for this key under the current path, or shows "n/a"
          // when no store is bound.
          var cntIndices = myFactory.SettingsStore != null ? myFactory.SettingsStore.EnumIndexedKey(indkey, myParentKeyIndices).Count().ToString("N0") : "n/a";
          doc.AddPara()
            .Append("Is indexed: ")
            .Append("Indexed Key", fontWeight: FontWeights.Bold)
            .Append(" with ")
            .Append(cntIndices)
            .Append(" index values in the store.");

          doc.AddPara().Append("Index object type: ").Append(RenderType(indkey.IndexClrType));
          doc.AddPara().Append("Index physical storage type: ").Append(fRenderString("String"));
          doc.AddPara().Append("Index object serializer: ").Append(fRenderString(indkey.IndexSerializer.ToString()));
        }
        else
          doc.AddPara().Append("Is indexed: no");
        doc.AddPara().Append("Relative path in physical storage: ").Append(fRenderString(SettingsStorageKey));
      }

      public override string ToString()
      {
        return LocalName.QuoteIfNeeded() + " Key";
      }
      
      /// <summary>
      /// Copy-on-write set. The input is never changed because parent nodes and cache identities
      /// keep using it, and changing it would change their equality and hash.
      /// </summary>
      [NotNull]
      protected static IDictionary<SettingsKey, object> SetDictionaryItemCow([CanBeNull] IDictionary<SettingsKey, object> existing, [NotNull] SettingsKey key, [NotNull] object value)
      {
        if (key == null) throw new ArgumentNullException("key");
        if (value == null) throw new ArgumentNullException("value");
        var res = existing != null ? new Dictionary<SettingsKey, object>(existing) : new Dictionary<SettingsKey, object>();
        res[key] = value;
        return res;
      }
    }

    /// <summary>
    /// Node for an ordinary settings key; its children are the schema's subkeys and entries.
    /// </summary>
    public class SchemaTreeKeyNonIndexed : SchemaTreeKey
    {
      private static readonly Brush myIconBrush = new DrawingBrush { Drawing = myDrawFolder }.Freezed();

      public SchemaTreeKeyNonIndexed([NotNull] SettingsKey key, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices) : base(key, nodeFactory, parentKeyIndices)
      {
      }

      public override IList<SchemaTreeNode> Children { get { return GetSubkeysAndEntriesChildrenList(); } }
      public override string LocalName { get { return myKey.LocalName; } }
      public override Brush IconBrush { get { return myIconBrush; } }
      public override RichText IconTooltip { get { return "Simple settings key"; } }
      public override bool IsIndexed { get { return false; } }
      public override string Description { get { return myKey.Description; } }

      /// <summary>
      /// Only ValueType is set, so the Type column shows the key class's local name with no index
      /// part.
      /// </summary>
      public override ValueTypes Types
      {
        get
        {
          return new ValueTypes(null, myKey.SettingsKeyClassClrType.FullName,
            new RichText()
              .Append(myKey.SettingsKeyClassClrType.LocalName, new TextStyle(FontStyle.Bold))
              .Append(" is the class you read from the store for this key.", TextStyle.Default));
        }
      }
    }

    /// <summary>
    /// Shared base for the three indexed-key node kinds. It exposes the key typed as
    /// SettingsIndexedKey.
    /// </summary>
    public abstract class SchemaTreeKeyIndexed : SchemaTreeKey
    {
      protected SchemaTreeKeyIndexed(
        [NotNull] SettingsIndexedKey key, SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(key, nodeFactory, parentKeyIndices)
      {
        if (key == null) throw new ArgumentNullException("key");
        myKey = key;
      }

      /// <summary>
      /// Hides the base field with the same object typed as SettingsIndexedKey, so subclasses can
      /// reach IndexClrType and pass it to EnumIndexedKey.
      /// </summary>
      protected readonly new SettingsIndexedKey myKey;
    }

    /// <summary>
    /// Node for an indexed key as a whole. Its children are one node per index value found in the
    /// store, refreshed in place when the store changes.
    /// </summary>
    public class SchemaTreeKeyIndexedRoot : SchemaTreeKeyIndexed
    {
      public SchemaTreeKeyIndexedRoot([NotNull] SettingsIndexedKey key, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(key, nodeFactory, parentKeyIndices)
      {
        Init_UpdateChildrenOnSettingsChange();
      }

      /// <summary>
      /// Only a list that was handed out and is still alive gets updated. Otherwise the next
      /// Children call builds a fresh one.
      /// </summary>
      private void Init_UpdateChildrenOnSettingsChange()
      {
        SettingsChanged.Advise(
          EternalLifetime.Instance, () =>
            {
              var mychildren = myMruChildren == null ? null : myMruChildren.Target;
              if (mychildren == null) return;
              UpdateLiveList(mychildren, EnumCurrentChildren());
            });
      }



      [CanBeNull]
      private JetBrains.Util.WeakReference<ListEvents<SchemaTreeNode>> myMruChildren;

      /// <summary>
      /// Lists the child instances for the current store. The same index always maps to the same
      /// cached node, so a refresh keeps existing rows.
      /// </summary>
      [NotNull]
      private IList<SchemaTreeNode> EnumCurrentChildren()
      {
        // The store is asked only when one is bound and no enclosing indexed key is a placeholder.
        // Results are de-duplicated and ordered by text, with the hash code breaking ties between
        // equal texts.
        var indices = myFactory.SettingsStore != null && !IsSchemaOnlyInstance
          ? myFactory.SettingsStore.EnumIndexedKey(myKey, myParentKeyIndices)
            .Distinct()
            .OrderBy(x => x.ToString() + "\n" + x.GetHashCode())
            .ToList()
          : new List<object>();

        // Example: no store bound gives an empty list, so a single Missing.Value is inserted and
        // the only child is the "(Sample Key Schema)" node.
        if (indices.IsEmpty() && myFactory.IsAddingFakeIndexedKeyInstanceWhenNoRealOnes)
          indices.Insert(0, Missing.Value);
        // Identity is the pair of key and index, so it differs from the key alone, which
        // identifies the root node itself.
        return (
          from index in indices
          select myFactory.GetOrCreate(Pair.Of(myKey, index), myParentKeyIndices, (pair, nf, ki) => SchemaTreeKey.CreateKeyInnerNode(pair.First, nf, ki, pair.Second))
          ).ToList();
      }

      /// <summary>
      /// The root's own placeholder is ignored. Only a placeholder of an enclosing indexed key
      /// makes the root schema-only, for example a root nested under an outer sample instance.
      /// </summary>
      public override bool IsSchemaOnlyInstance
      {
        get { return myParentKeyIndices != null && myParentKeyIndices.Any(pair => !ReferenceEquals(pair.Key, myKey) && pair.Value == Missing.Value); }
      }

      /// <summary>
      /// Keeps the list weakly like the base class, but builds it from store indices, and the
      /// SettingsChanged handler updates it later.
      /// </summary>
      public override IList<SchemaTreeNode> Children
      {
        get
        {
          var res = myMruChildren == null
            ? null
            : myMruChildren.Target;
          if (res == null)
          {
            res = new ListEvents<SchemaTreeNode>("SchemaTreeKeyIndexedRootChildren", EnumCurrentChildren(), false);
            myMruChildren = new JetBrains.Util.WeakReference<ListEvents<SchemaTreeNode>>(res);
          }
          return res;
        }
      }
      public override string LocalName { get { return myKey.LocalName; } }
      public override Brush IconBrush { get { return myIconBrush; } }
      public override RichText IconTooltip { get { return "Indexed Settings Key"; } }
      public override bool IsIndexed { get { return true; } }
      public override string Description { get { return myKey.Description; } }

      /// <summary>
      /// MappingKeyType comes from the index type and ValueType from the key class, so the Type
      /// column normally shows "[Index] → Class".
      /// </summary>
      public override ValueTypes Types
      {
        get
        {
          var tipRich =
            new RichText()
              .Append("This is an indexed key. ")
              .Append(myKey.IndexClrType != null ? myKey.IndexClrType.LocalName : "NULL", new TextStyle(FontStyle.Bold))
              .Append(" is the index type, and ")
              .Append(myKey.SettingsKeyClassClrType.LocalName, new TextStyle(FontStyle.Bold))
              .Append(" is the class you read from the store for this key.");
          return new ValueTypes(
            myKey.IndexClrType.IfNotNull(t => t.FullName),
            myKey.SettingsKeyClassClrType.FullName, tipRich);
        }
      }

      /// <summary>
      /// Two overlapping folder outlines with the "[]" overlay, drawn as a stack of folders.
      /// </summary>
      private static readonly DrawingBrush myIconBrush = new DrawingBrush
      {
        Drawing = new DrawingGroup
        {
          Children =
          {
            new GeometryDrawing(
              System.Windows.Media.Brushes.Yellow,
              new Pen(System.Windows.Media.Brushes.Black, 1),
              new PathGeometry(PathFigureCollection.Parse("M 1,13 V15 H15 V4 H13"))),
            new GeometryDrawing(
              System.Windows.Media.Brushes.Yellow,
              new Pen(System.Windows.Media.Brushes.Black, 1),
              new PathGeometry(PathFigureCollection.Parse("M 0,3 L 3,0 6,0 9,3 H13 V13 H0 V3"))),
            myDrawIndexedOverlay
          }
        }
      }.Freezed();
    }

    /// <summary>
    /// Node for one real instance of an indexed key. Its path maps the key to a concrete index, and
    /// its children are the key's subkeys and entries under that path.
    /// </summary>
    public class SchemaTreeKeyIndexedInstanceReal : SchemaTreeKeyIndexed
    {
      private static readonly DrawingBrush myIconBrush = new DrawingBrush
      {
        Drawing = new DrawingGroup
        {
          Children =
          {
            myDrawFolder,
            myDrawIndexedOverlay,
            new GlyphRunDrawing(System.Windows.Media.Brushes.Navy, CreateGlyphRun("i", "Consolas", 10, new Point(5, 13)))
          }
        }
      }.Freezed();

      public SchemaTreeKeyIndexedInstanceReal(
        [NotNull] SettingsIndexedKey key, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(key, nodeFactory, parentKeyIndices)
      {
        // Real instances need a path that holds their own key with a concrete index; Missing.Value
        // is rejected here and handled by the sample node instead.
        if (parentKeyIndices == null)
          throw new ArgumentException("Indexed key instance node must have non-null parent key indices.", "parentKeyIndices");
        if (!parentKeyIndices.ContainsKey(key) || parentKeyIndices[key] == Missing.Value)
          throw new ArgumentException("Indexed key instance node must have an index assigned to its key in parent key indices.", "parentKeyIndices");

        Init_Value();
      }

      /// <summary>
      /// The Value column shows the index object this instance stands for.
      /// </summary>
      private void Init_Value()
      {
        Value.Value = myParentKeyIndices[myKey];
      }

      public override IList<SchemaTreeNode> Children { get { return GetSubkeysAndEntriesChildrenList(); } }
      public override bool IsIndexed { get { return false; } }
      /// <summary>
      /// Example: index "Default" gives the name "[Default]".
      /// </summary>
      public override string LocalName { get { return "[" + myParentKeyIndices[myKey] + "]"; } }
      public override Brush IconBrush { get { return myIconBrush; } }
      public override RichText IconTooltip { get { return "Indexed key instance"; } }
      public override string Description { get { return "An instance of an indexed key for a specific index value."; } }

      public override ValueTypes Types
      {
        get
        {
          var tipRich =
            new RichText()
              .Append("This is an indexed key instance for a specific index object. ")
              .Append(myKey.IndexClrType != null ? myKey.IndexClrType.LocalName : "NULL", new TextStyle(FontStyle.Bold))
              .Append(" is the index type, and ")
              .Append(myKey.SettingsKeyClassClrType.LocalName, new TextStyle(FontStyle.Bold))
              .Append(" is the class you read from the store for this key.");
          return new ValueTypes(
            myKey.IndexClrType.IfNotNull(t => t.FullName),
            myKey.SettingsKeyClassClrType.FullName, tipRich);
        }
      }

      public override bool IsSchemaOnlyInstance
      {
        get { return false; }
      }
    }

    /// <summary>
    /// Sample instance shown when an indexed key has no real instances, so its inner schema can
    /// still be browsed. Its path maps the key to Missing.Value.
    /// </summary>
    public class SchemaTreeKeyIndexedInstanceSchemaOnly : SchemaTreeKeyIndexed
    {
      private static readonly DrawingBrush myIconBrush = new DrawingBrush
      {
        Drawing = new DrawingGroup
        {
          Children =
          {
            myDrawFolder,
            myDrawIndexedOverlay,
            new GlyphRunDrawing(System.Windows.Media.Brushes.Navy, CreateGlyphRun("?", "Consolas", 10, new Point(5, 13)))
          }
        }
      }.Freezed();

      public SchemaTreeKeyIndexedInstanceSchemaOnly(
        [NotNull] SettingsIndexedKey key, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(key, nodeFactory, parentKeyIndices)
      {
        if (parentKeyIndices == null)
          throw new ArgumentException("Indexed key instance node must have non-null parent key indices.", "parentKeyIndices");
        // Accepts only a path whose own key is set to the Missing.Value placeholder.
        if (!parentKeyIndices.ContainsKey(key) || parentKeyIndices[key] != Missing.Value)
          throw new ArgumentException("Indexed key instance node must have a missing-value index assigned to its key in parent key indices.", "parentKeyIndices");
      }

      public override IList<SchemaTreeNode> Children { get { return GetSubkeysAndEntriesChildrenList(); } }
      public override bool IsIndexed { get { return false; } }
      public override string LocalName { get { return "(Sample Key Schema)"; } }
      public override Brush IconBrush { get { return myIconBrush; } }
      public override RichText IconTooltip { get { return "Indexed key sample schema"; } }
      public override string Description { get { return "A sample instance of an indexed key for browsing its schema."; } }

      /// <summary>
      /// Both type names are null, so the Type column shows only the tooltip decorator.
      /// </summary>
      public override ValueTypes Types
      {
        get
        {
          return new ValueTypes(
            null, null,
            new RichText("This is a synthetic instance for browsing the schema of a typical indexed key instance."));
        }
      }

      /// <summary>
      /// Always schema-only, so indexed roots below it do not query the store and show sample
      /// children.
      /// </summary>
      public override bool IsSchemaOnlyInstance
      {
        get { return true; }
      }
    }

    /// <summary>
    /// Base for nodes backed by a settings entry: tooltip, storage key, details and the entry-node
    /// factory.
    /// </summary>
    public abstract class SchemaTreeEntry : SchemaTreeNode
    {
      private readonly SettingsEntry myEntry;

      protected SchemaTreeEntry([NotNull] SettingsEntry entry, SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(nodeFactory, parentKeyIndices)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        myEntry = entry;
      }

      /// <summary>
      /// An entry that is not a SettingsIndexedEntry is cast to SettingsScalarEntry, so any other
      /// entry type would throw here.
      /// </summary>
      public override RichText IconTooltip
      {
        get
        {
          // The entry's own type picks the text, so the root, value and index nodes of an indexed
          // entry are all read as SettingsIndexedEntry; every other entry node is read as a scalar
          // entry.
          if (myEntry is SettingsIndexedEntry)
            return new RichText("Values of this mapping are physically stored as ")
              .Append(((SettingsIndexedEntry)myEntry).SettingsStorageIndexedValueType.ToString(), new TextStyle(FontStyle.Bold))
              .Append("s.", TextStyle.Default);
          return new RichText("Value is physically stored as ")
            .Append(((SettingsScalarEntry)myEntry).SettingsStorageEntryType.ToString(), new TextStyle(FontStyle.Bold))
            .Append(".", TextStyle.Default);
        }
      }

      /// <summary>
      /// Each entry node uses its own enclosing indices, so instances of an indexed key each get
      /// their own storage path.
      /// </summary>
      public override string SettingsStorageKey
      {
        get
        {
          return StoreToStorageTranslation.SettingsEntry_To_StorageKey(myEntry, myParentKeyIndices, Logger.Interface);
        }
      }

      /// <summary>
      /// Entries show only the header line and storage path in the details pane.
      /// </summary>
      public override void RenderDetails(Lifetime lifetime, FlowDocument doc)
      {
        var tp = doc.AddPara()
          .Append(new InlineUIContainer(new Rectangle { Width = 16, Height = 16, Fill = IconBrush }) { BaselineAlignment = BaselineAlignment.Center });
        const string c_indexed = "Indexed ";
        tp.Append(" ").Append(LocalName, fontWeight: FontWeights.Bold).Append(" ").Append(IsIndexed ? c_indexed : "").Append("Settings Entry");
        doc.AddPara().Append("Relative path in physical storage: ").Append(SettingsStorageKey);
      }

      public override string ToString()
      {
        return LocalName.QuoteIfNeeded() + " Entry";
      }

      /// <summary>
      /// Maps a schema entry to its node: scalar or indexed root. Any other entry type throws
      /// ArgumentOutOfRangeException.
      /// </summary>
      [NotNull]
      public static SchemaTreeEntry CreateEntryOuterNode([NotNull] SettingsEntry entry, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        if (nodeFactory == null) throw new ArgumentNullException("nodeFactory");

        var scalarEntry = entry as SettingsScalarEntry;
        if (scalarEntry != null)
          return new SchemaTreeScalarEntry(scalarEntry, nodeFactory, parentKeyIndices);

        var indexedEntry = entry as SettingsIndexedEntry;
        if (indexedEntry != null)
          return new SchemaTreeIndexedEntryRoot(indexedEntry, nodeFactory, parentKeyIndices);

        throw new ArgumentOutOfRangeException("entry", entry, string.Format("Unknown entry type {0}.", entry.GetType().FullName));
      }

      /// <summary>
      /// Icon brushes per storage value type, built once when the class is first used. The static
      /// field initializers below run before this constructor body, so the four dictionaries exist
      /// when it fills them.
      /// </summary>
      protected static class IconBrushes
      {
        static IconBrushes()
        {
          const string fontfamily = "Consolas";
          const int fontsize = 8;

          // Transparent 16x16 rectangle added first to each icon, so every drawing spans the full
          // square.
          var draw_skeletopart = new GeometryDrawing(
            System.Windows.Media.Brushes.Transparent,
            new Pen(System.Windows.Media.Brushes.Transparent, 0),
            new RectangleGeometry(new Rect(0, 0, 16, 16)));

          var pen_sheetedge = new Pen(new LinearGradientBrush(Color.FromArgb(255, 88, 88, 88), Color.FromArgb(255, 18, 18, 18), 90), 1);
          var draw_sheet1 = new GeometryDrawing(
            new LinearGradientBrush(System.Windows.Media.Colors.White, Color.FromArgb(255, 212, 219, 228), 90),
            pen_sheetedge,
            new PathGeometry(PathFigureCollection.Parse("M2,0 H10 L13,3 V15 H2 Z"))).Freezed();

          // Two offset sheets used for indexed entry roots.
          var draw_sheets = new DrawingGroup
          {
            Children =
            {
              new GeometryDrawing(
                new LinearGradientBrush(System.Windows.Media.Colors.White, Color.FromArgb(255, 212, 219, 228), 90),
                pen_sheetedge,
                new PathGeometry(PathFigureCollection.Parse("M2,0 H12 L15,3 V15 H2 Z"))),
              new GeometryDrawing(
                new LinearGradientBrush(System.Windows.Media.Colors.White, Color.FromArgb(255, 212, 219, 228), 90),
                pen_sheetedge,
                new PathGeometry(PathFigureCollection.Parse("M2,0 H10 L13,3 V15 H2 Z")))
            }
          }.Freezed();

          var draw_indexed_full = new GlyphRunDrawing(System.Windows.Media.Brushes.Red, CreateGlyphRun("[]", fontfamily, 7, new Point(-1, 5))).Freezed();
          var draw_indexed_half = new GlyphRunDrawing(System.Windows.Media.Brushes.Navy, CreateGlyphRun("i", "Consolas", 10, new Point(5, 13)));


          // Per storage type glyphs laid over the sheet: Boolean, Integer, Floating, String and
          // Blob. A storage type without an entry here makes the IconBrush lookups below throw.
          var drawLookup = new Dictionary<StorageValueTypeId, IList<Drawing>>();
          drawLookup[StorageValueTypeId.Boolean] = new List<Drawing>
          {
            new GlyphRunDrawing(System.Windows.Media.Brushes.Green, CreateGlyphRun("¬", fontfamily, fontsize, new Point(5, 13)))
          };
          drawLookup[StorageValueTypeId.Integer] = new List<Drawing>
          {
            new GlyphRunDrawing(System.Windows.Media.Brushes.Teal, CreateGlyphRun("42", fontfamily, fontsize, new Point(3, 13)))
          };
          drawLookup[StorageValueTypeId.Floating] = new List<Drawing>
          {
            new GlyphRunDrawing(System.Windows.Media.Brushes.Purple, CreateGlyphRun(".3", fontfamily, fontsize, new Point(3, 13)))
          };
          // Three stroked horizontal strokes at y 4, 7 and 10 from x 4 to 10, joined by unstroked
          // moves back to x 4.
          var mainbeziersegments = new PathFigure(new Point(4, 4), EmptyList<PathSegment>.InstanceList, false);
          for (var y = 4; y < 13; y += 3)
          {
            mainbeziersegments.Segments.Add(new LineSegment(new Point(10, y), true));
            mainbeziersegments.Segments.Add(new LineSegment(new Point(4, y + 3), false));
          }

          drawLookup[StorageValueTypeId.String] = new List<Drawing>
          {
            new GeometryDrawing(null, pen_sheetedge, new PathGeometry(new[] { mainbeziersegments }))
          };
          var otherLinesData = new List<Drawing>();
          drawLookup[StorageValueTypeId.Blob] = otherLinesData;
          otherLinesData.Add(new GlyphRunDrawing(System.Windows.Media.Brushes.Maroon, CreateGlyphRun("01", fontfamily, fontsize, new Point(3, 7))));
          otherLinesData.Add(new GlyphRunDrawing(System.Windows.Media.Brushes.Maroon, CreateGlyphRun("10", fontfamily, fontsize, new Point(3, 13))));

          // Freezes every type glyph before it is shared between the four icon groups.
          drawLookup.Values
            .SelectMany(drs => drs)
            .ForEach(dr => dr.Freeze());

          // Wraps a drawing in a frozen brush whose viewbox and viewport are the fixed 16x16
          // square in absolute units.
          Func<Drawing, Brush> freeze = drawing => new DrawingBrush(drawing)
          {
            Viewbox = new Rect(0, 0, 16, 16), ViewboxUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute
          }.Freezed();

          // Scalar entries: one sheet plus the type glyphs.
          foreach (var pair in drawLookup)
          {
            var dr = new DrawingGroup();
            dr.Children.Add(draw_skeletopart);
            dr.Children.Add(draw_sheet1);
            dr.Children.AddRange(pair.Value);
            Scalar[pair.Key] = freeze(dr);
          }
          // Indexed entry values: one sheet, the type glyphs and the "[]" mark.
          foreach (var pair in drawLookup)
          {
            var dr = new DrawingGroup();
            dr.Children.Add(draw_skeletopart);
            dr.Children.Add(draw_sheet1);
            dr.Children.AddRange(pair.Value);
            dr.Children.Add(draw_indexed_full);
            IndexedInstance[pair.Key] = freeze(dr);
          }
          // Indexed entry roots: stacked sheets, the type glyphs and the "[]" mark.
          foreach (var pair in drawLookup)
          {
            var dr = new DrawingGroup();
            dr.Children.Add(draw_skeletopart);
            dr.Children.Add(draw_sheets);
            dr.Children.AddRange(pair.Value);
            dr.Children.Add(draw_indexed_full);
            IndexedRoot[pair.Key] = freeze(dr);
          }
          // Index nodes: one sheet with "i" and "[]" but no type glyphs, so each type key gets the
          // same picture.
          foreach (var pair in drawLookup)
          {
            var dr = new DrawingGroup();
            dr.Children.Add(draw_skeletopart);
            dr.Children.Add(draw_sheet1);
            dr.Children.Add(draw_indexed_half);
            dr.Children.Add(draw_indexed_full);
            IndexedIndex[pair.Key] = freeze(dr);
          }
        }

        public static readonly IDictionary<StorageValueTypeId, Brush> Scalar = new Dictionary<StorageValueTypeId, Brush>();
        public static readonly IDictionary<StorageValueTypeId, Brush> IndexedRoot = new Dictionary<StorageValueTypeId, Brush>();
        public static readonly IDictionary<StorageValueTypeId, Brush> IndexedInstance = new Dictionary<StorageValueTypeId, Brush>();
        public static readonly IDictionary<StorageValueTypeId, Brush> IndexedIndex = new Dictionary<StorageValueTypeId, Brush>();
      }
    }

    /// <summary>
    /// Leaf node for a scalar entry. Its Value is the stored value and is reloaded on every store
    /// change.
    /// </summary>
    public class SchemaTreeScalarEntry : SchemaTreeEntry
    {
      private readonly SettingsScalarEntry myEntry;

      public SchemaTreeScalarEntry([NotNull] SettingsScalarEntry entry, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(entry, nodeFactory, parentKeyIndices)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        if (nodeFactory == null) throw new ArgumentNullException("nodeFactory");
        myEntry = entry;
        Init_Value();
      }

      /// <summary>
      /// Subscribes before the first read, so a store change after construction is not missed. With
      /// no store bound the value is null.
      /// </summary>
      private void Init_Value()
      {
        Action updateValue = () => Value.Value = myFactory.SettingsStore != null
          ? myFactory.SettingsStore.GetValue(myEntry, myParentKeyIndices)
          : null;
        SettingsChanged.Advise(EternalLifetime.Instance, updateValue);
        updateValue();
      }

      public override bool IsIndexed { get { return false; } }
      public override ValueTypes Types
      {
        get
        {
          return new ValueTypes(
            null, myEntry.ValueClrType.FullName,
            new RichText()
              .Append(myEntry.ValueClrType.LocalName, new TextStyle(FontStyle.Bold))
              .Append(" is the value type as it's read from the store.", TextStyle.Default));
        }
      }
      public override string Description { get { return myEntry.Description; } }

      public override IList<SchemaTreeNode> Children { get { return EmptyArray<SchemaTreeNode>.Instance; } }
      public override string LocalName { get { return myEntry.LocalName; } }
      /// <summary>
      /// Picks the icon by the entry's physical storage type.
      /// </summary>
      public override Brush IconBrush { get { return IconBrushes.Scalar[myEntry.SettingsStorageEntryType]; } }
    }

    /// <summary>
    /// Node for an indexed entry. Its children are one index node per index that has a stored
    /// value, refreshed in place when the store changes.
    /// </summary>
    public class SchemaTreeIndexedEntryRoot : SchemaTreeEntry
    {
      private readonly SettingsIndexedEntry myEntry;

      public SchemaTreeIndexedEntryRoot(
        [NotNull] SettingsIndexedEntry entry, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(entry, nodeFactory, parentKeyIndices)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        if (nodeFactory == null) throw new ArgumentNullException("nodeFactory");
        myEntry = entry;
        Init_UpdateChildrenOnSettingsChange();
      }

      /// <summary>
      /// Same refresh rule as the indexed key root: only a live list that was handed out is
      /// updated.
      /// </summary>
      private void Init_UpdateChildrenOnSettingsChange()
      {
        SettingsChanged.Advise(
          EternalLifetime.Instance, () =>
            {
              var mychildren = myMruChildren == null ? null : myMruChildren.Target;
              if (mychildren == null) return;
              UpdateLiveList(mychildren, EnumCurrentChildren());
            });
      }


      public override bool IsIndexed { get { return true; } }
      public override ValueTypes Types
      {
        get
        {
          return new ValueTypes(
            myEntry.IndexClrType.FullName,
            myEntry.IndexedValueClrType.FullName,
            new RichText()
              .Append("This is an indexed settings entry. It has multiple values assigned to different indices. ")
              .Append(myEntry.IndexClrType.LocalName, new TextStyle(FontStyle.Bold))
              .Append(" is the index type, and ", TextStyle.Default)
              .Append(myEntry.IndexedValueClrType.LocalName, new TextStyle(FontStyle.Bold))
              .Append(" is the value type as it's read from the store.", TextStyle.Default));
        }
      }
      public override string Description { get { return myEntry.Description; } }

      [CanBeNull]
      private JetBrains.Util.WeakReference<ListEvents<SchemaTreeNode>> myMruChildren;

      /// <summary>
      /// Indices whose stored value is null are dropped. The rest are de-duplicated and ordered by
      /// text with the hash as tiebreaker. With no store, or no values, the list is empty and no
      /// sample node is added.
      /// </summary>
      [NotNull]
      private IList<SchemaTreeNode> EnumCurrentChildren()
      {
        var indices =
          myFactory.SettingsStore != null
          ? myFactory.SettingsStore
            .EnumEntryIndices(myEntry, myParentKeyIndices)
            .Where(index => myFactory.SettingsStore.GetIndexedValue(myEntry, index, myParentKeyIndices) != null)
            .Distinct()
            .OrderBy(x => x.ToString() + "\n" + x.GetHashCode())
            .ToList()
          : new List<object>();
        // The identity adds the index-node type so the index node and the value node for the same
        // entry and index get separate cache slots.
        return (
          from index in indices
          select myFactory.GetOrCreate(Pair.Of(myEntry, Pair.Of(index, typeof(SchemaTreeIndexedEntryIndex))), myParentKeyIndices, (pair, nf, ki) => new SchemaTreeIndexedEntryIndex(pair.First, pair.Second.First, nf, ki))
          ).ToList();
      }

      public override IList<SchemaTreeNode> Children
      {
        get
        {
          var res = myMruChildren == null
            ? null
            : myMruChildren.Target;
          if (res == null)
          {
            res = new ListEvents<SchemaTreeNode>("SchemaTreeIndexedEntryRootChildren", EnumCurrentChildren(), false);
            myMruChildren = new JetBrains.Util.WeakReference<ListEvents<SchemaTreeNode>>(res);
          }
          return res;
        }
      }

      public override string LocalName { get { return myEntry.LocalName; } }
      public override Brush IconBrush { get { return IconBrushes.IndexedRoot[myEntry.SettingsStorageIndexedValueType]; } }
    }

    /// <summary>
    /// Leaf node for the value stored at one index of an indexed entry. It reloads on every store
    /// change.
    /// </summary>
    public class SchemaTreeIndexedEntryInstance : SchemaTreeEntry
    {
      private readonly SettingsIndexedEntry myEntry;
      private readonly Object myEntryIndex;

      public SchemaTreeIndexedEntryInstance(
        [NotNull] SettingsIndexedEntry entry, [NotNull] object entryindex, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(entry, nodeFactory, parentKeyIndices)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        if (entryindex == null) throw new ArgumentNullException("entryindex");
        if (nodeFactory == null) throw new ArgumentNullException("nodeFactory");
        myEntry = entry;
        myEntryIndex = entryindex;
        Init_Value();
      }

      /// <summary>
      /// Same order as the scalar entry: subscribe, then read once. Null when no store is bound.
      /// </summary>
      private void Init_Value()
      {
        Action updateValue = () => Value.Value = myFactory.SettingsStore != null
          ? myFactory.SettingsStore.GetIndexedValue(myEntry, myEntryIndex, myParentKeyIndices)
          : null;
        SettingsChanged.Advise(EternalLifetime.Instance, updateValue);
        updateValue();
      }

      public override bool IsIndexed { get { return false; } }
      public override ValueTypes Types
      {
        get
        {
          return new ValueTypes(
            null,
            myEntry.IndexedValueClrType.FullName,
            new RichText()
              .Append("This is a particular value of an indexed settings entry assigned to a specific index. ")
              .Append(myEntry.IndexedValueClrType.LocalName, new TextStyle(FontStyle.Bold))
              .Append(" is the value type as it's read from the store.", TextStyle.Default));
        }
      }
      public override string Description { get { return "This is a particular value of an indexed settings entry assigned to a specific index."; } }

      public override IList<SchemaTreeNode> Children { get { return EmptyArray<SchemaTreeNode>.Instance; } }
      public override string LocalName { get { return "(Value)"; } }
      public override Brush IconBrush { get { return IconBrushes.IndexedInstance[myEntry.SettingsStorageIndexedValueType]; } }
    }

    /// <summary>
    /// Node for one index of an indexed entry. Its Value is the index, and its single child is the
    /// value node for that index.
    /// </summary>
    public class SchemaTreeIndexedEntryIndex : SchemaTreeEntry
    {
      private readonly SettingsIndexedEntry myEntry;
      private readonly Object myEntryIndex;

      public SchemaTreeIndexedEntryIndex(
        [NotNull] SettingsIndexedEntry entry, [NotNull] object entryindex, [NotNull] SchemaTreeNodeFactory nodeFactory, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
        : base(entry, nodeFactory, parentKeyIndices)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        if (entryindex == null) throw new ArgumentNullException("entryindex");
        if (nodeFactory == null) throw new ArgumentNullException("nodeFactory");
        myEntry = entry;
        myEntryIndex = entryindex;
        Init_Value();
      }

      /// <summary>
      /// The index never changes for this node, so no store subscription is needed.
      /// </summary>
      private void Init_Value()
      {
        Value.Value = myEntryIndex;
      }

      public override bool IsIndexed { get { return false; } }
      public override ValueTypes Types
      {
        get
        {
          return new ValueTypes(
            myEntry.IndexClrType.FullName,
            null,
            new RichText()
              .Append("This is a particular index for accessing an idnexed settings entry. ")
              .Append(myEntry.IndexClrType.LocalName, new TextStyle(FontStyle.Bold))
              .Append(" is the index type.", TextStyle.Default));
        }
      }
      public override string Description { get { return "This is a particular index for accessing an idnexed settings entry."; } }

      /// <summary>
      /// A new array is built on each call, but the factory returns the same cached value node each
      /// time.
      /// </summary>
      public override IList<SchemaTreeNode> Children 
      {
        get 
        {
          return new SchemaTreeNode[] 
          {
            myFactory.GetOrCreate(Pair.Of(myEntry, Pair.Of(myEntryIndex, typeof(SchemaTreeIndexedEntryInstance))), myParentKeyIndices,
            (pair, nf, ki) => new SchemaTreeIndexedEntryInstance(pair.First, pair.Second.First, nf, ki))
          };
        } 
      }
      /// <summary>
      /// Example: index 3 gives the name "[3]".
      /// </summary>
      public override string LocalName { get { return String.Format("[{0}]", myEntryIndex); } }
      public override Brush IconBrush { get { return IconBrushes.IndexedIndex[myEntry.SettingsStorageIndexedValueType]; } }
    }

    /// <summary>
    /// Makes a tree list show schema nodes: children come from each node's Children, then the
    /// columns are added in display order.
    /// </summary>
    public static void SetSchemaNodesTreeStyle([NotNull] TreeListViewWithDataContext tree)
    {
      if (tree == null) throw new ArgumentNullException("tree");
      tree.ChildrenBinding = Bindings.Create((SchemaTreeNode n) => n.Children);

      tree.Columns.Add(Create_Tree_ColName());
      tree.Columns.Add(Create_Tree_ColIsIndexed());
      tree.Columns.Add(Create_Tree_ColType());
      tree.Columns.Add(Create_Tree_ColValue());
      tree.Columns.Add(new TreeListViewColumn
      {
        Header = "Description",
        SortDescriptor = SortDescriptor.IComparableSortDescriptor,
        DisplayMemberBinding = Bindings.Create((SchemaTreeNode node) => node.Description)
      });
    }

    /// <summary>
    /// Text, colour and tooltip are all bound to IsIndexed: "[Indexed]" in maroon or "Single" in
    /// the normal control text colour.
    /// </summary>
    private static TreeListViewColumn Create_Tree_ColIsIndexed()
    {
      var res = new TreeListViewColumn
      {
        Header = "Is Indexed",
        SortDescriptor = SortDescriptor.IComparableSortDescriptor
      };
      res.CellTemplate = new DataTemplateDelegate(() =>
      {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, Bindings.Path(new Binding(), (SchemaTreeNode node) => node.IsIndexed).Converter((bool isIndexed) => isIndexed ? "[Indexed]" : "Single"));
        tb.Bind(TextBlock.ForegroundProperty, Bindings.Path(new Binding(), (SchemaTreeNode node) => node.IsIndexed)
          .Converter((bool isIndexed) => isIndexed ? System.Windows.Media.Brushes.Maroon : System.Windows.SystemColors.ControlTextBrush));
        tb.Bind(TextBlock.ToolTipProperty, Bindings.Path(new Binding(), (SchemaTreeNode node) => node.IsIndexed).Converter((bool isIndexed) => isIndexed ? "This is an indexed key or entry. There are multiple values addressable with an index parameter under this name."
            : "This is a single settings key or entry."));
        return tb;
      });
      return res;
    }
    /// <summary>
    /// Each cell is a 16x16 rectangle filled with the node's icon brush, with the rich-text icon
    /// tooltip, followed by the local name.
    /// </summary>
    private static TreeListViewColumn Create_Tree_ColName()
    {
      return new TreeListViewColumn
      {
        Header = "Local Name",
        SortDescriptor = SortDescriptor.IComparableSortDescriptor,
        CellTemplate = new DataTemplateDelegate(() => 
        {
          var rootPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
          var iconCell = new Rectangle
          {
            Width = 16,
            Height = 16,
            Margin = new System.Windows.Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
          };
          iconCell.Bind(Shape.FillProperty, Bindings.Create((SchemaTreeNode node) => node.IconBrush));
          iconCell.ToolTip = new RichTextPresenter().Bind(RichTextPresenter.RichTextProperty, Bindings.Create((SchemaTreeNode node) => node.IconTooltip));
          rootPanel.AddChild(iconCell);
          var cntTextBlock = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) };
          rootPanel.AddChild(cntTextBlock.Bind(ContentControl.ContentProperty, Bindings.Create((SchemaTreeNode node) => node.LocalName)));
          return rootPanel;
        })
      };
    }
    /// <summary>
    /// Picks one of four templates per node, depending on which type names are set, and shows local
    /// type names with full names in the tooltip.
    /// </summary>
    private static TreeListViewColumn Create_Tree_ColType()
    {
      // An empty or null name shows as "NULL"; otherwise only the local part of the full type name
      // is shown.
      Func<string, string> FMakeLocalTypeName = s => s.IsEmpty() ? "NULL" : s.GetLocalNameFromFullTypeName();

      Func<RunBindable> FBindToValue = () =>
        AvalonEx.Bind(
        new RunBindable { Foreground = System.Windows.Media.Brushes.Navy },
        RunBindable.TextProperty,
        Bindings.Path(new Binding(), (SchemaTreeNode node) => node.Types.ValueType).Converter(FMakeLocalTypeName));
      Func<RunBindable> FBindToMappingKey = () =>
        AvalonEx.Bind(
          new RunBindable { Foreground = System.Windows.Media.Brushes.Maroon },
          RunBindable.TextProperty,
          Bindings.Path(new Binding(), (SchemaTreeNode node) => node.Types.MappingKeyType).Converter(FMakeLocalTypeName));
      Func<RichTextPresenter> FCreateTip = () =>
        AvalonEx.Bind(
          new RichTextPresenter(),
          RichTextPresenter.RichTextProperty,
          Bindings.Path(new Binding(), (SchemaTreeNode node) => node.Types.TipText));
      var dtdTypesOnlyValue = new DataTemplateDelegate(() =>
        {
          var f_txtblk = new TextBlock(FBindToValue());
          f_txtblk.ToolTip = new StackPanel()
            .AddChild(
              FCreateTip())
            .AddChild(
              new TextBlock(new LineBreak())
                .Append("Full type name: ")
                .Append(AvalonEx.Bind(
                  new RunBindable { Foreground = System.Windows.Media.Brushes.Navy }.SetEditorFontC(),
                  RunBindable.TextProperty,
                  Bindings.Path(new Binding(), (SchemaTreeNode node) => node.Types.ValueType))
                  ));
          return f_txtblk;
        });
      var dtdTypesOnlyKey = new DataTemplateDelegate(() =>
        {
          var f_txtblk = new TextBlock()
              .Append("[", foreground: System.Windows.Media.Brushes.Red)
              .Append(FBindToMappingKey())
              .Append("]", foreground: System.Windows.Media.Brushes.Red);
          f_txtblk.ToolTip = new StackPanel()
            .AddChild(
              FCreateTip())
            .AddChild(
              new TextBlock(new LineBreak())
                .Append("Full type name: ")
                .Append(AvalonEx.Bind(
                  new RunBindable { Foreground = System.Windows.Media.Brushes.Maroon }.SetEditorFontC(),
                  RunBindable.TextProperty,
                  Bindings.Path(new Binding(), (SchemaTreeNode node) => node.Types.MappingKeyType))));
          return f_txtblk;
        });
      var dtdTypesKeyToValue = new DataTemplateDelegate(() =>
        {
          var f_txtblk = new TextBlock()
            .Append("[", foreground: System.Windows.Media.Brushes.Red)
            .Append(FBindToMappingKey())
            .Append("]", foreground: System.Windows.Media.Brushes.Red).Append(" → ")
            .Append(FBindToValue());
          f_txtblk.ToolTip = new StackPanel()
            .AddChild(
              FCreateTip())
            .AddChild(
              new TextBlock(new LineBreak()).Append("Full type names:").Append(new LineBreak())
                .Append(AvalonEx.Bind(
                  new RunBindable { Foreground = System.Windows.Media.Brushes.Maroon }.SetEditorFontC(),
                  RunBindable.TextProperty,
                  Bindings.Path(new Binding(), (SchemaTreeNode node) => node.Types.MappingKeyType))).Append(new LineBreak())
                .Append(AvalonEx.Bind(
                    new RunBindable { Foreground = System.Windows.Media.Brushes.Navy }.SetEditorFontC(),
                    RunBindable.TextProperty,
                    Bindings.Path(new Binding(), (SchemaTreeNode node) => node.Types.ValueType))));
          return f_txtblk;
        });
      var dtdTypesNone = new DataTemplateDelegate(() =>
        {
          return new Decorator { ToolTip = FCreateTip() };
        });
      // Both names give "[Key] → Value" (indexed roots), only the value name gives the bare type
      // (scalar entries), only the key name gives "[Key]" (index nodes), and neither gives an
      // empty cell that still has the tooltip.
      Func<object, DependencyObject, DataTemplate> FSelectTemplate = (o, doo) =>
        {
          var node = o as SchemaTreeNode;
          if (node == null) return null;
          if (node.Types.MappingKeyType != null && node.Types.ValueType != null)
            return dtdTypesKeyToValue;
          if (node.Types.ValueType != null)
            return dtdTypesOnlyValue;
          if (node.Types.MappingKeyType != null)
            return dtdTypesOnlyKey;
          return dtdTypesNone;
        };

      var res = new TreeListViewColumn
      {
        Header = "Type",
        SortDescriptor = SortDescriptor.IComparableSortDescriptor,
        CellTemplateSelector = new DataTemplateSelectorDelegate(FSelectTemplate)
      };
      return res;
    }

    /// <summary>
    /// Shows the node's Value property content, and it follows changes when the store reloads
    /// values.
    /// </summary>
    private static GridViewColumn Create_Tree_ColValue()
    {
      return new TreeListViewColumn
        {
          Header = "Value",
          DisplayMemberBinding = Bindings.Path(new Binding(), (SchemaTreeNode node) => node.Value.Value)
        };
    }

    /// <summary>
    /// Builds a glyph run for a short text in the named font at the given em size, with its
    /// baseline origin at the point given, for use in vector icons.
    /// </summary>
    [NotNull]
    public static GlyphRun CreateGlyphRun([NotNull] string text, [NotNull] string sFontFamily, double fFontSize, Point origin)
    {
      if (text == null) throw new ArgumentNullException("text");
      if (sFontFamily == null) throw new ArgumentNullException("sFontFamily");

      var ff = new FontFamily(sFontFamily);
      var tf1 = new Typeface(ff, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
      System.Windows.Media.GlyphTypeface gtf;
      // The result is ignored; gtf simply stays null when the typeface has no glyph typeface.
      tf1.TryGetGlyphTypeface(out gtf);

      var glyphs = new Glyphs
      {
        FontRenderingEmSize = fFontSize,
        UnicodeString = text,
        OriginX = origin.X,
        OriginY = origin.Y
      };
      // The font file is set only when a glyph typeface was found.
      if (gtf != null)
        glyphs.FontUri = gtf.FontUri;
      return glyphs.ToGlyphRun();
    }
  }
}
