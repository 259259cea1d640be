/*
 * Lets WPF show an action group as a bar, a menu or a toolbar. Each automation object holds an
 * action bar manager and a group id. Its constructor rejects nulls and looks the group up before
 * storing anything. ActionBarView and ActionMenuView ask the manager to build the element for the
 * lifetime they are given. ActionManagerToolBar instead reads three dependency properties through
 * a multibinding. It builds its bar only once all three are set, and it builds it anew each time
 * it is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Extensions;
using JetBrains.UI.Wpf;
using JetBrains.ActionManagement;
using JetBrains.UI.Avalon;
using JetBrains.Util;

namespace JetBrains.UI.Controls
{
  #region Automation

  public class ActionBarAutomation : AAutomation
  {
    public readonly IActionBarManager ActionBarManager;
    public readonly string ActionGroupId;

    public ActionBarAutomation(
      [NotNull] IActionBarManager actionBarManager,
      [NotNull] string sActionGroupId)
    {
      if (actionBarManager == null) throw new ArgumentNullException("actionBarManager");
      if (sActionGroupId == null) throw new ArgumentNullException("sActionGroupId");

      // check if group with specify id exists
      actionBarManager.ActionManager.GetActionGroup(sActionGroupId);

      ActionBarManager = actionBarManager;
      ActionGroupId = sActionGroupId;
    }
  }

  #endregion

  #region View

  [View(ViewKind.Wpf)]
  public class ActionBarView : Control, IView<ActionBarAutomation>
  {
    static ActionBarView()
    {
      // Overrides the template once for the type, so an ActionBarView showing an
      // ActionBarAutomation gets the bar created by the manager with automatic scoping for the
      // supplied lifetime.
      AvalonTemplates.OverrideTemplate<ActionBarAutomation, ActionBarView>(TemplateProperty, (lifetime, uidata, view) =>
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        return uidata.ActionBarManager.CreateActionBarForAvalonControl_AutomaticScoping(lifetime, uidata.ActionGroupId);
      });
    }
  }

  public class ActionMenuAutomation : AAutomation
  {
    public readonly IActionBarManager ActionBarManager;
    public readonly string ActionGroupId;

    public ActionMenuAutomation([NotNull] IActionBarManager actionBarManager,
      [NotNull] string sActionGroupId)
    {
      if (actionBarManager == null) throw new ArgumentNullException("actionBarManager");
      if (sActionGroupId == null) throw new ArgumentNullException("sActionGroupId");

      // check if group with specify id exists
      actionBarManager.ActionManager.GetActionGroup(sActionGroupId);

      ActionBarManager = actionBarManager;
      ActionGroupId = sActionGroupId;
    }
  }

  [View(ViewKind.Wpf)]
  public class ActionMenuView : ViewControl<ActionMenuAutomation>
  {
    /// <summary>
    /// Builds the menu per render lifetime from the automation's manager and group id.
    /// </summary>
    protected override UIElement OnRenderView(Lifetime lifetime, ActionMenuAutomation automation)
    {
      return automation.ActionBarManager.CreateActionMenuForAvalonControl_AutomaticScoping(lifetime, automation.ActionGroupId);
    }
  }

  public class ActionManagerToolBar : Control
  {
    /// <summary>
    /// All three properties default to null, which keeps the template's converter producing
    /// UnsetValue until each one is assigned.
    /// </summary>
    public static readonly DependencyProperty ActionBarManagerProperty = DependencyProperty.Register(
      "ActionBarManager",
      typeof (IActionBarManager),
      typeof (ActionManagerToolBar),
      new PropertyMetadata(null));

    public static readonly DependencyProperty ActionGroupIdProperty = DependencyProperty.Register(
      "ActionGroupId",
      typeof (string),
      typeof (ActionManagerToolBar),
      new PropertyMetadata(null));

    public static readonly DependencyProperty ContextParentProperty = DependencyProperty.Register(
      "ContextParent",
      typeof (UIElement),
      typeof (ActionManagerToolBar),
      new PropertyMetadata(null));

    static ActionManagerToolBar()
    {
      var templ = new ControlTemplate();
      // One template object, created in the static constructor, is shared by every toolbar
      // instance; the bindings inside it resolve against each templated parent.
      TemplateProperty.OverrideMetadata(typeof(ActionManagerToolBar), new FrameworkPropertyMetadata(templ.SetTemplate(() =>
      {
        var multibinding = new MultiBinding { Mode = BindingMode.OneWay };
        multibinding.Bindings.Add(new Binding
          {
            RelativeSource = RelativeSource.TemplatedParent
          }.Path((ActionManagerToolBar o) => o.ActionBarManager));
        multibinding.Bindings.Add(new Binding
        {
          RelativeSource = RelativeSource.TemplatedParent
        }.Path((ActionManagerToolBar o) => o.ActionGroupId));
        multibinding.Bindings.Add(new Binding
        {
          RelativeSource = RelativeSource.TemplatedParent
        }.Path((ActionManagerToolBar o) => o.ContextParent));
        multibinding.Converter = new MultiValueConverter(args =>
        {
          var actionBarManager = args[0] as IActionBarManager;
          var sActionGroupId = args[1] as string;
          var contextparent = args[2] as UIElement;
          // Returns UnsetValue until all three values have arrived, so no bar is created
          // half-configured.
          if (actionBarManager == null || sActionGroupId == null || contextparent == null) return DependencyProperty.UnsetValue;
          // Any change to one of the three bound values yields a new PresentWhenLoaded, which
          // discards the previous decorator and its bar.
          return new PresentWhenLoaded(lifetime => actionBarManager.CreateActionBarForAvalonControl(lifetime, sActionGroupId, contextparent));
        });

        return new ContentControl().Bind(ContentControl.ContentProperty, multibinding);
      })));
    }

    [NotNull]
    public IActionBarManager ActionBarManager
    {
      get { return (IActionBarManager)GetValue(ActionBarManagerProperty); }
      set { SetValue(ActionBarManagerProperty, value); }
    }

    public string ActionGroupId
    {
      get { return (string) GetValue(ActionGroupIdProperty); }
      set { SetValue(ActionGroupIdProperty, value); }
    }

    public UIElement ContextParent
    {
      get { return (UIElement) GetValue(ContextParentProperty); }
      set { SetValue(ContextParentProperty, value); }
    }

    public class PresentWhenLoaded : Decorator
    {
      public PresentWhenLoaded([NotNull] Func<Lifetime, UIElement> FPresent)
      {
        if (FPresent == null) throw new ArgumentNullException("FPresent");

        // For each lifetime given by WhenLoaded, sets Child to the element FPresent builds for
        // that lifetime and clears Child when the bracket closes. A later load therefore builds a
        // fresh child.
        this.WhenLoaded(lifetime => lifetime.AddBracket(() => Child = FPresent(lifetime), () => Child = null));
      }
    }
  }

  #endregion
}
