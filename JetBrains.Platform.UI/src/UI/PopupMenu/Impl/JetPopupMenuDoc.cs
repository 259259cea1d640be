/*
 * Models a popup menu's state: the visible item list, the selection, mnemonics, quick search and
 * toolbar buttons. It turns user commands (mnemonic keys, arrow navigation, execute, expand,
 * delete) into signals on the items container. Items flow from ItemsContainer.OutputItems into
 * CurrentItems through a list bridge, and CurrentItems, SelectedItem and LastSelectedItem can be
 * written only with a private token. The constructor creates the collections first, then
 * InitLogging and InitDataFlow subscribe to them. In InitDataFlow, list add/remove events and
 * SelectedIndex changes keep SelectedItem, LastSelectedItem and ItemChanged in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Util;

namespace JetBrains.UI.PopupMenu.Impl
{
    public class JetPopupMenuDoc
    {
        /// <summary>
        /// Token shared by every readonly-guarded member here; only code holding it can set
        /// SelectedItem or LastSelectedItem or fill CurrentItems, so outside callers can only read
        /// them.
        /// </summary>
        [NotNull] private static readonly StandardPreconditions.ReadonlyToken myReadonlyCookie = new StandardPreconditions.ReadonlyToken("JetPopupMenuDoc");

        /// <summary>
        /// Read by SelectNextItem to pick EndBehavior.WrapAround when true and EndBehavior.Stop
        /// when false.
        /// </summary>
        public readonly IProperty<bool> ArrowKeysWrapAroundEnds = new Property<bool>("ArrowKeysWrapAroundEnds", true);
        /// <summary>
        /// While true, the first enabled item added after the list has been emptied becomes
        /// selected (see InitDataFlow).
        /// </summary>
        public readonly IProperty<bool> AutoselectFirstItem = PropertyValidatorFluent.EnsureThisThread(new Property<bool>("AutoselectFirstItem", true));
        public readonly ISimpleSignal BeforeExecuteAction = new SimpleSignal("BeforeExecuteAction");
        [NotNull]
        public readonly IListEvents<JetPopupMenuItem> CurrentItems;
        public readonly ISignal<ItemIndexEventArgs> ItemChanged = new Signal<ItemIndexEventArgs>("ItemChanged");
        [NotNull]
        public readonly IProperty<KeyboardAccelerationFlags> KeyboardAcceleration = PropertyValidatorFluent.EnsureEnum(new Property<KeyboardAccelerationFlags>("KeyboardAcceleration", KeyboardAccelerationFlags.QuickSearch));
        /// <summary>
        /// Holds the last non-null SelectedItem, so it survives the selection going to -1; it is
        /// cleared once that item leaves CurrentItems.
        /// </summary>
        public readonly IProperty<JetPopupMenuItem> LastSelectedItem = PropertyValidatorFluent.EnsureReadonly(PropertyValidatorFluent.EnsureThisThread(new Property<JetPopupMenuItem>("LastSelectedItem", null)), myReadonlyCookie);
        [NotNull]
        public readonly MnemonicStore Mnemonics = new MnemonicStore();
        [NotNull]
        public readonly IMenuItemsContainer ItemsContainer;
        [NotNull]
        public readonly IProperty<int> SelectedIndex = new Property<int>("SelectedIndex", -1);
        /// <summary>
        /// Derived from SelectedIndex and CurrentItems; null when the index is -1 or out of range.
        /// </summary>
        public readonly IProperty<JetPopupMenuItem> SelectedItem = PropertyValidatorFluent.EnsureReadonly(PropertyValidatorFluent.EnsureThisThread(new Property<JetPopupMenuItem>("SelectedItem", null)), myReadonlyCookie);
        [NotNull]
        public readonly SearchHost QuickSearch;
        [NotNull]
        public readonly IListEvents<IToolBarItemInfo> ToolbarButtons;

        /// <summary>
        /// settingsStore may be null and is handed to SearchHost as is; the collections must exist
        /// before InitLogging and InitDataFlow, which subscribe to them.
        /// </summary>
        public JetPopupMenuDoc([NotNull] Lifetime lifetime, [CanBeNull] ISettingsStore settingsStore)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            lifetime.AssertEverTerminated("JPMD");
            ItemsContainer = new MenuItemsContainer(lifetime);
            CurrentItems = CollectionValidator.EnsureReadonly(new ListEvents<JetPopupMenuItem>(lifetime, "CurrentItems").EnsureThisThread(), myReadonlyCookie);
            ToolbarButtons = new ListEvents<IToolBarItemInfo>(lifetime, "ToolbarButtons").EnsureThisThread();
            QuickSearch = new SearchHost(lifetime, settingsStore);
            InitLogging(lifetime);
            InitDataFlow(lifetime);
        }

        [NotNull]
        public List<JetPopupMenuItem> ApplyCurrentPassFilter([NotNull] ICollection<JetPopupMenuItem> raw)
        {
            var res = new List<JetPopupMenuItem>(raw.Count);
            res.AddRange(raw.Where(candidate => CurrentItems.Contains(candidate)));
            return res;
        }

        /// <summary>
        /// Returns false when nothing is selected; otherwise only asks the container to delete
        /// through IncomingDelete, and any change to its output list reaches CurrentItems through
        /// the bridge.
        /// </summary>
        public bool DeleteSelectedItem()
        {
            int selectedIndex = SelectedIndex.Value;
            if (selectedIndex == -1) return false;
            JetPopupMenuItem selectedItem = CurrentItems[selectedIndex];
            ItemsContainer.IncomingDelete.Fire(selectedItem);
            return true;
        }

        /// <summary>
        /// Used for diagnostics, for example in the failure log of ExecuteMnemonic.
        /// </summary>
        public string DumpItemsToString()
        {
            var sb = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(sb, XmlWriterEx.WriterSettings))
                DumpItemsToXaml(xw);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a JetPopupMenuDoc element holding a JetPopupMenuDoc.Items property element,
        /// inside which each current item writes itself.
        /// </summary>
        public void DumpItemsToXaml([NotNull] XmlWriter writer)
        {
            writer.WriteStartElement("JetPopupMenuDoc");
            writer.WriteStartElement("JetPopupMenuDoc.Items");
            foreach (JetPopupMenuItem item in CurrentItems)
                item.DumpToXaml(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns true only when exactly one shown item has the mnemonic and executing it
        /// succeeds; bMnemonicWasAccepted tells the caller the key was used even when several
        /// matches only move the selection and false is returned.
        /// </summary>
        public bool ExecuteMnemonic(char ch, out bool bMnemonicWasAccepted)
        {
            bMnemonicWasAccepted = false;

            // While quick search is active the character is left for the search, and the mnemonic
            // is neither accepted nor executed.
            if (QuickSearch.IsActive.Value) return false;

            // The mnemonic store may hold items that are not shown now, so matches are narrowed to
            // CurrentItems.
            List<JetPopupMenuItem> items = ApplyCurrentPassFilter(Mnemonics.GetItemsByMnemonic(ch));
            if (items.Count == 0) return false;
            bMnemonicWasAccepted = true;
            if (items.Count == 1)
            {
                int index = CurrentItems.IndexOf(items[0]);
                QuickSearch.CommitPendingChanges();
                // Setting the index refreshes SelectedItem through the refreshSelection signal,
                // which ExecuteSelectedItem then reads.
                SelectedIndex.Value = index;
                return ExecuteSelectedItem();
            }

            // Pick the next conflicting item.
            int selIdx = SelectedIndex.Value;
            // Count stands for "none found". nextAfterSelection is the first match after the
            // selection, firstOverall the first match overall, used for wrapping. For example,
            // matches at 2 and 5 with the selection at 5 give nextAfterSelection = Count and
            // firstOverall = 2, so the selection goes to 2.
            int nextAfterSelection = CurrentItems.Count;
            int firstOverall = CurrentItems.Count;
            foreach (JetPopupMenuItem item in items)
            {
                int idx = CurrentItems.IndexOf(item);
                if (idx > selIdx && idx < nextAfterSelection)
                    nextAfterSelection = idx;
                if (idx < firstOverall)
                    firstOverall = idx;
            }
            if (nextAfterSelection < CurrentItems.Count)
                SelectedIndex.Value = nextAfterSelection;
            else if (firstOverall < CurrentItems.Count)
                SelectedIndex.Value = firstOverall;
            else
            {
                Logger.Fail("Could not locate the conflicting items for mnemonic {0} in the list.{1}{2}", ch, Environment.NewLine, DumpItemsToString());
                SelectedIndex.Value = -1;
            }
            return false;
        }

        /// <summary>
        /// Returns false when nothing is selected or an exception is thrown, which is logged rather
        /// than passed on; a disabled item is expanded instead of executed.
        /// </summary>
        public bool ExecuteSelectedItem()
        {
            try
            {
                QuickSearch.CommitPendingChanges();
                JetPopupMenuItem selectedItem = SelectedItem.Value;
                if (selectedItem == null) return false;
                if (!selectedItem.IsEnabled) return ExpandSelectedItem();

                // Fired before IncomingExecute so its listeners run ahead of the execution
                // request.
                BeforeExecuteAction.Fire();
                ItemsContainer.IncomingExecute.Fire(selectedItem);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Only items whose Style includes MenuItemStyle.CanExpand are expanded; others give false
        /// without firing IncomingExpand.
        /// </summary>
        public bool ExpandSelectedItem()
        {
            try
            {
                QuickSearch.CommitPendingChanges();
                JetPopupMenuItem selectedItem = SelectedItem.Value;
                if (selectedItem == null) return false;
                if ((selectedItem.Style & MenuItemStyle.CanExpand) == 0) return false;
                ItemsContainer.IncomingExpand.Fire(selectedItem);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }
        }

        public enum NextItemDir
        {
            Backward,
            Forward
        }

        public enum EndBehavior
        {
            // When no more items in the desired direction, the index will remain unchanged.
            Stop,

            // When no more items in the desired direction, the index will wrap around to the first one.
            WrapAround,

            // When no more items in the desired direction, the function will not change the index, and will return -1.
            ReturnNothing
        }

        public enum AllowedItems
        {
            All,
            ItemsWithActionsOnly
        }

        /// <summary>
        /// Steps from nOriginalIndex at most Count times, so each index is visited at most once. An
        /// out-of-range start is placed just outside the list so the first step lands on the first
        /// item (forward) or last item (backward). Example: Count 4, start 3, forward, WrapAround,
        /// ItemsWithActionsOnly, only item 1 has actions: 3→4 wraps to 0 (no actions), then 1,
        /// which is returned.
        /// </summary>
        public int GetNextIndex(int nOriginalIndex, NextItemDir direction, EndBehavior endbehavior, AllowedItems alloweditems)
        {
            if (CurrentItems.Count == 0) return -1;
            // With a single item, wrapping is treated as stopping.
            if (CurrentItems.Count == 1 && endbehavior == EndBehavior.WrapAround) endbehavior = EndBehavior.Stop;

            int nIndex = nOriginalIndex;

            if (nIndex < 0 || nIndex >= CurrentItems.Count)
                nIndex = (direction == NextItemDir.Forward) ? -1 : CurrentItems.Count;

            for (int i = 0; i < CurrentItems.Count; i++)
            {
                nIndex += (direction == NextItemDir.Forward) ? 1 : -1;
                if (nIndex < 0 || nIndex >= CurrentItems.Count)
                {
                    switch (endbehavior)
                    {
                        case EndBehavior.Stop:
                            // "Falls through" to the case where no more items found in the specified direction
                            i = CurrentItems.Count;
                            continue;
                        case EndBehavior.WrapAround:
                            nIndex = (direction == NextItemDir.Forward) ? 0 : CurrentItems.Count - 1;
                            break;
                        case EndBehavior.ReturnNothing:
                            return -1;
                        default:
                            throw new ArgumentOutOfRangeException("endbehavior");
                    }
                }

                switch (alloweditems)
                {
                    case AllowedItems.All:
                        return nIndex;
                    case AllowedItems.ItemsWithActionsOnly:
                        if (CurrentItems[nIndex].IsWithActions) return nIndex;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("alloweditems");
                }
            }

            // Nothing suitable was found: a valid original index is kept, otherwise -1 is
            // returned.
            if (nOriginalIndex < 0 || nOriginalIndex >= CurrentItems.Count) return -1;
            return nOriginalIndex;
        }

        public void SelectNextItem(NextItemDir direction)
        {
            // Items without actions are skipped, so arrow keys never land on them.
            SelectedIndex.Value = GetNextIndex(SelectedIndex.Value, direction, ArrowKeysWrapAroundEnds.Value ? EndBehavior.WrapAround : EndBehavior.Stop, AllowedItems.ItemsWithActionsOnly);
        }

        private void InitDataFlow([NotNull] Lifetime lifetime)
        {
            // Ties these properties and signals to the lifetime passed to the constructor.
            lifetime.Add(ArrowKeysWrapAroundEnds);
            lifetime.Add(AutoselectFirstItem);
            lifetime.Add(BeforeExecuteAction);
            lifetime.Add(ItemChanged);
            lifetime.Add(KeyboardAcceleration);
            lifetime.Add(SelectedIndex);
            lifetime.Add(SelectedItem);
            lifetime.Add(LastSelectedItem);

            QuickSearch.CommitPendingChanges();

            // Keeps the same item selected when others are inserted or removed before it. Example:
            // selection 3, insert at 1 gives 4, remove at 1 gives 2, insert at 3 gives 4. Removing
            // the selected item keeps the index, so the next item takes its place; if it was last,
            // the index is clamped to Count - 1, which is -1 once the list is empty.
            CurrentItems.AddRemove.Advise(lifetime, args =>
                {
                    // Move the selection because the item at it has been moved (even if the selection is on it).
                    if (SelectedIndex.Value > args.Index)
                        SelectedIndex.Value += args.Action == AddRemove.Add ? 1 : -1;
                    else if (args.Action == AddRemove.Add && args.Index == SelectedIndex.Value)
                        SelectedIndex.Value++;

                    // Correct the selection if it's outside of the collection.
                    if (SelectedIndex.Value >= CurrentItems.Count)
                        SelectedIndex.Value = CurrentItems.Count - 1;
                });

            // Autoselect the first enabled added item.
            // Setting its value to false before showing is the best way to prevent any selection.
            bool bSelectNextAddedItem = true;
            // The inner subscription exists only while AutoselectFirstItem is true;
            // bSelectNextAddedItem is shared with the handler registered below.
            AutoselectFirstItem.WhenTrue(lifetime, lifetimeWhenAutoselect =>
                CurrentItems.AddRemove.Advise(lifetimeWhenAutoselect, args =>
                            {
                                // Filter.Clear() fires a few AddRemove.Remove events, followed by a single AddRemove.Add event
                                // (the added MenuItemSeparator). We want to avoid selecting this separator.
                                if (args.Collection.Count == 0)
                                {
                                    // An emptied list re-arms autoselection for the next enabled
                                    // item that is added.
                                    bSelectNextAddedItem = true;
                                    return;
                                }

                                if (bSelectNextAddedItem && args.Action == AddRemove.Add && (args.Value.Style & MenuItemStyle.Enabled) != 0)
                                {
                                    // Cleared so that later additions do not move the selection
                                    // again.
                                    bSelectNextAddedItem = false;
                                    SelectedIndex.Value = args.Index;
                                }
                            }));

            // Re-arms autoselection whenever AutoselectFirstItem turns true.
            AutoselectFirstItem.Change.Advise_RaisingFront(lifetime, () => bSelectNextAddedItem = true);

            // Runs before the change is applied: -1 is always allowed, any other value must lie in
            // [0, Count), otherwise a PropertyValidationException is thrown.
            SelectedIndex.BeforeChange.Advise(lifetime, args =>
                {
                    if (args.New == -1) return;
                    if (args.New < 0)
                        throw new PropertyValidationException(args.Property, args.New, "The index must not be negative (besides the -1 value).");
                    if (args.New >= CurrentItems.Count) throw new PropertyValidationException(args.Property, args.New, "The index must not fall beyond the items collection.");
                });

            // ItemChanged is raised for both the newly selected and the previously selected index,
            // so listeners can update both items.
            SelectedIndex.Change.Advise_HasNew(lifetime, args =>
                    {
                        if (args.New != -1)
                            ItemChanged.Fire(new ItemIndexEventArgs(args.New, CurrentItems[args.New]));
                    });
            SelectedIndex.Change.Advise_HasOld(lifetime, args =>
                    {
                        // The old index is checked against Count because the list may have shrunk
                        // since it was set.
                        if (args.Old != -1 && args.Old < CurrentItems.Count)
                            ItemChanged.Fire(new ItemIndexEventArgs(args.Old, CurrentItems[args.Old]));
                    });

            // Identity mapping with a filter that accepts every item; it writes into the readonly
            // CurrentItems using the private token.
            new ListBridge<JetPopupMenuItem, JetPopupMenuItem>(lifetime, ItemsContainer.OutputItems, CurrentItems, JetFunc<JetPopupMenuItem>.Identity, JetFunc<JetPopupMenuItem>.True, default(ListBridge.MappingInfo), myReadonlyCookie);

            // SelectedItem is recomputed on index changes and on list changes, because an
            // insertion or removal can change which item sits at an unchanged index.
            var refreshSelection = new SimpleSignal(lifetime, "UpdateSelectedItem");
            refreshSelection.Advise(lifetime, () => SelectedItem.SetValue(SelectedIndex.Value >= 0 && SelectedIndex.Value < CurrentItems.Count ? CurrentItems[SelectedIndex.Value] : null, myReadonlyCookie));
            SelectedIndex.Change.FlowInto(lifetime, refreshSelection);
            CurrentItems.AddRemove.FlowInto(lifetime, refreshSelection);

            // Only non-null selections are recorded, so LastSelectedItem outlives a cleared
            // selection.
            SelectedItem.Change.Advise_NewNotNull(lifetime, args => LastSelectedItem.SetValue(args.New, myReadonlyCookie));
            CurrentItems.AddRemove.Advise_Remove(lifetime, args =>
                    {
                        // Clears LastSelectedItem only once its item is no longer in CurrentItems.
                        if (!CurrentItems.Contains(LastSelectedItem.Value)) LastSelectedItem.SetValue(null, myReadonlyCookie);
                    });

            // Select the first item with actions once the container is no longer busy.
            var delayedSelectFirst = new SimpleSignal(lifetime, "SelectFirstEnabledItem");
            // Fires each time the container goes from busy to not busy.
            ItemsContainer.IsBusy.Change.Advise_FallingFront(lifetime, delayedSelectFirst.Fire);
            delayedSelectFirst.Advise(lifetime, () =>
                {
                    // Starting from -1 with Stop, GetNextIndex returns the first item with
                    // actions, or -1 if none has them.
                    if (CurrentItems.Count > 0)
                        SelectedIndex.Value = GetNextIndex(-1, NextItemDir.Forward, EndBehavior.Stop, AllowedItems.ItemsWithActionsOnly);
                });
            // Fired once right away so items already present get a selection without waiting for
            // IsBusy to change.
            delayedSelectFirst.Fire();
        }

        private void InitLogging([NotNull] Lifetime lifetime)
        {
            // Without JetPopupMenu.OptionTrace no logging subscriptions are made.
            if (!JetPopupMenu.OptionTrace)
                return;

            ItemChanged.Advise(lifetime, args => Logger.LogMessage("[JetPopupMenuDoc] ItemChanged for #{0}, {1}.", args.Index, args.Item.DisplayName));
            SelectedIndex.LogChanges(lifetime, this);
            CurrentItems.CreateCount(lifetime).LogChanges(lifetime, this);
            BeforeExecuteAction.LogFirings(lifetime, this);
            QuickSearch.IsPending.LogChanges(lifetime, GetType().Name + ".QuickSearch.IsPending");
        }

        /// <summary>
        /// Pairs an index with the item found at that index in CurrentItems when ItemChanged fired.
        /// </summary>
        public class ItemIndexEventArgs : EventArgs
        {
            protected readonly int myIndex;
            protected readonly JetPopupMenuItem myItem;

            public ItemIndexEventArgs(int index, JetPopupMenuItem item)
            {
                myIndex = index;
                myItem = item;
            }

            public int Index
            {
                get { return myIndex; }
            }

            public JetPopupMenuItem Item
            {
                get { return myItem; }
            }
        }
    }
}
