#if RESHARPER || SYNELIO || DOTCOVER
using System;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Special;

#pragma warning disable 1591
namespace JetBrains.UI.Controls
{
  /// <summary>
  /// Model of a group of radio buttons. With this model, every button has an associated value.<br/>
  /// There is also an optional check box; when it is cleared, the group holds <see cref="NothingSelectedValue"/>.
  /// </summary>
  /// <typeparam name="TValue">Type AssociatedValue</typeparam>
  public class RadioGroupModel<TValue>
  {
    internal static readonly bool OptionTrace = Defines.IsModeAssert;

    private readonly Lifetime myLifetime;

    public readonly Property<bool> HasCheckbox;

    public readonly IProperty<RichText.RichText> LabelText;

    public readonly Property<TValue> NothingSelectedValue;

    /// <summary>
    /// Current value of this radio group - the selected value, or <see cref="NothingSelectedValue"/> if none of the radios are selected<br/>
    /// Setting this value selects the corresponding radio
    /// </summary>
    public readonly Property<TValue> Value;

    [NotNull]
    public readonly ListEvents<RadioButtonModel> RadioButtons;

    public RadioGroupModel(Lifetime lifetime)
    {
      myLifetime = lifetime;

      Value = new Property<TValue>(lifetime, "Value");
      NothingSelectedValue = new Property<TValue>(lifetime, "NothingSelectedValue");

      LabelText = new Property<RichText.RichText>(lifetime, "LabelText", RichText.RichText.Empty);
      HasCheckbox = new Property<bool>(lifetime, "HasCheckbox");

      RadioButtons = new ListEvents<RadioButtonModel>(lifetime, "RadioButtons");

      InitDataFlow(lifetime);
      InitLogging(lifetime);
    }

    private void InitLogging(Lifetime lifetime)
    {
      if (!OptionTrace) return;
      Value.LogChanges(lifetime, this);
      NothingSelectedValue.LogChanges(lifetime, this);
      LabelText.LogChanges(lifetime, this);
      HasCheckbox.LogChanges(lifetime, this);
      RadioButtons.LogChanges(lifetime, this);
    }

    [Obsolete("Do the adds on the radio button object returned from AddRadioButton call.")]
    public void AddComment([NotNull] RichText.RichText text)
    {
      if (text == null) throw new ArgumentNullException("text");

      RadioButtonModel lastItem = RadioButtons.LastOrDefault();
      if (lastItem == null)
      {
        throw new InvalidOperationException("There are no buttons to add a comment for.");
      }

      lastItem.AddComment(text);
    }

    [Obsolete("Do the adds on the radio button object returned from AddRadioButton call.")]
    public void AddDependent([NotNull] object control)
    {
      if (control == null) throw new ArgumentNullException("control");

      if (control is RadioButton)
        throw new InvalidOperationException("Only own radiobuttons are allowed in the controls.");

      var lastItem = RadioButtons.LastOrDefault();
      if (lastItem == null)
      {
        throw new InvalidOperationException("There are no buttons to add a dependent control for.");
      }
      lastItem.DependentItems.Add(control);
    }

    [NotNull]
    public RadioButtonModel AddRadioButton([NotNull] RichText.RichText text, TValue value)
    {
      if (text == null) throw new ArgumentNullException("text");

      myLifetime.AssertIsAlive();

      if (RadioButtons.Any(rb => Equals(rb.Value, value)))
        throw new InvalidOperationException(string.Format("There is already a button with this value “{0}”.", value));
      var button = new RadioButtonModel(myLifetime, value, text);
      RadioButtons.Add(button);
      return button;
    }

    private void InitDataFlow(Lifetime lifetime)
    {
      RadioButtons.BeforeAddRemove.Advise(lifetime, args =>
        {
          if (!args.IsAdding) return;
          if (RadioButtons.Any(button => Equals(button.Value, args.Value.Value)))
          {
            throw new InvalidOperationException(string.Format("Cannot add radio button with value “{0}” because a radio button " +
              "with the same value is already present in the radio buttons collection.", args.Value.Value.QuoteIfNeeded()));
          }
          if (HasCheckbox.Value)
          {
            if (!Equals(NothingSelectedValue.Value, default(TValue)) && Equals(NothingSelectedValue.Value, args.Value.Value))
            {
              throw new InvalidOperationException(string.Format("Cannot add radio button with value “{0}” because this value has already been assigned as the nothing-selected-value of the group.",
                args.Value.Value.QuoteIfNeeded()));
            }
          }
        });

      RadioButtons.AddRemove.Advise_Remove(lifetime, args =>
        {
          if (Equals(args.Value.Value, Value.Value))
          {
            Value.Value = RadioButtons.IsEmpty() ? NothingSelectedValue.Value : RadioButtons.First().Value;
          }
        });

      Value.BeforeChange.Advise(lifetime, args =>
        {
          if (Equals(NothingSelectedValue.Value, args.New)) return;
          if (!RadioButtons.Any(btn => Equals(btn.Value, args.New)))
          {
            throw new InvalidOperationException(string.Format("Cannot set the value “{0}” because there are no items " +
              "with such a value.", args.New));
          }
        });

      NothingSelectedValue.FlowInto(lifetime, Value);

      Action validateNothingSelectedValue = () =>
        {
          if (!HasCheckbox.Value) return;
          var valueNothing = NothingSelectedValue.Value;
          if (Equals(valueNothing, default(TValue))) return;

          if (RadioButtons.Any(button => Equals(button.Value, valueNothing)))
          {
            throw new InvalidOperationException(string.Format("Cannot set nothing-selected-value "
              + "to “{0}” because this value has already been assigned to one of the"
              + " buttons in the group.", valueNothing.QuoteIfNeeded()));
          }
        };

      NothingSelectedValue.Change.Advise_HasNew(lifetime, validateNothingSelectedValue);
      HasCheckbox.Change.Advise_HasNew(lifetime, validateNothingSelectedValue);
    }

    public class RadioButtonModel
    {
      public readonly TValue Value;
      public readonly IProperty<object> Label;

      public readonly IListEvents<object> DependentItems;

      public RadioButtonModel([NotNull] Lifetime lifetime, TValue value, [NotNull] RichText.RichText label)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (label == null) throw new ArgumentNullException("label");

        Value = value;
        Label = new Property<object>(lifetime, "RadioLabel", label);
        DependentItems = new ListEvents<object>(lifetime, "RadioDependentItems");
      }

      public void AddComment([NotNull] RichText.RichText text)
      {
        if (text == null) throw new ArgumentNullException("text");

        DependentItems.Add(text);
      }
    }

    public Lifetime Lifetime
    {
      [System.Diagnostics.DebuggerStepThrough]
      get { return myLifetime; }
    }
  }
}
#pragma warning restore 1591
#endif
