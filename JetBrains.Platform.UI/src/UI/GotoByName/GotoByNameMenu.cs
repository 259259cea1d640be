/*
 * Builds and shows a "go to by name" popup menu for a GotoByNameModel. Model items pass through a
 * MenuItemsFilter into a popup menu document, and the quick-search string flows back into the
 * model's filter text. Execute requests from the filter go into the model's IncomingExecuteItem.
 * Every binding hangs off one lifetime, which ends when an item is executed, when
 * CloseBeforeExecute turns true, when the window closes, or when the window cannot be shown.
 * Static helpers then bind the editbox colour, Enter handling, a checkbox-or-label extension
 * control and a busy hourglass glyph onto the view.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.ActionManagement;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Controls.GotoByName;
using JetBrains.UI.Icons;
using static JetBrains.UI.Options.Helpers.Controls;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using JetBrains.WindowManagement;
using Timer = JetBrains.UI.Options.Helpers.Controls.Timer;
using Label = JetBrains.UI.Options.Helpers.Controls.Label;

namespace JetBrains.UI.GotoByName
{
  public class GotoByNameMenu
  {
    /// <summary>
    /// One static token shared by all instances; only code holding it can set MenuView and
    /// PopupWindow, so outside callers see both properties as read-only.
    /// </summary>
    [NotNull] private static readonly StandardPreconditions.ReadonlyToken myReadonlyToken = new StandardPreconditions.ReadonlyToken("GotoByNameMenu");
    /// <summary>
    /// Set only at the end of the constructor, and only if the lifetime survived showing the
    /// window; otherwise it stays unset.
    /// </summary>
    [NotNull] public readonly IProperty<JetPopupMenuView> MenuView = new Property<JetPopupMenuView>("MenuView").EnsureReadonly(myReadonlyToken);
    [NotNull] public readonly IProperty<IPopupWindow> PopupWindow = new Property<IPopupWindow>("PopupWindow").EnsureReadonly(myReadonlyToken);

    /// <summary>
    /// The steps run in order: filter, then document, then view, then window. The termination
    /// handlers are attached before ShowWindow, and the read-only properties are set last.
    /// </summary>
    public GotoByNameMenu(
      LifetimeDefinition lifetimeDefinition, 
      GotoByNameModel model,
      IThreading invocator, 
      JetBrains.Application.Settings.ISettingsStore settings,
      ITooltipManager tooltipman,
      IWin32Window ownerwin, 
      PopupWindowManager.PopupWindowManager popupWindowManager,
      WindowsMessageHookManager windowsMessageHookManager,
      MainWindowPopupWindowContext mainWindowPopupWindowContext,
      [CanBeNull] GotoByNameDataConstants.SearchTextData initialSearchTextData,
      IActionManager actionManager,
      IShortcutManager shortcutManager,
      JetBrains.UI.Theming.ITheming theming)
    {
      // Only model is checked for null here.
      if (model == null)
        throw new ArgumentNullException("model");
      Lifetime lifetime = lifetimeDefinition.Lifetime;

      // menu items list
      var menuItemsFilter = new MenuItemsFilter(lifetime, "GotoByNameItems");
      // The filter shows the model's items, sends execute requests back to the model, and reports
      // busy whenever the model is not ready.
      model.Items.BridgeInto(lifetime, menuItemsFilter.OutputItems);
      menuItemsFilter.IncomingExecute.FlowInto(lifetime, model.IncomingExecuteItem);
      model.IsReady.Invert(lifetime).FlowInto(lifetime, menuItemsFilter.IsBusy);

      // menu document
      var document = new JetPopupMenuDoc(lifetime, settings);
      document.QuickSearch.IsAlwaysActive.Value = true;   // init filter in any case
      // The input is seeded with the model's current filter text and committed before SearchString
      // is bound into model.FilterText by the flow that follows.
      document.QuickSearch.InputString.Value = model.FilterText.Value;
      document.QuickSearch.CommitPendingChanges();
      document.QuickSearch.SearchString.FlowInto(lifetime, model.FilterText);
      document.ItemsContainer.Filters.Add(menuItemsFilter);
      document.QuickSearch.InputString.Change.Advise(lifetime, _ =>
        {
          document.SelectedIndex.Value = -1;  // deselect first to prevent auto executing the first item after new search starts
        });

      // set toolbar items
      model.ToolbarButtons.BridgeInto(lifetime, document.ToolbarButtons);

      // set valid if: items exist OR edit nothing (empty search)
      var updateIsValid = new SimpleSignal(lifetime, "UpdateIsValid");
      // An empty input counts as valid even with no items. For example, input "Foo" with 0 items
      // gives false, and Init_EditboxColor then shows the error colour.
      updateIsValid.Advise(lifetime, () => document.QuickSearch.IsValid.Value =
        model.Items.Count > 0 ||
        document.QuickSearch.InputString.Value.Length == 0);
      // Validity is recomputed on item add/remove (deferred) and on every input change.
      model.Items.AddRemove.FlowDeferredInto(lifetime, updateIsValid);
      document.QuickSearch.InputString.Change.FlowInto(lifetime, updateIsValid);

      if (GotoByNameModel.OptionTrace)
        document.QuickSearch.IsValid.LogChanges(lifetime, "GBNM");


      // menu view
      var view = new GotoByNameMenuView(lifetimeDefinition, document, tooltipman, settings, ownerwin, windowsMessageHookManager, initialSearchTextData,
                                        actionManager, shortcutManager,
                                        invocator, theming);
      // The view is disposed together with the lifetime.
      lifetime.AddDispose(view);

      // bind main caption
      var captionPainter = new RichTextTipPainter("");
      // The painter starts empty; its text block then follows model.CaptionText through a cast to
      // RichTextBlock.
      view.Caption.Value = captionPainter;
      // This is turned off here because Init_EditboxColor assigns the editbox foreground colour
      // itself.
      view.Title.IsEditboxChangingColor.Value = false;
      model.CaptionText.FlowInto(lifetime, captionPainter.RichTextBlock, arg => (RichTextBlock) arg);

      Init_EditboxEnter(lifetime, model, view);
      Init_EditboxColor(lifetime, menuItemsFilter.IsBusy, document.QuickSearch.IsPending, document.QuickSearch.IsValid, view);
      Init_ExtensionControl(lifetime, model, view, invocator, theming);
      Init_Glyph(lifetime, model, view, theming);


      // create window
      var context = mainWindowPopupWindowContext.Create(lifetime).OverrideLayouter(lifetime, lifeLay =>
        MainWindowLayouter.CreateCenteredCorner(lifeLay, new StaticMainWindow(ownerwin), windowsMessageHookManager));
      // The window is tied to the same lifetime definition and positioned by the centred-corner
      // layouter over the owner window.
      var window = popupWindowManager.CreatePopupWindow(lifetimeDefinition, view, context, HideFlags.All, true, null);
      lifetime.AddDispose(window);

      // terminate lifetime, popup window close...
      model.CloseBeforeExecute.Advise(lifetime, value =>
        {
          if (value)
            lifetimeDefinition.Terminate();
        });
      // Executing any item ends the lifetime, which tears down the view and the window.
      model.IncomingExecuteItem.Advise(lifetime, lifetimeDefinition.Terminate);
      window.Closed += (_, __) => lifetimeDefinition.Terminate();

      // if the window is not shown, then terminate the lifetime
      if (!window.ShowWindow())
        lifetimeDefinition.Terminate();

      // If ShowWindow returned false, the lifetime is already terminated, so the transparency
      // helper and the public properties are skipped.
      if (!lifetime.IsTerminated)
      {
        new GoTransparentOnControlKey(lifetime, view, invocator);
        MenuView.SetValue(lifetime, view, myReadonlyToken);
        PopupWindow.SetValue(lifetime, window, myReadonlyToken);
      }
    }

    /// <summary>
    /// Foreground priority: busy (model busy or input still pending) gives the highlighted colour;
    /// otherwise valid gives the normal text colour; otherwise the error colour. Example: not busy
    /// and invalid gives EditboxErrorText.
    /// </summary>
    private static void Init_EditboxColor(
      Lifetime lifetime, IProperty<bool> propIsModelBusy, IProperty<bool> propIsInputPending, IProperty<bool> propIsValid, JetPopupMenuView view)
    {
      var propIsBusy = CompositeProperty<bool, bool, bool>.Create(lifetime, propIsModelBusy, propIsInputPending,
        (one, two) =>
          one || two);

      // A single signal lets a change to either input recompute the colour from both current
      // values.
      var updateColor = new SimpleSignal(lifetime, "GBNM.UpdateEditboxColor");
      propIsBusy.Change.FlowInto(lifetime, updateColor);
      propIsValid.Change.FlowInto(lifetime, updateColor);

      updateColor.Advise(lifetime, () =>
        view.Title.QuickSearchEditbox.ForeColor =
          propIsBusy.Value
            ? view.Colors.EditboxHighlightedText
            : propIsValid.Value 
              ? view.Colors.EditboxText 
              : view.Colors.EditboxErrorText);
    }

    /// <summary>
    /// Pressing Enter with nothing selected arms a 0.1 s timer. Each tick checks model.IsReady;
    /// once the model is ready, the timer stops and the first item is executed if one exists. If
    /// the list is empty at that point, the timer stops and nothing is executed.
    /// </summary>
    private static void Init_EditboxEnter(Lifetime lifetime, GotoByNameModel model, JetPopupMenuView view)
    {
      var timerApplyEnterWhenReady = new Timer(lifetime, TimeSpan.FromSeconds(0.1));
      timerApplyEnterWhenReady.Tick.Advise(lifetime, _ =>
        {
          if (model.IsReady.Value)
          {
            timerApplyEnterWhenReady.IsEnabled.Value = false;
            if (model.Items.Count > 0)
              model.IncomingExecuteItem.Fire(model.Items[0]);
          }
        });

      // Keys other than Return are ignored. Return with an item already selected does nothing
      // here.
      KeyEventHandler funcQuicSearchKeyDown = (sender, args) =>
        {
          if (args.KeyCode != Keys.Return)
            return;
          if (view.Document.SelectedItem.Value == null)
            // execute the first item as soon as the model is ready
            timerApplyEnterWhenReady.IsEnabled.Value = true;
        };
      // The KeyDown handler is attached now and detached when the lifetime terminates.
      lifetime.AddBracket(
        delegate
          {
            view.Title.QuickSearchEditbox.KeyDown += funcQuicSearchKeyDown;
          },
        delegate
          {
            view.Title.QuickSearchEditbox.KeyDown -= funcQuicSearchKeyDown;
          });
    }

    private static void Init_ExtensionControl(
      Lifetime lifetime, GotoByNameModel model, JetPopupMenuView view,
      IThreading invocator, IFontsManager fontsman)
    {
      // The checkbox starts hidden; its visibility, text and checked state are then driven by the
      // model.
      var itemCheckBox = new CheckBoxDisabledNoCheck
      {
        AutoSize = true,
        BackColor = Color.Transparent,
        TabStop = true,
        CheckAlign = ContentAlignment.MiddleLeft,
        TextAlign = ContentAlignment.MiddleLeft,
        Visible = false,
        Dock = DockStyle.Fill,
        ForeColor = view.Colors.Text,
        Font = fontsman.MenuFont.Value
      };
      // Zero padding and margin keep the control tight inside the flow panel.
      itemCheckBox.Padding = itemCheckBox.Margin = default(Padding);

      // The two-way binding keeps model.IsCheckBoxChecked and the checkbox's logical state equal
      // in both directions.
      PropertyBinding.CreateBidirectional(lifetime, model.IsCheckBoxChecked, itemCheckBox.CheckedLogicallyProperty);
      model.IsCheckBoxCheckerVisible.FlowInto(lifetime, itemCheckBox.IsVisible); // change inner after Text
      model.CheckBoxText.FlowInto(lifetime, itemCheckBox.Text);                    // change inner before IsVisible



      // The label shows the same CheckBoxText whenever the checker is hidden, so exactly one of
      // the checkbox and the label is visible.
      var label = new Label
      {
        AutoSize = true,
        TabStop = false,
        BackColor = Color.Transparent,
        TextAlign = ContentAlignment.MiddleRight,
        Dock = DockStyle.Fill,
        ForeColor = view.Colors.Text,
        Font = fontsman.MenuFont.Value
      };
      label.Padding = label.Margin = default(Padding);
      model.CheckBoxText.FlowInto(lifetime, label.Text);
      // The label's Visible is driven by the inverse of IsCheckBoxCheckerVisible.
      model.IsCheckBoxCheckerVisible.Invert(lifetime).FlowInto(lifetime, WinFormsProperty.Create(lifetime, label, _ => _.Visible, false));


      var flowLayout = new FlowLayoutPanel
      {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        TabStop = true,
        BackColor = Color.Transparent
      };
      flowLayout.Padding = flowLayout.Margin = default(Padding);
      flowLayout.Controls.Add(itemCheckBox);
      flowLayout.Controls.Add(label);

      // IsCheckBoxVisible shows or hides the whole panel, including both the checkbox and the
      // label.
      model.IsCheckBoxVisible.FlowInto(lifetime, WinFormsProperty.Create(lifetime, flowLayout, _ => _.Visible, false));
      view.Title.ExtensionControl = flowLayout;// leave after all bindings

      // HACK: restore focus on the edit box after checking/unchecking the option. 
      itemCheckBox.CheckedLogicallyProperty.Change.Advise_NoAcknowledgement(lifetime, delegate()
        {
          // The focus call is posted through the dispatcher so that it runs after the current
          // change handling has finished.
          invocator.Dispatcher.BeginInvoke("RestoreFocusOnEditbox", delegate
            {
              view.Title.QuickSearchEditbox.Focus();
            });
        });
    }

    /// <summary>
    /// Adds an hourglass glyph inside the quick-search editbox that is shown while the model is not
    /// ready.
    /// </summary>
    private static void Init_Glyph(Lifetime lifetime, GotoByNameModel model, JetPopupMenuView view, IThemedIconManager themedIconManager)
    {
      var glyph = new EditboxGlyph(view.Title.QuickSearchEditbox, CommonThemedIcons.Hourglass.Id, themedIconManager)
      {
        BackColor = view.Colors.EditboxBackground,
      };
      lifetime.AddDispose(glyph);

      // The tooltip text is read from model.NotReadyMessage each time a tip is requested, so it
      // reflects the current message.
      glyph.TooltipProvider = new TooltipProvider(args =>
       {
         var tip = new TooltipInfo(model.NotReadyMessage.Value, glyph.ClientRectangle);
         args.Out = tip;
       });

      // glyph is hidden while the model is ready; changes are applied with a delay
      var propertyTimer = new Property<bool>(lifetime, "GBNM.IsGlyphNotVisible", model.IsReady.Value);
      if (GotoByNameModel.OptionTrace)
        propertyTimer.LogChanges(lifetime, "GBNM");
      new PropertyBindingDeferred<bool>(lifetime, model.IsReady, propertyTimer, TimeSpan.FromSeconds(0.3));
      // The glyph's Visible is set to the negation of each value.
      propertyTimer.FlowInto(lifetime,
        ManualProperty.Create<bool>("GlyphIsNotVisible",
          (value => glyph.Visible = !value)
        ));
    }
  }
}
