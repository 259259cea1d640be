/*
 * Models a checkbox as lifetime-bound observable properties, where the checked state shown to the
 * user is derived rather than set directly. The constructor creates each property on the given
 * lifetime, then InitBinding wires them: the shown state follows the logical state ANDed with
 * enabled and visible, view-side changes write back to the logical state, and the shown state is
 * mirrored two-way into the nullable value the child control uses.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Annotations;

namespace JetBrains.UI.Controls
{
  public class CheckBoxAutomation : ICheckBoxAutomation, INotifyPropertyChanged
  {
    private readonly IProperty<bool> myIsAppearingChecked;
    private readonly IProperty<bool> myIsCheckedLogically;
    private readonly Property<bool> myIsEnabled;
    private readonly Property<bool> myIsVisible;
    private readonly IProperty<RichText.RichText> myText;
    private readonly IProperty<bool?> myIsCheckedForChildControl;
    private readonly IProperty<bool> myShouldBeDisabled;
    private readonly IProperty<bool> myShouldBeHidden;

    public IProperty<RichText.RichText> Text
    {
      [DebuggerStepThrough]
      get { return myText; }
    }

    public IProperty<bool> IsVisible
    {
      [DebuggerStepThrough]
      get { return myIsVisible; }
    }

    public IProperty<bool> IsEnabled
    {
      [DebuggerStepThrough]
      get { return myIsEnabled; }
    }

    public IProperty<bool> IsCheckedLogically
    {
      [DebuggerStepThrough]
      get { return myIsCheckedLogically; }
    }

    public IProperty<bool> IsAppearingChecked
    {
      [DebuggerStepThrough]
      get { return myIsAppearingChecked; }
    }

    IProperty<bool?> ICheckBoxAutomation.IsCheckedForChildControl
    {
      get { return myIsCheckedForChildControl; }
    }

    public IProperty<bool> ShouldBeHidden { get { return myShouldBeHidden; } }

    public IProperty<bool> ShouldBeDisabled { get { return myShouldBeDisabled; } }

    /// <summary>
    /// Handlers are neither stored nor invoked, so this event never fires; observers subscribe to
    /// the IProperty members instead.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      add { }
      remove { }
    }

    public CheckBoxAutomation([NotNull] Lifetime lifetime)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      myIsCheckedForChildControl = new Property<bool?>(lifetime, "IsCheckedForChildControl");
      myText = new Property<RichText.RichText>(lifetime, "Text");
      // IsVisible and IsEnabled start true, so a new checkbox shows exactly its logical state.
      myIsVisible = new Property<bool>(lifetime, "IsVisible", true);
      myIsEnabled = new Property<bool>(lifetime, "IsEnabled", true);
      myIsCheckedLogically = new Property<bool>(lifetime, "IsCheckedLogically");
      myIsAppearingChecked = new Property<bool>(lifetime, "IsCheckedVisually");
      myShouldBeDisabled = new Property<bool>(lifetime, "ShouldBeDisabled");
      myShouldBeHidden = new Property<bool>(lifetime, "ShouldBeHidden");
      InitBinding(lifetime);
    }

    /// <summary>
    /// Text is assigned after the chained constructor has finished creating and binding every
    /// property.
    /// </summary>
    public CheckBoxAutomation([NotNull] Lifetime lifetime, RichText.RichText text)
      : this(lifetime)
    {
      Text.Value = text;
    }

    private void InitBinding(Lifetime lifetime)
    {
      // Shown state = logical && enabled && visible; e.g. logical true with enabled false yields
      // false, while the logical value itself is left as it was.
      IProperty<bool> and = PropertyBinding.CreateAnd(lifetime, myIsCheckedLogically, PropertyBinding.CreateAnd(lifetime, myIsEnabled, myIsVisible));

      // These are local objects compared by reference, so only the bindings set up here can pass
      // the read-only guard below.
      var tokenChangeFromModel = new ReadonlyToken("ChangeFromModel");
      var tokenChangeFromView = new ReadonlyToken("ChangeFromView");

      and.FlowIntoReadonly(lifetime, myIsAppearingChecked, tokenChangeFromModel);
      myIsAppearingChecked.Change.Advise_HasNew(lifetime, args =>
                                                            {
                                                              // Model-driven changes are skipped so the derived
                                                              // value is not written back, which would otherwise
                                                              // clear the logical state whenever the box is
                                                              // disabled or hidden.
                                                              if (ReferenceEquals(args.Cookie, tokenChangeFromModel))
                                                                return;
                                                              myIsCheckedLogically.Value = args.New;
                                                            });

      // Null from the child control maps to false; e.g. the child reporting true sets the shown
      // state under the view token, and the handler above copies it into IsCheckedLogically.
      new PropertyBinding<bool, bool?>(
        lifetime, myIsAppearingChecked, myIsCheckedForChildControl,
        DataFlowDirection.Both, b => b, mb => mb ?? false, tokenChangeFromView, null);

      // Runs before every change, so an assignment carrying neither token throws
      // ReadOnlyException.
      myIsAppearingChecked.BeforeChange.Advise_NoAcknowledgement(lifetime, args =>
      {
        if (!ReferenceEquals(args.Cookie, tokenChangeFromModel) && !ReferenceEquals(args.Cookie, tokenChangeFromView))
          throw new ReadOnlyException("The property IsAppearingChecked is read-only.");
      });
    }

    private static readonly object myTokenSettingTextFromContent = new object();
  }
}
