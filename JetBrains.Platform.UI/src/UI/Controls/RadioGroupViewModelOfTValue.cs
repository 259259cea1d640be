#if RESHARPER || SYNELIO || DOTCOVER
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.RichText;

#pragma warning disable 1591
namespace JetBrains.UI.Controls
{
  public class RadioGroupViewModel<TValue> : RadioGroupViewModel
  {
    private readonly RadioGroupModel<TValue> myModel;
    private readonly ListEvents<RadioGroupButtonViewModel<TValue>> myRadioButtonViewModelsEx;

    public RadioGroupViewModel([NotNull] Lifetime lifetime, [NotNull] RadioGroupModel<TValue> model)
      : base(lifetime, model.LabelText)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (model == null) throw new ArgumentNullException("model");

      myModel = model;
      myRadioButtonViewModelsEx = new ListEvents<RadioGroupButtonViewModel<TValue>>(lifetime, "RadioButtonViewModelsEx");

      InitButtonViewModels(lifetime, model);
      InitDataFlow(lifetime);
      InitLogging(lifetime);
    }

    private void InitLogging(Lifetime lifetime)
    {
      if (!RadioGroupModel<TValue>.OptionTrace) return;
      RadioButtonViewModels.LogChanges(lifetime, this);
      Label.LogChanges(lifetime, this);
      IsCheckBoxCheckedLogically.LogChanges(lifetime, this);
      IsCheckBoxCheckedVisually.LogChanges(lifetime, this);
      IndentRadioButtons.LogChanges(lifetime, this);
      IsCheckBoxVisible.LogChanges(lifetime, this);
      IsLabelVisible.LogChanges(lifetime, this);
    }

    private void InitButtonViewModels(Lifetime lifetime, RadioGroupModel<TValue> model)
    {
      model.RadioButtons.FlowInto(lifetime, myRadioButtonViewModelsEx, modelButton => new RadioGroupButtonViewModel<TValue>(lifetime, this, modelButton));
      myRadioButtonViewModelsEx.FlowInto(lifetime, RadioButtonViewModels, modelButton => modelButton);
    }

    private void InitDataFlow(Lifetime lifetime)
    {
      var isLabelNonEmpty = Model.LabelText.MakeFlag(lifetime, text => !RichText.RichText.IsNullOrEmpty(text), "NonEmpty");
      if (RadioGroupModel<TValue>.OptionTrace) isLabelNonEmpty.LogChanges(lifetime, this);

      PropertyBinding.CreateAnd(lifetime, Model.HasCheckbox.Invert(lifetime), isLabelNonEmpty).FlowInto(lifetime, IsLabelVisible);
      PropertyBinding.CreateAnd(lifetime, Model.HasCheckbox, isLabelNonEmpty).FlowInto(lifetime, IsCheckBoxVisible);

      var propRadiosShouldBeDisabled = PropertyBinding.CreateAnd(lifetime, IsCheckBoxVisible, IsCheckBoxCheckedVisually.Invert(lifetime));
      if (RadioGroupModel<TValue>.OptionTrace) propRadiosShouldBeDisabled.LogChanges(lifetime, this);

      myRadioButtonViewModelsEx.ForEachItem(lifetime, (lifeButton, button) => propRadiosShouldBeDisabled.FlowInto(lifeButton, button.ShouldBeDisabled));

      myRadioButtonViewModelsEx.ForEachItem(lifetime, (lifeButton, button) =>
        {
          Model.Value.Change.Advise_HasNew(lifeButton, args => button.IsChecked.Value = Equals(args.New, button.ButtonModel.Value));
          button.IsChecked.Change.Advise_RaisingFront(lifeButton, () => Model.Value.Value = button.ButtonModel.Value);
        });

      Model.Value.FlowInto(lifetime, IsCheckBoxCheckedLogically, val => !Equals(Model.NothingSelectedValue.Value, val));

      var valueBeforeDisabling = default(TValue);
      IsCheckBoxCheckedLogically.FlowInto(lifetime, Model.Value, isChecked =>
        {
          if (isChecked)
          {
            if (!Equals(Model.Value.Value, Model.NothingSelectedValue.Value)) return Model.Value.Value;

            if (!Equals(valueBeforeDisabling, Model.NothingSelectedValue.Value)
              && Model.RadioButtons.Any(btn => Equals(btn.Value, valueBeforeDisabling)))
            {
              return valueBeforeDisabling;
            }
            if (Model.RadioButtons.Any())
              return Model.RadioButtons.First().Value;
          }
          else
          {
            valueBeforeDisabling = Model.Value.Value;
          }

          return Model.NothingSelectedValue.Value;
        }
      );
    }

    public RadioGroupModel<TValue> Model
    {
      [System.Diagnostics.DebuggerStepThrough]
      get { return myModel; }
    }
  }
}
#pragma warning restore 1591
#endif
