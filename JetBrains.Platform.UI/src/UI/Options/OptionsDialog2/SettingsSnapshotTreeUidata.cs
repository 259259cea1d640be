/*
 * Turns a settings snapshot tree model into view data for a checkbox tree. Each ItemUidata mirrors
 * one model item with a tri-state check value that is synced both ways with the item's IsSelected.
 * Check changes are pushed down to children and then back up to parents, and a parent whose
 * children disagree becomes null. The outer class projects the model's root items into ItemUidata
 * lists and derives a cue banner text, its visibility and an items-assigned flag from them. It
 * also tracks whether any root is checked or partly checked and turns search text into a name
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Metadata;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Controls.Misc;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Options.OptionsDialog2
{
  using ItemModel = SettingsSnapshotTreeModel.ItemModel;

  public class SettingsSnapshotTreeUidata : IAutomation, INotifyPropertyChanged
  {
    public class ItemUidata : INotifyPropertyChanged
    {
      private readonly ItemUidata parent;
      private readonly ItemModel model;

      public IProperty<bool?> IsCheckedTriState { get; private set; }

      /// <summary>
      /// Cookie for values written by the hierarchy walk itself; the change handler skips these
      /// writes, so propagation does not re-enter through its own updates.
      /// </summary>
      private static readonly ReadonlyToken myTokenHierarchySyncChange = new ReadonlyToken("HierarchySyncChange");

      /// <summary>
      /// A walk stops at an item that already holds the new value, except at the origin, where the
      /// user's write has already stored it and the walk must still run.
      /// </summary>
      private void OnIsCheckedChanged(bool? isChecked, WalkDirection walkDirection)
      {
        if (Equals(isChecked, IsCheckedTriState.Value) && walkDirection != WalkDirection.Origin) return;
        IsCheckedTriState.SetValue(isChecked, myTokenHierarchySyncChange);

        // A null (indeterminate) value is never pushed down, since it only comes from children
        // that disagree.
        if (((walkDirection & WalkDirection.ToChildren) != 0) && isChecked.HasValue && Children != null)
          for (int i = 0; i < Children.Length; i++)
            Children[i].OnIsCheckedChanged(isChecked, WalkDirection.ToChildren);

        if ((walkDirection & WalkDirection.ToParent) != 0 && parent != null)
          parent.VerifyCheckState();
      }      

      [Flags]
      private enum WalkDirection
      {
        ToChildren = 1,
        ToParent = 2,
        Origin = ToChildren | ToParent,
      }

      /// <summary>
      /// Derives the value from the children: if all are equal it takes that value, otherwise null.
      /// For example, true,true,false gives null, while true,true gives true.
      /// </summary>
      private void VerifyCheckState()
      {
        bool? isChecked = null;

        for (int i = 0; i < Children.Length; i++)
        {
          bool? item = Children[i].IsCheckedTriState.Value;

          if (i == 0) isChecked = item;
          else if (!Equals(isChecked, item))
          {
            isChecked = null;
            break;
          }
        }

        // Walks upward only, so the computed value does not overwrite the children it came from.
        OnIsCheckedChanged(isChecked, WalkDirection.ToParent);
      }

      public string Name { get; private set; }
      public string Description { get; private set; }
      public ItemUidata[] Children { get; private set; }

      public ItemUidata(Lifetime lifetime, [CanBeNull] ItemUidata parent, [NotNull] ItemModel model)
      {
        this.parent = parent;
        this.model = model;
        Name = model.DisplayName;
        Description = model.Description;
        // Starts from the model's current selection; the children are built afterwards, each with
        // this item as its parent.
        IsCheckedTriState = new Property<bool?>(lifetime, "IsCheckedTriState", model.IsSelected.Value);
        if (SettingsSnapshotTreeModel.OptionTrace)
          IsCheckedTriState.LogChanges(lifetime, this);
        
        Children = new ItemUidata[model.Children.Count];
        for (int i = 0; i < model.Children.Count; i++)
          Children[i] = new ItemUidata(lifetime, this, model.Children[i]);

        // Handles writes from outside the walk. A change that has an old value walks both ways; a
        // notification without an old value only pushes down.
        IsCheckedTriState.Change.Advise_HasNew(lifetime, args =>
        {
          if (ReferenceEquals(args.Cookie, myTokenHierarchySyncChange)) return;
          OnIsCheckedChanged(args.New, args.HasOld ? WalkDirection.Origin : WalkDirection.ToChildren);
        });

        // Per-item cookie that keeps the two-way sync between IsCheckedTriState and
        // model.IsSelected from bouncing back and forth.
        ReadonlyToken tokenSyncToModel = new ReadonlyToken("SyncToModel");

        model.IsSelected.Change.Advise_HasNew(lifetime,
          args => { if (ReferenceEquals(args.Cookie, tokenSyncToModel)) return; IsCheckedTriState.SetValue(args.New, tokenSyncToModel); });

        // Only true becomes selected in the model, so null maps to false. Values written by the
        // hierarchy walk also reach the model, because only the sync cookie is filtered here.
        IsCheckedTriState.Change.Advise_HasNew(lifetime,
          args => { if (ReferenceEquals(args.Cookie, tokenSyncToModel)) return; model.IsSelected.SetValue(args.New == true, tokenSyncToModel); });
      }

      public static List<ItemModel> GetSelectedSettings(ItemUidata item)
      {
        List<ItemModel> result = new List<ItemModel>();
        AggregateSelectedSettings(item, result);
        return result;
      }

      public static List<ItemModel> GetSelectedSettings(IEnumerable<ItemUidata> items)
      {
        List<ItemModel> result = new List<ItemModel>();
        items.ForEach(x => AggregateSelectedSettings(x, result));
        return result;
      }

      /// <summary>
      /// Collects only checked leaves. Parents are never added themselves, so a partly checked
      /// branch contributes just its checked leaves.
      /// </summary>
      private static void AggregateSelectedSettings(ItemUidata node, List<ItemModel> result)
      {
        if (node.Children == null || node.Children.Length == 0)
        {
          if (node.IsCheckedTriState.Value == true)
            result.Add(node.model);
        }
        else
        {
          foreach (ItemUidata child in node.Children)
            AggregateSelectedSettings(child, result);
        }
      }

      public override string ToString()
      {
        return "SnapshotTreeItemModel(" + model.Key.QuoteIfNeeded() + ")";
      }

      /// <summary>
      /// The accessors do nothing, so handlers added here are never called; changes are published
      /// through the IProperty members.
      /// </summary>
      event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged { add { } remove { } }
    }

    public IProperty<IList<ItemUidata>> RootItems { get; private set; }
    public IProperty<string> CueBannerText { get; private set; }
    public IProperty<Visibility> CueBannerVisibility { get; private set; }
    public IProperty<bool> IsItemsAssigned { get; private set; }
    public IProperty<IFilterDescriptor> TreeFilter { get; private set; }
    public SearchEventHandler HandleTreeSearch { get; private set; }

    public SettingsSnapshotTreeUidata([NotNull]Lifetime lifetime, [NotNull]SettingsSnapshotTreeModel model)
    {
      CueBannerText = new Property<string>(lifetime, "CueBannerText");
      // The banner collapses whenever IsEmpty holds for the text, including the null that
      // RootItems yields once items exist.
      CueBannerVisibility = CueBannerText.Select(lifetime, "ToVisibility", s => s.IsEmpty()? Visibility.Collapsed : Visibility.Visible );

      // Each new model root list builds a fresh ItemUidata tree. A null list (still loading) stays
      // null.
      RootItems = model.RootItems.Select(lifetime, "ToViewModel", rootitems => rootitems == null ? null : (IList<ItemUidata>)rootitems.Select(x => new ItemUidata(lifetime, null, x)).ToList());
      IsItemsAssigned = new Property<bool>(lifetime, "IsItemsAssigned", true);
      IsAnythingChecked = new Property<bool>(lifetime, "IsAnythingChecked", false);

      RootItems.FlowInto(lifetime, IsItemsAssigned, x => x != null);
      // A null list means loading, and an empty list means there is nothing to show. Otherwise the
      // text is null, which hides the banner.
      RootItems.FlowInto(lifetime, CueBannerText, x =>
      {
        if (x == null) return "Loading settings, please wait…";
        if (x.Count == 0) return "There are no settings defined in this context.";
        return null;
      });

      // Only the roots are subscribed. Changes further down reach the roots through
      // VerifyCheckState, which then triggers the recount.
      RootItems.Change.Advise(lifetime, x =>
      {
        if (x.HasNew && x.New != null) x.New.ForEach(i => i.IsCheckedTriState.Change.Advise(lifetime, UpdateIsAnythingChecked));
      });

      TreeFilter = new Property<IFilterDescriptor>(lifetime, "TreeFilter");

      // An empty search clears the filter. Otherwise, items whose Name contains the text, ignoring
      // case, pass the filter.
      HandleTreeSearch = (sender, args) =>
        TreeFilter.Value =
        args.SearchText.IsEmpty()
          ? null
          : new DelegateFilterDescriptor<ItemUidata>(uidata =>
            uidata.Name.IndexOf(args.SearchText, StringComparison.InvariantCultureIgnoreCase) >= 0);
    }

    public IProperty<bool> IsAnythingChecked;

    private void UpdateIsAnythingChecked()
    {
      IsAnythingChecked.Value = GetIsAnythingChecked();
    }

    private bool GetIsAnythingChecked()
    {
      if (RootItems.Value == null) return false;
      // Null counts too: an indeterminate root reached through VerifyCheckState has children that
      // disagree, so part of its branch is checked.
      return RootItems.Value.Any(x => x.IsCheckedTriState.Value == true || x.IsCheckedTriState.Value == null);
    }

    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged { add { } remove { } }
  }
}
