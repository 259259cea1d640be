/*
 * Exposes a popup menu's title area to UI Automation as a three-level tree: a root for the title
 * view, one toolbar fragment beneath it, and one fragment per toolbar item. The static constructor
 * registers a factory keyed by the title view type, which builds a fresh root for each request and
 * hands it back through the request's window message parameters. The root owns the toolbar
 * fragment, and the toolbar fragment caches item fragments per item view, so navigation within one
 * root returns the same objects. Focus, selection and invocation all act through the toolbar's
 * SelectedIndex and ExecuteSelectedItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using JetBrains.Annotations;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Collections;
using Point = System.Drawing.Point;

namespace JetBrains.UI.Avalon.Controls.Automation.Providers
{
  public class JetPopupMenuTitleViewAutomationProvider : IRawElementProviderFragmentRoot
  {
    public readonly JetPopupMenuTitleView TitleView;
    private readonly ToolbarViewFragment myToolbarViewFragment;

    static JetPopupMenuTitleViewAutomationProvider()
    {
      // Runs when AutomationProviders.Initialize forces this class constructor. Each request gets
      // a new provider, so the item cache below lives only as long as that provider.
      AutomationProvidersRegistry.Items.Add(typeof(JetPopupMenuTitleView), request => AutomationInteropProvider.ReturnRawElementProvider(request.Hwnd, request.WParam, request.LParam, new JetPopupMenuTitleViewAutomationProvider((JetPopupMenuTitleView)request.Owner)));
    }

    private JetPopupMenuTitleViewAutomationProvider([NotNull] JetPopupMenuTitleView titleview)
    {
      if (titleview == null) throw new ArgumentNullException("titleview");

      TitleView = titleview;

      myToolbarViewFragment = new ToolbarViewFragment(this);
    }

    #region Implementation of IRawElementProviderFragmentRoot

    /// <summary>
    /// For points outside the toolbar's screen bounds the toolbar returns null, so the root answers
    /// for itself.
    /// </summary>
    public IRawElementProviderFragment ElementProviderFromPoint(double x, double y)
    {
      return myToolbarViewFragment.ElementProviderFromPoint(x, y) ?? this;
    }

    public IRawElementProviderSimple[] GetEmbeddedFragmentRoots()
    {
      return null;
    }

    /// <summary>
    /// The toolbar maps the selected index to an item fragment; no selection or an out-of-range
    /// index gives null.
    /// </summary>
    public IRawElementProviderFragment GetFocus()
    {
      return myToolbarViewFragment.GetFocus();
    }

    public object GetPatternProvider(int patternId)
    {
      return null;
    }

    public object GetPropertyValue(int propertyId)
    {
      if (propertyId == AutomationElementIdentifiers.AutomationIdProperty.Id)
        return "Custom";

      if (propertyId == AutomationElementIdentifiers.ControlTypeProperty.Id)
        return ControlType.List.Id;

      // The caption is appended only when it is not the default value; otherwise the name is the
      // bare prefix followed by a space.
      if (propertyId == AutomationElementIdentifiers.NameProperty.Id)
        return "[JetPopupMenuTitleView] " + (TitleView.MenuView.Caption.Value.ToStringIfNonDefault() ?? "");

      if (propertyId == AutomationElementIdentifiers.IsControlElementProperty.Id)
        return true;

      return null;
    }

    public int[] GetRuntimeId()
    {
      return null;
    }

    public IRawElementProviderFragment Navigate(NavigateDirection direction)
    {
      switch (direction)
      {
        // As the fragment root hosted by the window it has no parent or siblings, and its only
        // child is the toolbar fragment, which is therefore both the first and the last child.
        case NavigateDirection.Parent: return null;
        case NavigateDirection.NextSibling: return null;
        case NavigateDirection.PreviousSibling: return null;
        case NavigateDirection.FirstChild: return myToolbarViewFragment;
        case NavigateDirection.LastChild: return myToolbarViewFragment;

        default: throw new ArgumentOutOfRangeException("direction");
      }
    }

    public void SetFocus()
    {
      // Focus lands on the first toolbar item; with no items, the selection is left unchanged.
      if (TitleView.Toolbar.Items.Count > 0)
        TitleView.Toolbar.SelectedIndex.Value = 0;
    }

    public System.Windows.Rect BoundingRectangle
    {
      // An empty rectangle; the on-screen area comes from the host provider built from the window
      // handle.
      get { return System.Windows.Rect.Empty; }
    }

    public IRawElementProviderFragmentRoot FragmentRoot
    {
      get { return this; }
    }

    public IRawElementProviderSimple HostRawElementProvider
    {
      get { return AutomationInteropProvider.HostProviderFromHandle(TitleView.Handle); }
    }

    public ProviderOptions ProviderOptions
    {
      get { return ProviderOptions.ServerSideProvider; }
    }

    #endregion

    private class ToolbarItemViewFragment : IRawElementProviderFragment, IInvokeProvider
    {
      private readonly JetPopupMenuToolbarItemView ItemView;
      private readonly ToolbarViewFragment ToolbarViewFragment;

      public ToolbarItemViewFragment([NotNull] JetPopupMenuToolbarItemView itemview, [NotNull] ToolbarViewFragment toolbarViewFragment)
      {
        if (toolbarViewFragment == null) throw new ArgumentNullException("toolbarViewFragment");
        if (itemview == null) throw new ArgumentNullException("itemview");

        ToolbarViewFragment = toolbarViewFragment;
        ItemView = itemview;
      }

      [NotNull]
      public JetPopupMenuTitleView TitleView
      {
        get { return ToolbarViewFragment.TitleView; }
      }

      /// <summary>
      /// The index is looked up on each call rather than stored, so it follows changes to the
      /// toolbar's item list; it is -1 when the item is no longer in the list.
      /// </summary>
      private int GetMyIndex()
      {
        return TitleView.Toolbar.ItemViews.IndexOf(ItemView);
      }

      public void Invoke()
      {
        // Selection must move to this item first, because ExecuteSelectedItem runs whichever item
        // is currently selected.
        SetFocus();
        TitleView.Toolbar.ExecuteSelectedItem();
      }

      public IRawElementProviderSimple[] GetEmbeddedFragmentRoots()
      {
        return null;
      }

      public object GetPatternProvider(int patternId)
      {
        if (patternId == InvokePatternIdentifiers.Pattern.Id)
          return this;

        return null;
      }

      public object GetPropertyValue(int propertyId)
      {
        if (propertyId == AutomationElementIdentifiers.AutomationIdProperty.Id)
          return ItemView.GetType().Name;

        if (propertyId == AutomationElementIdentifiers.NameProperty.Id)
        {
          var builder = new StringBuilder();
          builder.Append("[JetPopupMenuToolbarView]");

          // Example: presentation text "Filter" and tooltip "Show all" give
          // "[JetPopupMenuToolbarView] Filter Show all". Each part and its leading space are
          // skipped when empty.
          if (ItemView.ExternalInfo.Presentation.Value != null && !RichText.RichText.IsNullOrEmpty(ItemView.ExternalInfo.Presentation.Value.RichText))
          {
            builder.Append(" ");
            builder.Append(ItemView.ExternalInfo.Presentation.Value.RichText.Text);
          }

          if (!RichText.RichText.IsNullOrEmpty(ItemView.ExternalInfo.TooltipText))
          {
            builder.Append(" ");
            builder.Append(ItemView.ExternalInfo.TooltipText.Text);
          }

          return builder.ToString();
        }

        if (propertyId == AutomationElementIdentifiers.IsInvokePatternAvailableProperty.Id)
          return true;

        if (propertyId == AutomationElementIdentifiers.ControlTypeProperty.Id)
          return ControlType.Button.Id;

        if (propertyId == AutomationElementIdentifiers.IsControlElementProperty.Id)
          return true;

        return null;
      }

      public int[] GetRuntimeId()
      {
        // The item view's hash code tells items apart; the leading constant is shared with the
        // toolbar fragment's id.
        return new[]
               {
                 3, ItemView.GetHashCode()
               };
      }

      public IRawElementProviderFragment Navigate(NavigateDirection direction)
      {
        switch (direction)
        {
          case NavigateDirection.Parent: return ToolbarViewFragment;
          // Siblings are the neighbouring indices. TryGetProviderForItem returns null past either
          // end; for example, PreviousSibling of item 0 asks for index -1.
          case NavigateDirection.NextSibling: return ToolbarViewFragment.TryGetProviderForItem(GetMyIndex() + 1);
          case NavigateDirection.PreviousSibling: return ToolbarViewFragment.TryGetProviderForItem(GetMyIndex() - 1);
          case NavigateDirection.FirstChild: return null;
          case NavigateDirection.LastChild: return null;

          default: throw new ArgumentOutOfRangeException("direction");
        }
      }

      public void SetFocus()
      {
        TitleView.Toolbar.SelectedIndex.Value = GetMyIndex();
      }

      public System.Windows.Rect BoundingRectangle
      {
        // Item bounds are in the title view's client coordinates; they are mapped to screen pixels
        // and then to a 96-DPI WPF rectangle.
        get { return TitleView.RectangleToScreen(ItemView.Bounds).ToAvalonRect96(); }
      }

      public IRawElementProviderFragmentRoot FragmentRoot
      {
        // Resolves through the toolbar fragment to the title view root.
        get { return ToolbarViewFragment.FragmentRoot; }
      }

      public IRawElementProviderSimple HostRawElementProvider
      {
        get { return null; }
      }

      public ProviderOptions ProviderOptions
      {
        get { return ProviderOptions.ServerSideProvider; }
      }
    }

    internal class ToolbarViewFragment : IRawElementProviderFragment, IInvokeProvider
    {
      [NotNull]
      public readonly JetPopupMenuTitleViewAutomationProvider TitleViewAutomationProvider;

      /// <summary>
      /// Holds one fragment per item view, so repeated navigation and hit tests return the same
      /// provider object for an item.
      /// </summary>
      private readonly Dictionary<JetPopupMenuToolbarItemView, ToolbarItemViewFragment> myMapItemViewToProvider = new Dictionary<JetPopupMenuToolbarItemView, ToolbarItemViewFragment>();

      public ToolbarViewFragment([NotNull] JetPopupMenuTitleViewAutomationProvider titleViewAutomationProvider)
      {
        if (titleViewAutomationProvider == null) throw new ArgumentNullException("titleViewAutomationProvider");

        TitleViewAutomationProvider = titleViewAutomationProvider;
      }

      [NotNull]
      public JetPopupMenuTitleView TitleView
      {
        get { return TitleViewAutomationProvider.TitleView; }
      }

      public IRawElementProviderFragment ElementProviderFromPoint(double x, double y)
      {
        // The point arrives in screen coordinates. Converting it at 96 DPI to client coordinates
        // puts it in the same space as the item bounds.
        if (!BoundingRectangle.Contains(x, y))
          return null;

        Point ptClient = TitleView.PointToClient(new System.Windows.Point(x, y).ToWinFormsPoint96());
        // Returns the first item whose bounds contain the point, or the toolbar itself when the
        // point falls between items.
        return TitleView.Toolbar.ItemViews.Where(itemview => itemview.Bounds.Contains(ptClient)).Take(1).Select(itemview => TryGetProviderForItem(itemview)).FirstOrDefault() ?? this;
      }

      public IRawElementProviderFragment GetFocus()
      {
        return TryGetProviderForItem(TitleView.Toolbar.SelectedIndex.Value);
      }

      [CanBeNull]
      public IRawElementProviderFragment TryGetProviderForItem(int index)
      {
        // The range check covers both ends. Callers can pass index ± 1, -1 for an unselected
        // toolbar, or Count - 1 on an empty toolbar, and get null.
        if (index < 0 || index >= TitleView.Toolbar.ItemViews.Count)
          return null;

        return TryGetProviderForItem(TitleView.Toolbar.ItemViews[index]);
      }

      [CanBeNull]
      private IRawElementProviderFragment TryGetProviderForItem([NotNull] JetPopupMenuToolbarItemView itemview)
      {
        if (itemview == null) throw new ArgumentNullException("itemview");

        // GetOrCreateValue builds the fragment only on the first request for this item view.
        return myMapItemViewToProvider.GetOrCreateValue(itemview, () => new ToolbarItemViewFragment(itemview, this));
      }

      public void Invoke()
      {
        // Unlike the item fragment, this does not change the selection; it runs the item that is
        // already selected.
        TitleView.Toolbar.ExecuteSelectedItem();
      }

      public IRawElementProviderSimple[] GetEmbeddedFragmentRoots()
      {
        return null;
      }

      public object GetPatternProvider(int patternId)
      {
        if (patternId == InvokePatternIdentifiers.Pattern.Id)
          return this;

        return null;
      }

      public object GetPropertyValue(int propertyId)
      {
        if (propertyId == AutomationElementIdentifiers.AutomationIdProperty.Id)
          return TitleView.Toolbar.GetType().Name;

        if (propertyId == AutomationElementIdentifiers.ControlTypeProperty.Id)
          return ControlType.ToolBar.Id;

        if (propertyId == AutomationElementIdentifiers.NameProperty.Id)
          return "[JetPopupMenuToolbarView]";

        if (propertyId == AutomationElementIdentifiers.IsInvokePatternAvailableProperty.Id)
          return true;

        if (propertyId == AutomationElementIdentifiers.IsControlElementProperty.Id)
          return true;

        return null;
      }

      public int[] GetRuntimeId()
      {
        // A fixed id: every toolbar fragment returns the same pair, whichever title view it
        // belongs to.
        return new[]
               {
                 3, 7
               };
      }

      public IRawElementProviderFragment Navigate(NavigateDirection direction)
      {
        switch (direction)
        {
          case NavigateDirection.Parent: return TitleViewAutomationProvider;
          case NavigateDirection.NextSibling: return null;
          case NavigateDirection.PreviousSibling: return null;
          case NavigateDirection.FirstChild: return TryGetProviderForItem(0);
          // With no items, Count - 1 is -1 and the range check yields null, just as FirstChild
          // does.
          case NavigateDirection.LastChild: return TryGetProviderForItem(TitleView.Toolbar.ItemViews.Count - 1);

          default: throw new ArgumentOutOfRangeException("direction");
        }
      }

      public void SetFocus()
      {
        if (TitleView.Toolbar.Items.Count > 0)
          TitleView.Toolbar.SelectedIndex.Value = 0;
      }

      public System.Windows.Rect BoundingRectangle
      {
        // Toolbar bounds are in title view client coordinates and are mapped to the screen, then
        // to a 96-DPI WPF rectangle; ElementProviderFromPoint tests points against this rectangle.
        get { return TitleView.RectangleToScreen(TitleView.Toolbar.Bounds).ToAvalonRect96(); }
      }

      public IRawElementProviderFragmentRoot FragmentRoot
      {
        get { return TitleViewAutomationProvider; }
      }

      public IRawElementProviderSimple HostRawElementProvider
      {
        // Null, as for items: only the root provider is tied to a window handle.
        get { return null; }
      }

      public ProviderOptions ProviderOptions
      {
        get { return ProviderOptions.ServerSideProvider; }
      }
    }
  }
}
