/*
 * Builds an editor for a list of strings: a caption label, an Add/Edit/Remove tool strip and a
 * list view, placed in the three rows of a table. The Items property holds the data. Tool strip
 * actions change the list view directly and then write a new array to Items, tagged with a shared
 * change token. The Items change handler ignores changes that carry that token; for any other
 * change it rebuilds the list view and restores the selection and focus by string value. Each list
 * item keeps its string in Tag and uses image index 0, which ItemIcon fills. Every subscription is
 * bound to the lifetime obtained for this control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls.Validation;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CommonDialogs;
using JetBrains.UI.Icons;
using static JetBrains.UI.Options.Helpers.Controls;
using JetBrains.UI.Resources;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
  /// <summary>
  /// Provides a control for viewing/editing list of strings.
  /// </summary>
  public class StringCollectionEdit : SafeTableLayoutPanel
  {
    private readonly Lifetime myLifetime;
    private readonly IWin32Window myMainWindow;
    private readonly IApplicationDescriptor myProduct;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    private readonly FormValidators myFormValidators;

    /// <summary>
    /// Passed as the change cookie whenever this control writes Items itself; the Items handler
    /// compares it by reference, so those writes don't rebuild the list view.
    /// </summary>
    private static readonly object myInternalChangeToken = new object();

    /// <summary>
    /// Text next to the control.
    /// </summary>
    [NotNull]
    public readonly Property<string> Caption = new Property<string>("StringCollectionEdit.Caption", @"List of strings:");

    /// <summary>
    /// Identifier for icons used for item strings
    /// </summary>
    [CanBeNull]
    public readonly Property<IconId> ItemIcon = new Property<IconId>("StringCollectionEdit.ItemIcon", null);

    /// <summary>
    /// Items of collection.
    /// </summary>
    [NotNull]
    public readonly Property<string[]> Items = new Property<string[]>("StringCollectionEdit.Items", EmptyArray<string>.Instance);

    /// <summary>
    /// Uses the common Create, Edit and Remove icons for the three tool strip buttons.
    /// </summary>
    public StringCollectionEdit([NotNull] string caption, IconId itemicon, [NotNull] IMainWindow ownerwin, [NotNull] IApplicationDescriptor product, [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] FormValidators formValidators, IThemedIconManager themedIconManager)
      : this(caption, itemicon, ownerwin, product, windowsMessageHookManager, formValidators, CommonThemedIcons.Create.Id, CommonThemedIcons.Edit.Id, CommonThemedIcons.Remove.Id, themedIconManager)
    {
    }

    public StringCollectionEdit([NotNull] IWin32Window ownerwin, [NotNull] IApplicationDescriptor product, [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] FormValidators formValidators, IThemedIconManager themedIconManager)
      : this(ownerwin, product, windowsMessageHookManager, formValidators, CommonThemedIcons.Create.Id, CommonThemedIcons.Edit.Id, CommonThemedIcons.Remove.Id, themedIconManager)
    {
    }

    /// <summary>
    /// The chained constructor builds the view first; the caption and the item icon are then set
    /// through their properties, whose bindings update the label and the image list.
    /// </summary>
    public StringCollectionEdit([NotNull] string caption, IconId itemicon, [NotNull] IMainWindow ownerwin, [NotNull] IApplicationDescriptor product, [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] FormValidators formValidators, IconId addImage, IconId editImage, IconId removeImage, IThemedIconManager themedIconManager)
      : this(ownerwin, product, windowsMessageHookManager, formValidators, addImage, editImage, removeImage, themedIconManager)
    {
      if (caption == null)
        throw new ArgumentNullException("caption");

      Caption.Value = caption;
      ItemIcon.Value = itemicon;
    }

    public StringCollectionEdit([NotNull] IWin32Window ownerwin, [NotNull] IApplicationDescriptor product, [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] FormValidators formValidators, IconId addImage, IconId editImage, IconId removeImage, IThemedIconManager themedIconManager)
    {
      if (ownerwin == null) throw new ArgumentNullException("ownerwin");
      if (product == null) throw new ArgumentNullException("product");
      if (windowsMessageHookManager == null) throw new ArgumentNullException("windowsMessageHookManager");
      if (formValidators == null) throw new ArgumentNullException("formValidators");

      // Bounds every binding and subscription made in InitView, and the disposal of the image
      // list.
      myLifetime = this.DefineWinFormsLifetime();

      myMainWindow = ownerwin;
      myProduct = product;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myFormValidators = formValidators;

      InitView(myLifetime, themedIconManager, addImage, editImage, removeImage);
    }

    private void AddNewItem(ListView listItems)
    {
      var screenLocation = listItems.PointToScreen(new Point());
      // The prompt opens at the list view's top-left corner on screen. Its validator returns null
      // for any non-empty string and an error message for an empty one.
      var promptForm = new PromptWinForm(myMainWindow, @"Add New Item", @"New item:", "",
        s => s.Length > 0 ? null : @"The string must not be empty.",
        myProduct, myWindowsMessageHookManager, myFormValidators)
                         {
                           Left = screenLocation.X,
                           Top = screenLocation.Y,
                         };

      if (!promptForm.ShowDialog())
        return;

      string newItem = promptForm.Value;
      listItems.Items.Add(new ListViewItem(newItem, 0) {Tag = newItem});

      // Appends the new string to the end of Items and keeps duplicates. The token stops the Items
      // handler from rebuilding the list view that was just updated.
      Items.SetValue(CollectionUtil.EnumerateAll(Items.Value, new[] {newItem}).ToArray(), myInternalChangeToken);
    }

    private void EditSelectedItem([NotNull] ListView listItems)
    {
      if (listItems == null)
        throw new ArgumentNullException("listItems");

      // Editing needs exactly one selected item; otherwise the user gets a message and nothing
      // changes.
      if (listItems.SelectedItems.Count == 0)
      {
        JetBrains.Util.MessageBox.ShowInfo("Select an item to edit.");
        return;
      }

      if (listItems.SelectedItems.Count > 1)
      {
        JetBrains.Util.MessageBox.ShowInfo("Multiple selection cannot be edited.");
        return;
      }

      var item = listItems.SelectedItems[0];

      // The old value comes from Tag, not Text, because every list item's Tag holds its string as
      // stored in Items.
      string sItemTextOld = (string) item.Tag;

      var screenLocation = listItems.PointToScreen(new Point());
      var promptForm = new PromptWinForm(myMainWindow, @"Edit Item", @"Item text:", sItemTextOld,
        s => s.Length > 0 ? null : @"The string must not be empty.",
        myProduct, myWindowsMessageHookManager, myFormValidators)
                         {
                           Left = screenLocation.X,
                           Top = screenLocation.Y,
                         };

      if (!promptForm.ShowDialog())
        return;

      string sItemTextNew = promptForm.Value;

      item.Text = sItemTextNew;
      item.Tag = sItemTextNew;

      // Every entry equal to the old text is replaced, not only one: Items {"a", "b", "a"}, with
      // one "a" edited to "c", becomes {"c", "b", "c"}.
      Items.SetValue(
        Items.Value.Select(str => str == sItemTextOld ? sItemTextNew : str).ToArray(),
        myInternalChangeToken);
    }


    private void InitView(Lifetime lifetime, IThemedIconManager themedIconManager, IconId iconAdd, IconId iconEdit, IconId iconRemove)
    {
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Margin = Padding = new Padding();
      Dock = DockStyle.Fill;
      
      // One full-width column. The caption and tool strip rows size to their content, and the list
      // view row takes the remaining height.
      ColumnStyles.Insert(0, new ColumnStyle(SizeType.Percent, 100));
      RowStyles.Insert(0, new RowStyle(SizeType.AutoSize));
      RowStyles.Insert(1, new RowStyle(SizeType.AutoSize));
      RowStyles.Insert(2, new RowStyle(SizeType.Percent, 100));

      // Declared before the tool strip so its click handlers can capture the variable; it is
      // assigned below, before any click can run them.
      ListView listItems = null;
      {
        var caption = new JetBrains.UI.Options.Helpers.Controls.Label();
        Controls.Add(caption, 0, 0);
        Caption.FlowInto(lifetime, caption.Text);
        caption.Margin += new Padding(0, 0, 0, 3);
      }
      {
        const bool autoEnabled = false;
        // Flow layout with overflow turned off wraps the buttons onto new lines instead of hiding
        // any of them in an overflow menu.
        var toolStrip = new ToolStrip
                          {
                            Margin = new Padding(),
                            Padding = new Padding(),
                            AutoSize = true,
                            CanOverflow = false,
                            Dock = DockStyle.Fill,
                            LayoutStyle = ToolStripLayoutStyle.Flow,
                            TabStop = true,
                          };
        Controls.Add(toolStrip, 0, 1);
        toolStrip.Items.Add("Add", themedIconManager.Icons[iconAdd].CurrentGdipBitmapNotSure(),
          (param0, param1) => AddNewItem(listItems));

        // Selection flags set in SelectedIndexChanged below. They drive the Enabled state of Edit,
        // which needs exactly one selected item, and of Remove, which needs one or more.
        var propHaveAnySelection = new Property<bool>("HaveAnySelection", false);
        var propHaveSingleSelection = new Property<bool>("HaveSingleSelection", false);
        var itemEdit = toolStrip.Items.Add("Edit", themedIconManager.Icons[iconEdit].CurrentGdipBitmapNotSure(),
          (param0, param1) => EditSelectedItem(listItems));
        propHaveSingleSelection.FlowInto(lifetime, WinFormsProperty.Create(lifetime, itemEdit, @_ => @_.Enabled, autoEnabled));
        var itemRemove = toolStrip.Items.Add("Remove", themedIconManager.Icons[iconRemove].CurrentGdipBitmapNotSure(),
          (param0, param1) => RemoveSelectedItem(listItems));
        propHaveAnySelection.FlowInto(lifetime, WinFormsProperty.Create(lifetime, itemRemove, @_ => @_.Enabled, autoEnabled));
        

        listItems = new ListView
                        {
                          Margin = new Padding(),
                          Padding = new Padding(),
                          Dock = DockStyle.Fill,
                          View = View.List,
                        };
        Controls.Add(listItems, 0, 2);

        listItems.SelectedIndexChanged += (param0, param1) =>
                                            {
                                              propHaveAnySelection.Value = (listItems.SelectedIndices.Count != 0);
                                              propHaveSingleSelection.Value = (listItems.SelectedIndices.Count == 1);
                                            };

        // Handles changes to Items; a change carrying the internal token is skipped because the
        // list view already matches it.
        Items.Change.Advise_HasNew(lifetime, args =>
          {
            if (myInternalChangeToken == args.Cookie) return;

            // Selection and focus are saved as strings because the list items are recreated and
            // the old ListViewItem objects are discarded.
            var selectedItems = new JetHashSet<string>(
              (from ListViewItem item in listItems.SelectedItems
              select item.Tag).Cast<string>());

            string focusedStr = (listItems.FocusedItem != null) ? (string) listItems.FocusedItem.Tag : null;

            listItems.Items.Clear();
            listItems.Items.AddRange(
                 args.New.Select(str => new ListViewItem(str, 0) { Tag = str }).ToArray());

            // Restores the selection by value, so every item whose string was selected is selected
            // again. With "b" selected and new items {"a", "b", "b"}, indices 1 and 2 are
            // selected, and focus ends on index 2, the last match.
            for (int k = 0; k < listItems.Items.Count; k++)
            {
              if (selectedItems.Contains((string) listItems.Items[k].Tag))
                listItems.SelectedIndices.Add(k);

              if (focusedStr != null && focusedStr == (string) listItems.Items[k].Tag)
                listItems.FocusedItem = listItems.Items[k];
            }
          });

        ItemIcon.Change.Advise_HasNew(lifetime, args =>
          {
            // The image list is created once and disposed when the lifetime ends.
            if (listItems.SmallImageList == null)
            {
              listItems.SmallImageList = new ImageList();
              lifetime.AddDispose(listItems.SmallImageList);
            }

            // Holds at most one image, the one at index 0 that every list item uses; a null icon
            // leaves the list empty.
            listItems.SmallImageList.Images.Clear();

            if (args.New != null)
              listItems.SmallImageList.Images.Add(themedIconManager.Icons[args.New].CurrentGdipBitmapNotSure());

          });
      }
    }

    private void RemoveSelectedItem([NotNull] ListView listItems)
    {
      if (listItems == null)
        throw new ArgumentNullException("listItems");

      // The selection is copied to an array first because removing items changes SelectedItems
      // during the loop.
      var selectedItems = listItems.SelectedItems.Cast<ListViewItem>().ToArray();
      var hashStringsToDelete = new JetHashSet<string>(
                                  (from ListViewItem item in selectedItems select item.Tag).Cast<string>());
      foreach (var item in selectedItems)
        listItems.Items.Remove(item);

      // If the list view still reports a focused item, that item is selected, so a selection
      // remains after the removal.
      int focusedIndex = (listItems.FocusedItem != null) ? listItems.Items.IndexOf(listItems.FocusedItem) : -1;
      if (focusedIndex != -1)
        listItems.SelectedIndices.Add(focusedIndex);

      // Drops every Items entry equal to any removed string, including equal entries that were not
      // selected.
      Items.SetValue(Items.Value.Where(str => !hashStringsToDelete.Contains(str)).ToArray(),
        myInternalChangeToken);
    }
  }
}
