/*
 * A check box control whose shown check state is its logical check state ANDed with its enabled
 * and visible state, so a disabled or hidden box looks unchecked but keeps its stored value. State
 * lives in data-flow properties. Four of them are mirrored to dependency properties, and Text is
 * kept in step with Content. The template is built in code as a CheckBox bound two-way to
 * IsCheckedForChildControl, and that CheckBox reports its own IsEnabled and IsVisible back to the
 * view model. A click flows through IsAppearingChecked into IsCheckedLogically, while values
 * computed from the model carry a token so they are not written back.
 */
#region Imports

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.UI;
using JetBrains.UI.Avalon;
using JetBrains.UI.Extensions;
using JetBrains.UI.RichText;
using JetBrains.Util.DataStructures;
using DependencyPropertyWrapper = global::JetBrains.DataFlow.DependencyPropertyWrapper;

#endregion

namespace JetBrains.UI.Controls {
  /// <summary>
  /// Interaction logic for CheckBoxDisabledNoCheck2.xaml
  /// </summary>
  public partial class CheckBoxDisabledNoCheck2 : Control, ICheckBoxDisabledNoCheckViewModel {
    /// <summary>
    /// Each of these four change callbacks copies the new value into the matching IProperty.
    /// InitBinding_DependencyProperties sets up the flow in the other direction.
    /// </summary>
    public static readonly DependencyProperty ShouldBeDisabledDependencyProperty = DependencyProperty.Register("ShouldBeDisabledDependency", typeof(bool), typeof(CheckBoxDisabledNoCheck2), new PropertyMetadata(false, (o, args) => ((CheckBoxDisabledNoCheck2)o).ShouldBeDisabled.Value = (bool)args.NewValue));
    public static readonly DependencyProperty ShouldBeHiddenDependencyProperty = DependencyProperty.Register("ShouldBeHiddenDependency", typeof(bool), typeof(CheckBoxDisabledNoCheck2), new PropertyMetadata(false, (o, args) => ((CheckBoxDisabledNoCheck2)o).ShouldBeHidden.Value = (bool)args.NewValue));
    public static readonly DependencyProperty IsCheckedLogicallyDependencyProperty = DependencyProperty.Register("IsCheckedLogicallyDependency", typeof(bool), typeof(CheckBoxDisabledNoCheck2), new PropertyMetadata(false, (o, args) => ((CheckBoxDisabledNoCheck2)o).IsCheckedLogically.Value = (bool)args.NewValue));
    public static readonly DependencyProperty IsAppearingCheckedDependencyProperty = DependencyProperty.Register("IsAppearingCheckedDependency", typeof(bool), typeof(CheckBoxDisabledNoCheck2), new PropertyMetadata(false, (o, args) => ((CheckBoxDisabledNoCheck2)o).IsAppearingChecked.Value = (bool)args.NewValue));

    /// <summary>
    /// Content may be a RichText, a string (wrapped in a new RichText) or a RichTextBlock (its
    /// RichText is taken). Null or any other value sets Text to null.
    /// </summary>
    public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(CheckBoxDisabledNoCheck2), new PropertyMetadata(null, (o, args) => {
      object newValue = args.NewValue;
      RichText.RichText text = null;
      if (newValue is RichText.RichText)
        text = (RichText.RichText)newValue;
      else if (newValue is string)
        text = new RichText.RichText((string)newValue);
      else if (newValue is RichText.RichTextBlock)
        text = ((RichText.RichTextBlock)newValue).RichText;

      ((CheckBoxDisabledNoCheck2)o).Text.SetValue(text, myTokenSettingTextFromContent);
    }));

    /// <summary>
    /// This object serves only as a change cookie and is compared by reference. It marks Text
    /// changes that come from Content, so the Text handler does not copy them back.
    /// </summary>
    private static readonly object myTokenSettingTextFromContent = new object();

    /// <summary>
    /// Static field initializers run before this body, so the two triggers declared further down
    /// already exist when the template and style use them.
    /// </summary>
    static CheckBoxDisabledNoCheck2() {
      // Set the default style depending on logic
      Control.TemplateProperty.OverrideMetadata(typeof(CheckBoxDisabledNoCheck2), new FrameworkPropertyMetadata(AvalonTemplates.SetTemplateWithDataContext(new ControlTemplate(), () => {
        var check = new CheckBox();

        check.Bind(ContentControl.ContentProperty, new Binding { Path = new PropertyPath(ContentProperty) });
        // IsCheckedForChildControl is the nullable mirror of IsAppearingChecked, which lets the
        // inner CheckBox bind to it two-way.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding().Path((ICheckBoxDisabledNoCheckViewModel c) => c.IsCheckedForChildControl.Value).Mode(BindingMode.TwoWay));

        // This reads the view model from the inner check box's DataContext and copies the box's
        // current IsEnabled and IsVisible into it. It does nothing while the DataContext is not
        // such a view model. Running it on DataContext changes too means the values arrive as soon
        // as a view model is attached.
        Action<FrameworkElement> FBindToSource = elem => {
          var ctrlVM = elem.DataContext as ICheckBoxDisabledNoCheckViewModel;
          if (ctrlVM == null) return;

          ctrlVM.IsEnabled.Value = elem.IsEnabled;
          ctrlVM.IsVisible.Value = elem.IsVisible;
        };
        check.DataContextChanged += (sender, args) => FBindToSource.Invoke(check);
        check.IsEnabledChanged += (sender, args) => FBindToSource.Invoke(check);
        check.IsVisibleChanged += (sender, args) => FBindToSource.Invoke(check);

        // The same two triggers are also set as the control's default style: ShouldBeHidden true
        // collapses the element, and ShouldBeDisabled true disables it.
        check.Style = new Style { Triggers = { triggerIsVisible, triggerIsEnabled }};

        return check;
      })));

      Control.StyleProperty.OverrideMetadata(typeof(CheckBoxDisabledNoCheck2)
                                              , new FrameworkPropertyMetadata (new Style {Triggers = { triggerIsVisible, triggerIsEnabled }}));
    }

    private static readonly DataTrigger triggerIsVisible = new DataTrigger {
                                                                             Binding = new Binding().Path((ICheckBoxDisabledNoCheckViewModel c) => c.ShouldBeHidden.Value),
                                                                             Value = true,
                                                                             Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) }
                                                                           };
    private static readonly DataTrigger triggerIsEnabled = new DataTrigger { Binding = new Binding().Path((ICheckBoxDisabledNoCheckViewModel c) => c.ShouldBeDisabled.Value), Value = true, Setters = { new Setter(IsEnabledProperty, false) } };

    private readonly IProperty<bool> myIsAppearingChecked ;
    private readonly IProperty<bool> myIsCheckedLogically;
    private readonly Property<bool>  myIsEnabled;
    private readonly Property<bool>  myIsVisible;
    private readonly IProperty<Nullable<bool>> myIsCheckedForChildControl;
    private readonly IProperty<RichText.RichText> myText;
    private readonly IProperty<bool> myShouldBeDisabled;
    private readonly IProperty<bool> myShouldBeHidden;

    public CheckBoxDisabledNoCheck2() {
      Lifetime lt = EternalLifetime.Instance;
      myIsCheckedForChildControl = new Property<bool?>(lt, "IsCheckedForChildControl");
      myText = new Property<RichText.RichText>(lt, "Text");

      // IsVisible and IsEnabled start true, so a logically checked box shows as checked before the
      // inner CheckBox reports its real state.
      myIsVisible = new Property<bool>(lt, "IsVisible", true);
      myIsEnabled = new Property<bool>(lt, "IsEnabled", true);
      myIsCheckedLogically = new Property<bool>(lt, "IsCheckedLogically");
      myIsAppearingChecked = new Property<bool>(lt, "IsCheckedVisually");

      myShouldBeDisabled = new Property<bool>(lt, "ShouldBeDisabled");
      myShouldBeHidden = new Property<bool>(lt, "ShouldBeHidden");

      InitializeComponent();

      // InitBinding runs last, once every property exists, and uses the same lifetime for all of
      // its subscriptions.
      InitBinding(lt);
    }

    private void InitBinding(Lifetime lifetime) {
      // fwCheckedState is IsCheckedLogically && IsEnabled && IsVisible. For example, logical true
      // with enabled false gives false, so the box appears unchecked, and IsCheckedLogically stays
      // true.
      IProperty<bool> fwCheckedState = PropertyBinding.CreateAnd(lifetime, myIsCheckedLogically, PropertyBinding.CreateAnd(lifetime, myIsEnabled, myIsVisible));

      var tokenChangeFromModel = new StandardPreconditions.ReadonlyToken("ChangeFromModel");
      var tokenChangeFromView = new StandardPreconditions.ReadonlyToken("ChangeFromView");

      // init visual 'IsAppearingChecked' from 'fwCheckedState'
      fwCheckedState.FlowIntoReadonly(lifetime, myIsAppearingChecked, tokenChangeFromModel);

      // set check state for 'fwCheckedState' but not when the 'IsChecked' was directly calculated in this model through a mandatory check
      myIsAppearingChecked.Change.Advise_HasNew(lifetime, args => {
        // Without this skip, disabling the box would push false through fwCheckedState into
        // IsCheckedLogically and lose the stored check. A click does pass: logical false, enabled,
        // visible → the view sets appearing true → logical becomes true → fwCheckedState becomes
        // true.
        if (args.Cookie == tokenChangeFromModel) return;

        myIsCheckedLogically.Value = args.New;
      });

      // bind 'IsChecked' for control
      new PropertyBinding<bool, Nullable<bool>>(lifetime, myIsAppearingChecked, myIsCheckedForChildControl, DataFlowDirection.Both,
                                                b => b, mb => mb ?? false,  tokenChangeFromView, null);

      // prohibit any settings of 'IsAppearingChecked' from outside
      myIsAppearingChecked.BeforeChange.Advise_NoAcknowledgement(lifetime,
                                                                 args => {
                                                                   // Only two writers are accepted: fwCheckedState,
                                                                   // which uses the model token, and the binding with
                                                                   // the inner CheckBox, which uses the view token and
                                                                   // maps a null from the box to false. Any other write
                                                                   // to IsAppearingChecked is rejected with
                                                                   // ReadOnlyException.
                                                                   if (args.Cookie != tokenChangeFromModel && args.Cookie != tokenChangeFromView)
                                                                     throw new ReadOnlyException("The property IsAppearingChecked is read-only.");
                                                                 });

      InitBinding_DependencyProperties(lifetime);
    }

    private void InitBinding_DependencyProperties(Lifetime lifetime) {
      // These calls push the four data-flow properties into their dependency properties. Together
      // with the registration callbacks, they keep each pair in step.
      DependencyPropertyWrapper.FlowInto(ShouldBeDisabled, lifetime, this, ShouldBeDisabledDependencyProperty);
      DependencyPropertyWrapper.FlowInto(ShouldBeHidden, lifetime, this, ShouldBeHiddenDependencyProperty);
      DependencyPropertyWrapper.FlowInto(IsCheckedLogically, lifetime, this, IsCheckedLogicallyDependencyProperty);
      DependencyPropertyWrapper.FlowInto(IsAppearingChecked, lifetime, this, IsAppearingCheckedDependencyProperty);

      Text.Change.Advise_HasNew(lifetime, args => {
        // A Text change from anywhere but the Content callback is copied into Content. The Content
        // callback then sets Text again with the token, and this reference check ends the round
        // trip there.
        if (!ReferenceEquals(args.Cookie, myTokenSettingTextFromContent)) Content = args.New;
      });
    }

    public IProperty<RichText.RichText> Text {
      [DebuggerStepThrough]
      get {
        return myText;
      }
    }

    public IProperty<bool> IsVisible {
      [DebuggerStepThrough]
      get {
        return myIsVisible;
      }
    }

    public IProperty<bool> IsEnabled {
      [DebuggerStepThrough]
      get {
        return myIsEnabled;
      }
    }

    public IProperty<bool> IsCheckedLogically {
      [DebuggerStepThrough]
      get {
        return myIsCheckedLogically;
      }
    }

    public IProperty<bool> IsAppearingChecked {
      [DebuggerStepThrough]
      get {
        return myIsAppearingChecked;
      }
    }

    /// <summary>
    /// This is an explicit interface member, so it is reachable only through
    /// ICheckBoxDisabledNoCheckViewModel, the type the template's binding path uses.
    /// </summary>
    IProperty<Nullable<bool>> ICheckBoxDisabledNoCheckViewModel.IsCheckedForChildControl {
      get {
        return myIsCheckedForChildControl;
      }
    }

    public IProperty<bool> ShouldBeHidden { get { return myShouldBeHidden; } }
    public IProperty<bool> ShouldBeDisabled { get { return myShouldBeDisabled; } }

    /// <summary>
    /// Setting any of these wrappers runs its registration callback and so updates the matching
    /// IProperty.
    /// </summary>
    public bool ShouldBeDisabledDependency {
      get { return (bool)GetValue(ShouldBeDisabledDependencyProperty); }
      set { SetValue(ShouldBeDisabledDependencyProperty, value); }
    }

    public bool ShouldBeHiddenDependency {
      get { return (bool)GetValue(ShouldBeHiddenDependencyProperty); }
      set { SetValue(ShouldBeHiddenDependencyProperty, value); }
    }

    public bool IsCheckedLogicallyDependency {
      get { return (bool)GetValue(IsCheckedLogicallyDependencyProperty); }
      set { SetValue(IsCheckedLogicallyDependencyProperty, value); }
    }

    public bool IsAppearingCheckedDependency {
      get { return (bool)GetValue(IsAppearingCheckedDependencyProperty); }
      set { SetValue(IsAppearingCheckedDependencyProperty, value); }
    }

    public CheckBoxDisabledNoCheck2(RichText.RichText text) : this() {
      // Text is set after the parameterless constructor has wired the Text handler, so this value
      // is also copied into Content.
      Text.Value = text;
    }

    public object Content {
      get {
        return GetValue(ContentProperty);
      }
      set {
        SetValue(ContentProperty, value);
      }
    }
  }
}
