/*
 * Builds WPF templates whose visual tree is one border element carrying a delegate that produces
 * the real content, and wires views to their DataContext at runtime. The SetTemplate overloads
 * store the delegate in a FrameworkElementFactory. The Lifetime-based overloads also bind the
 * templated parent and the inherited DataContext into that border. OverrideTemplate installs such
 * a template as a control type's default for a template dependency property. The window overload
 * and WithAutomationObject wait for the element to load, track its DataContext in a Property and
 * re-run a callback under a fresh lifetime for each value. RegisterView maps view model types to
 * views in a resource dictionary.
 */
using JetBrains.Annotations;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Extensions;
using JetBrains.Util;


namespace JetBrains.UI.Avalon
{
  public static class AvalonTemplates
  {
    [NotNull]
    public static ControlTemplate CreateControlTemplate([NotNull] Func<UIElement> funcObjectGraphCreator)
    {
      // The result is a ControlTemplate whose whole visual tree is the single TemplateBorder
      // factory built by SetTemplate.
      return new ControlTemplate().SetTemplate(funcObjectGraphCreator);
    }

    [NotNull]
    public static DataTemplate CreateDataTemplate([NotNull] Func<UIElement> funcObjectGraphCreator)
    {
      // Gives the same visual tree as SetTemplate, but returned as the DataTemplateDelegate
      // subclass.
      return new DataTemplateDelegate(funcObjectGraphCreator);
    }

    [NotNull]
    public static TTemplate SetTemplate<TTemplate>([NotNull] this TTemplate template, [NotNull] Func<UIElement> funcObjectGraphCreator) where TTemplate : FrameworkTemplate
    {
      if (template == null) throw new ArgumentNullException("template");
      if (funcObjectGraphCreator == null) throw new ArgumentNullException("funcObjectGraphCreator");

      // The factory only records a type and property values, and WPF builds a new element from it
      // each time the template is applied. The delegate is therefore stored here, not invoked, and
      // calling it is left to the border element.
      var templateBorder = new FrameworkElementFactory(typeof (TemplateBorder));
      templateBorder.SetValue(TemplateBorder.ObjectGraphCreatorProperty, funcObjectGraphCreator);

      // This replaces any visual tree the template already had, and the same instance is returned
      // so calls can be chained.
      template.VisualTree = templateBorder;
      return template;
    }

    /// <summary>
    /// Sets the template to the supplied control graph.
    /// </summary>
    /// <typeparam name="TViewModel">The view model.</typeparam>
    /// <typeparam name="TTemplatedParent">The type of the templated parent.</typeparam>
    /// <param name="template">The template.</param>
    /// <param name="FObjectGraphCreator">The object graph creator.</param>
    /// <returns></returns>
    [NotNull]
    public static ControlTemplate SetTemplate<TViewModel, TTemplatedParent>(
      [NotNull] this ControlTemplate template,
      [NotNull] Func<Lifetime, TViewModel, TTemplatedParent, UIElement> FObjectGraphCreator)
      where TViewModel : class
      where TTemplatedParent : UIElement
    {
      if (template == null) throw new ArgumentNullException("template");
      if (FObjectGraphCreator == null) throw new ArgumentNullException("FObjectGraphCreator");

      // Stores the typed delegate in the generic border type, so the view model and templated
      // parent can reach it with their declared types.
      var templateBorder = new FrameworkElementFactory(typeof (ControlTemplateBorder<TViewModel, TTemplatedParent>));
      templateBorder.SetValue(ControlTemplateBorder<TViewModel, TTemplatedParent>.ObjectGraphCreatorDependencyProperty, FObjectGraphCreator);
      // The RelativeSource binding gives the border the control the template is applied to. The
      // pathless Binding() binds to the border's own inherited DataContext, so the view model
      // follows that DataContext as it changes.
      templateBorder.SetBinding(ControlTemplateBorder.TemplatedParentDependencyProperty, new Binding {RelativeSource = RelativeSource.TemplatedParent});
      templateBorder.SetBinding(ControlTemplateBorder.ViewModelDependencyProperty, new Binding());

      template.VisualTree = templateBorder;
      return template;
    }

    /// <summary>
    /// Overrides the specified template for the templated parent type.
    /// </summary>
    /// <typeparam name="TViewModel">The view model.</typeparam>
    /// <typeparam name="TTemplatedParent">The type of the templated parent.</typeparam>
    /// <param name="propTemplate">The template dependency property.</param>
    /// <param name="FObjectGraphCreator">The object graph creator.</param>
    [NotNull]
    public static void OverrideTemplate<TViewModel, TTemplatedParent>(
      [NotNull] this DependencyProperty propTemplate,
      [NotNull] Func<Lifetime, TViewModel, TTemplatedParent, UIElement> FObjectGraphCreator)
      where TViewModel : class
      where TTemplatedParent : UIElement
    {
      if (propTemplate == null) throw new ArgumentNullException("propTemplate");
      if (FObjectGraphCreator == null) throw new ArgumentNullException("FObjectGraphCreator");

      // For example, Control.TemplateProperty is owned by Control, so TTemplatedParent = Button
      // passes. A property owned by an unrelated type throws before any metadata is changed.
      if (!propTemplate.OwnerType.IsAssignableFrom(typeof(TTemplatedParent)))
        throw new ArgumentOutOfRangeException(
          "propTemplate",
          propTemplate,
          string.Format("The template property you're setting up does not belong to the templated parent type {0} or any of its bases.", typeof(TTemplatedParent).Name));

      // The property type must be exactly ControlTemplate or DataTemplate, so a property declared
      // as FrameworkTemplate takes the final throw. WPF rejects a second OverrideMetadata for the
      // same type, so each templated parent type can be set up only once per property.
      if (propTemplate.PropertyType == typeof(ControlTemplate))
        propTemplate.OverrideMetadata(typeof(TTemplatedParent), new FrameworkPropertyMetadata(
          new ControlTemplate().SetTemplate<TViewModel, TTemplatedParent>(FObjectGraphCreator)));
      else if (propTemplate.PropertyType == typeof(DataTemplate))
        propTemplate.OverrideMetadata(typeof(TTemplatedParent), new FrameworkPropertyMetadata(
          new DataTemplate().SetTemplate<TViewModel, TTemplatedParent>(FObjectGraphCreator)));
      else
        throw new ArgumentOutOfRangeException(
          "propTemplate",
          propTemplate,
          string.Format("Unsupported property type {0}. Only {1} and {2} template properties are supported.",
                        propTemplate.PropertyType.Name, typeof(ControlTemplate).Name, typeof(DataTemplate).Name));
    }

    /// <summary>
    /// Sets the data template to the supplied control graph.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <typeparam name="TTemplatedParent">The type of the templated parent.</typeparam>
    /// <param name="template">The template.</param>
    /// <param name="FObjectGraphCreator">The object graph creator.</param>
    /// <returns></returns>
    [NotNull]
    public static DataTemplate SetTemplate<TViewModel, TTemplatedParent>(
      [NotNull] this DataTemplate template,
      [NotNull] Func<Lifetime, TViewModel, TTemplatedParent, UIElement> FObjectGraphCreator)
      where TViewModel : class
      where TTemplatedParent : UIElement
    {
      if (template == null) throw new ArgumentNullException("template");
      if (FObjectGraphCreator == null) throw new ArgumentNullException("FObjectGraphCreator");

      // Same wiring as the ControlTemplate overload. For a DataTemplate the templated-parent
      // binding resolves to the element that applies the template, and the data item arrives as
      // the DataContext.
      var templateBorder = new FrameworkElementFactory(typeof (ControlTemplateBorder<TViewModel, TTemplatedParent>));
      templateBorder.SetValue(ControlTemplateBorder<TViewModel, TTemplatedParent>.ObjectGraphCreatorDependencyProperty, FObjectGraphCreator);
      templateBorder.SetBinding(ControlTemplateBorder.TemplatedParentDependencyProperty, new Binding {RelativeSource = RelativeSource.TemplatedParent});
      templateBorder.SetBinding(ControlTemplateBorder.ViewModelDependencyProperty, new Binding());

      template.VisualTree = templateBorder;
      return template;
    }

    /// <summary>
    /// Setups the supplied templated window.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <typeparam name="TTemplatedWindow">The type of the templated window. Must be a Window descendant.</typeparam>
    /// <param name="window">The window.</param>
    /// <param name="FObjectGraphCreator">The object graph creator.</param>
    /// <returns></returns>
    [NotNull]
    public static TTemplatedWindow SetTemplate<TViewModel, TTemplatedWindow>(
      [NotNull] this TTemplatedWindow window,
      [NotNull] Func<Lifetime, TViewModel, TTemplatedWindow, UIElement> FObjectGraphCreator)
      where TViewModel : class
      where TTemplatedWindow : Window
    {
      if (window == null) throw new ArgumentNullException("window");
      if (FObjectGraphCreator == null) throw new ArgumentNullException("FObjectGraphCreator");

      // All wiring happens inside the loaded callback and is scoped to the lifetime it supplies,
      // so the view model property and the event subscription are torn down with it.
      window.WhenLoaded(lifeLoaded =>
        {
          var propViewModel = new Property<TViewModel>(lifeLoaded, "ViewModel");

          Action<object> FAckNewDataContext =
            oNewValue =>
              {
                // A null DataContext clears the view model, which makes the content show the "Not
                // Loaded" text.
                if (oNewValue == null)
                  propViewModel.Value = null;
                else
                {
                  // On a type mismatch the exception is only logged, not thrown, and the view
                  // model becomes null, so the window shows "Not Loaded".
                  var viewmodel = oNewValue as TViewModel;
                  if (viewmodel == null)
                  {
                    var ex = new InvalidOperationException(
                      string.Format("View Model type mismatch: cannot assign {0} as a {1} view model on a {2} control.",
                                    oNewValue.GetType().Name, typeof(TViewModel).Name, typeof(TTemplatedWindow).Name));
                    Logger.LogException(ex);
                  }
                  propViewModel.Value = viewmodel;
                }
              };

          // ReSharper disable PossibleInvalidCastException
          DependencyPropertyChangedEventHandler FDataContextChanged = (sender, args) => FAckNewDataContext(args.NewValue);
          // ReSharper restore PossibleInvalidCastException

          lifeLoaded.AddBracket(
            () => window.DataContextChanged += FDataContextChanged,
            () => window.DataContextChanged -= FDataContextChanged);

          // DataContextChanged reports only later changes, so the DataContext present at load time
          // is pushed through the same handler by hand.
          FAckNewDataContext(window.DataContext);

          // Each view model value gets its own nested lifetime. For example, when the DataContext
          // goes from A to B, A's lifetime ends and Content is set to null, then content is built
          // for B.
          propViewModel.ForEachValue(lifeLoaded, (lifeViewModel, viewmodel) =>
          {
            lifeViewModel.AddBracket(
              () => window.Content = viewmodel == null ? new TextBlock(new Run("Not Loaded")) : FObjectGraphCreator(lifeViewModel, viewmodel, window),
              () => window.Content = null);
          });
        });

      return window;
    }

    /// <summary>
    /// Watch the view for the automation object.
    /// </summary>
    /// <typeparam name="TAutomation">The type of the automation object.</typeparam>
    /// <typeparam name="TView">The type of the view.</typeparam>
    /// <param name="view">The control.</param>
    /// <param name="FWithAutomationObject">The action to apply the automation object on. E.g. register a property event handler in the action (!).</param>
    public static void WithAutomationObject<TAutomation, TView>(
      [NotNull] this TView view,
      [NotNull] Action<Lifetime, TAutomation, TView> FWithAutomationObject)
      where TAutomation : class
      where TView : FrameworkElement
    {
      if (view == null) throw new ArgumentNullException("view");
      if (FWithAutomationObject == null) throw new ArgumentNullException("FWithAutomationObject");

      // Follows the same pattern as the window overload, but runs the caller's action instead of
      // replacing content.
      view.WhenLoaded(lifeLoaded =>
      {
        var propAutomation = new Property<TAutomation>(lifeLoaded, "Automation");

        DependencyPropertyChangedEventHandler FAckNewDataContext =
          delegate(object sender, DependencyPropertyChangedEventArgs args)
          {
            if (args.NewValue == null)
              propAutomation.Value = null;
            else
            {
              var automation = args.NewValue as TAutomation;
              if (automation == null)
              {
                // items disconnect from the bindings when putting them into tree/grid views
                bool isDisconnectedItem = args.NewValue.GetType().Name == "NamedObject" && args.NewValue.ToString() == "{DisconnectedItem}";
                // A disconnected-item sentinel is recognised by its type name and text. It
                // produces no log entry, but the automation value is still cleared to null.
                if (!isDisconnectedItem)
                {
                  var ex = new InvalidOperationException(
                    string.Format("Automation object type mismatch: cannot assign {0} as a {1} automation object on a {2} view.",
                                  args.NewValue.GetType().Name, typeof(TAutomation).Name, typeof(TView).Name));
                  Logger.LogException(ex);
                }
              }
              propAutomation.Value = automation;
            }
          };

        lifeLoaded.AddBracket(
          () => view.DataContextChanged += FAckNewDataContext,
          () => view.DataContextChanged -= FAckNewDataContext);

        // Synthetic event args with an old value of null and the current DataContext let the same
        // handler set the initial value.
        FAckNewDataContext(null, new DependencyPropertyChangedEventArgs(FrameworkElement.DataContextProperty, null, view.DataContext));

        // The action receives a lifetime that ends when the automation value changes or the view
        // unloads, so any handler it registers should be bound to that lifetime.
        propAutomation.ForEachValue(lifeLoaded, (lifeAutomation, automation) => FWithAutomationObject(lifeAutomation, automation, view));
      });
    }
    
    /// <summary>
    /// Sets the template to the supplied control graph and sets DataContext to the TemplatedParent itself
    /// </summary>
    /// <typeparam name="TTemplate">Type of the template.</typeparam>
    /// <param name="template">The template.</param>
    /// <param name="funcObjectGraphCreator">The object graph creator.</param>
    /// <returns></returns>
    [NotNull]
    public static TTemplate SetTemplateWithDataContext<TTemplate>([NotNull] this TTemplate template, [NotNull] Func<UIElement> funcObjectGraphCreator) where TTemplate : FrameworkTemplate
    {
      if (template == null) throw new ArgumentNullException("template");
      if (funcObjectGraphCreator == null) throw new ArgumentNullException("funcObjectGraphCreator");

      var templateBorder = new FrameworkElementFactory(typeof (TemplateBorder));
      templateBorder.SetValue(TemplateBorder.ObjectGraphCreatorProperty, funcObjectGraphCreator);
      // Binding DataContext to the templated parent makes the control itself the DataContext
      // inherited by the created content.
      templateBorder.SetBinding(FrameworkElement.DataContextProperty, new Binding {RelativeSource = RelativeSource.TemplatedParent});

      template.VisualTree = templateBorder;
      return template;
    }

    /// <summary>
    /// Sets up the template to a custom factory
    /// </summary>
    /// <typeparam name="TTemplate">template type</typeparam>
    /// <param name="template">the template</param>
    /// <param name="FWithFactory">factory configuration delegate</param>
    /// <returns></returns>
    [NotNull]
    public static TTemplate SetTemplateManually<TTemplate>([NotNull] this TTemplate template, [NotNull] Action<FrameworkElementFactory> FWithFactory)
      where TTemplate : FrameworkTemplate
    {
      if (template == null) throw new ArgumentNullException("template");
      if (FWithFactory == null) throw new ArgumentNullException("FWithFactory");

      // The factory starts untyped, so the callback must configure it fully. It is assigned as the
      // visual tree only after the callback returns.
      var factory = new FrameworkElementFactory();
      FWithFactory(factory);

      template.VisualTree = factory;
      return template;
    }

    #region Registering data templates for specific view models
    /// <summary>
    /// Registers the view. Use it in a static constructor on dictionary.
    /// </summary>
    /// <typeparam name="TViewModel">View model type.</typeparam>
    /// <typeparam name="TView">View model view's type.</typeparam>
    /// <param name="this">This.</param>
    /// <returns></returns>
    [NotNull]
    public static ResourceDictionary RegisterView<TViewModel, TView>([NotNull] this ResourceDictionary thіs)
    {
      // The ArgumentNullException is the only exception that leaves the method; failures inside
      // the try are logged and the dictionary is returned unchanged.
      if (thіs == null) throw new ArgumentNullException("thіs");
      try
      {
        // A DataTemplate built from the view model type, stored under a DataTemplateKey for that
        // type, is applied implicitly to any content of that type within the dictionary's scope.
        // The view is created from its type alone, so TView needs a parameterless constructor.
        var templateViewModelType = new DataTemplate(typeof(TViewModel))
        {
          VisualTree = new FrameworkElementFactory(typeof(TView))
        };
        // ResourceDictionary.Add throws for a key that is already present, so registering the same
        // view model twice logs an error and keeps the first template.
        thіs.Add(new DataTemplateKey(typeof(TViewModel)), templateViewModelType);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }

      return thіs;
    }

    /// <summary>
    /// Works like the two-type overload, except that the caller supplies the factory, so the view
    /// can be configured with values and bindings.
    /// </summary>
    [NotNull]
    public static ResourceDictionary RegisterView<TViewModel>([NotNull] this ResourceDictionary thіs, FrameworkElementFactory frameworkElementFactory)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      try
      {
        var templateViewModelType = new DataTemplate(typeof(TViewModel))
        {
          VisualTree = frameworkElementFactory
        };
        thіs.Add(new DataTemplateKey(typeof(TViewModel)), templateViewModelType);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }

      return thіs;
    }
    #endregion

    #region Error templates (for data binding)
    /// <summary>
    /// Returns a fixed, self-contained panel: the message is shown centred and wrapped in a
    /// monospace font, inside a bordered box. Nothing in it is bound to data.
    /// </summary>
    [NotNull]
    public static FrameworkElement CreateBrokenViewCueBanner([NotNull] RichText.RichText message)
    {
      if (message == null) throw new ArgumentNullException("message");
      var messageText = new RichTextPresenter(message)
                           {
                             TextWrapping = TextWrapping.Wrap,
                             Margin = new Thickness(5),
                             Foreground = Brushes.Maroon,
                             FontFamily = new FontFamily("Consolas"),
                             HorizontalAlignment = HorizontalAlignment.Center,
                             VerticalAlignment = VerticalAlignment.Center
                           };

      var border = new Border
                             {
                               Background = SystemColors.ControlLightBrush,
                               BorderBrush = Brushes.Maroon,
                               BorderThickness = new Thickness(1),
                               Padding = new Thickness(5),
                               Child = messageText
                             };

      return border;
    }
    #endregion
  }
}
