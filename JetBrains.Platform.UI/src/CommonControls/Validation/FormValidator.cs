/*
 * Tracks validation for one WinForms form. Controls in the form's tree are turned into validator
 * providers, providers are expanded into validators, and the form severity is kept equal to the
 * highest severity among the validators. The collections and bridges share a lifetime defined from
 * the form, and the constructor wires them in an order where every handler is in place before the
 * control tree is walked. Validators are re-evaluated when the form is shown or activated, or when
 * Update is called. ShowMessage shows a message box for the current severity and steps down
 * through lower severities while the user chooses to ignore them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.UI;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using MessageBox = JetBrains.Util.MessageBox;

namespace JetBrains.CommonControls.Validation
{
  public class FormValidator : IFormValidator
  {
    [NotNull] private readonly Form myForm;
    /// <summary>
    /// The aggregate severity; it starts at the enum's default value and changes only through the
    /// Severity setter, so SeverityChanged is raised for each change.
    /// </summary>
    private ValidatorSeverity mySeverity;

    [NotNull] private readonly ICollectionEvents<IValidatorProvider> myValidatorProviders;
    [NotNull] private readonly ICollectionEvents<IValidator> myValidators;

    protected internal FormValidator([NotNull] Form form, MainWindowPopupWindowContext mainWindowPopupWindowContext, PopupWindowManager popupWindowManager)
    {
      if (form == null)
        throw new ArgumentNullException("form");
      // A disposed form is rejected before any handler is attached to it.
      if (form.IsDisposed)
        throw new InvalidOperationException("Cannot validate a disposed form.");

      myForm = form;

      // Ends with the form; both collections and both bridges are scoped to this lifetime.
      var lifetime = form.DefineWinFormsLifetime();
      myValidators = new CollectionEvents<IValidator>(lifetime, "Validators", new JetHashSet<IValidator>(), true);
      myValidatorProviders = new CollectionEvents<IValidatorProvider>(lifetime, "ValidatorProviders", new JetHashSet<IValidatorProvider>(), true);
      // Clearing both collections when the lifetime ends drops the form validator's references to
      // validators and providers.
      lifetime.AddAction(() => myValidators.Clear());
      lifetime.AddAction(() => myValidatorProviders.Clear());

      // BeforeAddRemove refuses a validator without a message or layouter before it enters the
      // set; AddRemove then evaluates it and follows its severity.
      myValidators.BeforeAddRemove.Advise(lifetime, OnValidatorsBeforeAddRemove);
      myValidators.AddRemove.Advise(lifetime, OnValidatorsAddRemove);

      // Subscribes to provider additions before the control bridge at the end of the constructor
      // starts adding providers, so each provider found is expanded into validators.
      new BridgeValidatorProvidersToValidators(lifetime, myValidatorProviders, myValidators);

      Form.Shown += OnFormShown;
      Form.Activated += OnFormActivated;
      // The view is not stored; it works through the subscriptions it makes on Validators, made
      // here before any validator exists, so each validator added later gets a view.
      new FormValidatorView(this, mainWindowPopupWindowContext, popupWindowManager);
      // Walks the whole control tree immediately, so providers already on the form flow through
      // all the handlers set up above.
      new BridgeControlsToValidatorProviders(lifetime, Form, myValidatorProviders);
    }

    /// <summary>
    /// Called for each validator being added; a null Message or Layouter makes the add fail with
    /// InvalidOperationException.
    /// </summary>
    protected static void AssertValidValidator(IValidator validator)
    {
      if (validator.Message == null)
        throw new InvalidOperationException("The validator must have a message.");
      if (validator.Layouter == null)
        throw new InvalidOperationException("The validator must define a layouter.");
    }

    private static void OnValidatorsBeforeAddRemove(BeforeAddRemoveEventArgs<IValidator> args)
    {
      if (args.IsAdding)
        AssertValidValidator(args.Value);
    }

    public Form Form
    {
      get
      { return myForm; }
    }

    /// <summary>
    /// Exceptions from subscribers are logged rather than thrown, so they do not reach the code
    /// that changed the severity; the new value is already stored by then.
    /// </summary>
    protected void FireSeverityChanged(ValidatorSeverity old, ValidatorSeverity @new)
    {
      try
      {
        if (SeverityChanged != null)
          SeverityChanged(this, new PropertyChangedEventArgs<string, ValidatorSeverity>("Severity", old, @new));
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    public ValidatorSeverity Severity
    {
      get
      {
        return mySeverity;
      }

      protected set
      {
        // Setting an equal value is a no-op, so SeverityChanged fires only on a real change.
        if (mySeverity == value)
          return;
        var old = mySeverity;
        mySeverity = value;

        FireSeverityChanged(old, value);
      }
    }

    public ICollectionEvents<IValidatorProvider> ValidatorProviders
    {
      get
      {
        return myValidatorProviders;
      }
    }

    public ICollectionEvents<IValidator> Validators
    {
      get
      {
        return myValidators;
      }
    }
    
    public event EventHandler<PropertyChangedEventArgs<string, ValidatorSeverity>> SeverityChanged;

    /// <summary>
    /// Re-evaluates every validator when the form first appears; exceptions are logged so none
    /// escapes the WinForms event.
    /// </summary>
    private void OnFormShown(object sender, EventArgs e)
    {
      try
      {
        Update();
      }
      catch (Exception exc)
      {
        Logger.LogException(exc);
      }
    }

    /// <summary>
    /// Re-evaluates on each activation, so a value that changed while the form was inactive is
    /// reflected when the user returns.
    /// </summary>
    private void OnFormActivated(object sender, EventArgs e)
    {
      try
      {
        Update();
      }
      catch (Exception exc)
      {
        Logger.LogException(exc);
      }
    }

    private void OnValidatorsAddRemove(AddRemoveEventArgs<IValidator> args)
    {
      // A new validator is evaluated first, then subscribed, then reported as a change from None
      // to its current severity so the form severity can rise immediately.
      if (args.IsAdding)
      {
        args.Value.Update();
        args.Value.SeverityChanged += OnValidatorSeverityChanged;
        OnValidatorSeverityChanged(this, new PropertyChangedEventArgs<string, ValidatorSeverity>(null, ValidatorSeverity.None, args.Value.Severity));
      }
      if (args.IsRemoving)
      {
        // Removal is reported as a change from the validator's severity to None before
        // unsubscribing, which may lower the form severity.
        OnValidatorSeverityChanged(this, new PropertyChangedEventArgs<string, ValidatorSeverity>(null, args.Value.Severity, ValidatorSeverity.None));
        args.Value.SeverityChanged -= OnValidatorSeverityChanged;
      }
    }

    private void OnValidatorSeverityChanged(object sender, PropertyChangedEventArgs<string, ValidatorSeverity> args)
    {
      // A rise needs only a comparison with the form severity; a fall matters only when the old
      // value was at or above the form severity, and then the maximum is recomputed over all
      // validators.
      if (args.New > args.Old)
      {
        // The severity has increased in at least one validator.
        // Increase the form severity if necessary.
        if (args.New > Severity)
          Severity = args.New;
      }
      else if (args.New < args.Old)
      {
        // The severity has decreased in at least one validator.
        // Reduce the form severity if needed.
        if (args.Old >= Severity)
        {
          // Starting from None, the loop keeps the highest validator severity; with no validators
          // the form severity becomes None.
          var max = ValidatorSeverity.None;
          foreach (var validator in Validators)
            if (validator.Severity > max)
              max = validator.Severity;
          Severity = max;
        }
      }
    }

    /// <summary>
    /// Builds and shows one message box for validators at exactly the given severity and returns
    /// the severity to try next: one level lower when no validator has this severity or the user
    /// chooses to ignore it, otherwise the same severity.
    /// </summary>
    private ValidatorSeverity ShowMessage_OneSeverity(ValidatorSeverity severity)
    {
      // Collect the stuff to show.
      var text = new StringBuilder();
      // The severity's prefix, when it has one, becomes the first line of the message.
      if (!string.IsNullOrEmpty(ValidatorSeverityHelper.SeverityToMessagePrefix(severity)))
        text.AppendLine(ValidatorSeverityHelper.SeverityToMessagePrefix(severity));
      var showed = false;
      foreach (var validator in Validators)
        if (validator.Severity == severity)
        {
          showed = true;
          RichText msg = validator.Message;

          // Ensure that we have something to show; otherwise log an error and fall back to a generic message.
          if (string.IsNullOrEmpty((string) msg))
          {
            Logger.LogError("The validator “{0}”:“{1}” has provided no {2}-message.", validator, validator.GetType().AssemblyQualifiedName, severity);
            // Falls back to the message of a Win32Exception built from a fixed code so the box is
            // never blank.
            msg = (RichText) new Win32Exception(unchecked((int)0x80004005)).Message;
          }

          // The display mode of the severity decides whether every matching message is listed with
          // a bullet or only the first one is shown.
          if (ValidatorSeverityHelper.SeverityToMessageDisplay(severity) == ValidatorSeverityHelper.ShowValidatorMessages.All)
            text.AppendLine((string) ("• " + msg));
          else if (ValidatorSeverityHelper.SeverityToMessageDisplay(severity) == ValidatorSeverityHelper.ShowValidatorMessages.One)
          {
            // If the message should be the only one, exit the loop.
            text.AppendLine((string) msg);
            break;
          }
        }
      // Example: for a severity with underlying value 2 and no validator at it, value 1 is
      // returned and ShowMessage tries that next.
      if (!showed)
        // Cannot show anything with the severity; show the severity just below.
        return (ValidatorSeverity) ((int) severity - 1);

      // The text is still empty when the prefix is empty and the display mode appends neither form
      // of the message; a generic message is used then.
      if (text.Length == 0)
      {
        Logger.LogError("While collecting a message for the {0} severity on the “{1}” form, could not find a single validator with such a seveirty.", severity, Form.GetType().AssemblyQualifiedName);
        text.AppendLine(new Win32Exception(unchecked((int)0x80004005)).Message);
      }

      // Ignorable severities ask a Yes/No question with No as the default; answering Yes returns
      // one level lower.
      if (ValidatorSeverityHelper.CanIgnore(severity))
      {
        text.AppendLine();
        text.AppendLine(ValidatorSeverityHelper.IgnoreSuffix);

        // Show the message asking for whether to ignore this.
        if (MessageBox.ShowCore(Form.Handle, text.ToString(), ValidatorSeverityHelper.MessageBoxTitle, MessageBoxFlags.YesNo | MessageBoxFlags.DefaultNo | MessageBoxFlags.IconExclamation) == DialogBoxCommandId.Yes)
          // The user ignores this severity; show a severity just below.
          return (ValidatorSeverity) ((int) severity - 1);
      }
      else
        // Just show the message.
        MessageBox.ShowError(text.ToString(), ValidatorSeverityHelper.MessageBoxTitle, Form.Handle);

      // Reached when the message was only shown, or when the user declined to ignore it; the
      // unchanged value ends the loop in ShowMessage.
      return severity;
    }

    /// <summary>
    /// Starting at the form severity, shows messages while each call returns a lower severity that
    /// is still above None. Example: from value 3, ignoring it returns 2, so level 2 is shown; if
    /// that call returns 2 unchanged, the loop stops and 2 is returned.
    /// </summary>
    public ValidatorSeverity ShowMessage()
    {
      ValidatorSeverity prev;
      var current = Severity;
      
      // We show some severity.  If the user ignored this (the function returns a smaller severity), show a value
      // again, but not for None.
      do
      {
        prev = current;
        current = ShowMessage_OneSeverity(prev);
      }
      while (current < prev && current > ValidatorSeverity.None);

      return current;
    }

    /// <summary>
    /// Asks every validator to re-evaluate; any severity change they raise reaches the form through
    /// OnValidatorSeverityChanged.
    /// </summary>
    public void Update()
    {
      foreach (var validator in Validators)
        validator.Update();
    }

    /// <summary>
    /// Mirrors the control tree into the provider collection: a control that implements
    /// IValidatorProvider, and any validator harvested from it, are added and recorded per control,
    /// and ControlAdded and ControlRemoved handlers keep the collection in step as children come
    /// and go.
    /// </summary>
    public class BridgeControlsToValidatorProviders
    {
      private readonly ICollectionEvents<IValidatorProvider> myProviders;
      /// <summary>
      /// Records which providers came from each control, so DetachControl removes exactly those.
      /// </summary>
      private readonly OneToListMap<Control, IValidatorProvider> myMapControlsToProviders = new OneToListMap<Control, IValidatorProvider>();

      public BridgeControlsToValidatorProviders([NotNull] Lifetime lifetime, [NotNull] Control rootcontrol, [NotNull] ICollectionEvents<IValidatorProvider> providers)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (rootcontrol == null)
          throw new ArgumentNullException("rootcontrol");
        if (providers == null)
          throw new ArgumentNullException("providers");

        myProviders = providers;
        AttachControl(rootcontrol);
      }

      private void AttachControl(Control control)
      {
        // Attach the control as a provider itself.
        var icontrol = control as IValidatorProvider;
        if (icontrol != null)
        {
          myProviders.Add(icontrol);
          myMapControlsToProviders.AddValue(control, icontrol);
        }

        // Attach the control as a validator itself.
        var validator = ValidatorHarvester.Harvest(control);
        if (validator != null)
        {
          myProviders.Add(validator);
          myMapControlsToProviders.AddValue(control, validator);
        }

        // Descends into every existing child before subscribing, so whole subtrees already present
        // are attached in one call.
        foreach (Control ctr in control.Controls)
          AttachControl(ctr);

        control.ControlAdded += OnControlAdded;
        control.ControlRemoved += OnControlRemoved;
      }

      /// <summary>
      /// Undoes AttachControl: unsubscribes, detaches children first, then removes the providers
      /// recorded for this control; a control with none recorded only loses its subscriptions.
      /// </summary>
      private void DetachControl(Control control)
      {
        control.ControlAdded -= OnControlAdded;
        control.ControlRemoved -= OnControlRemoved;

        foreach (Control ctr in control.Controls)
          DetachControl(ctr);

        if (myMapControlsToProviders.ContainsKey(control))
        {
          var list = myMapControlsToProviders[control];
          myMapControlsToProviders.RemoveKey(control);
          foreach (var validator in list)
            myProviders.Remove(validator);
        }
      }

      /// <summary>
      /// Exceptions are logged so a failing provider does not break the WinForms event that added
      /// the control.
      /// </summary>
      private void OnControlAdded(object sender, ControlEventArgs e)
      {
        try
        {
          AttachControl(e.Control);
        }
        catch (Exception exc)
        {
          Logger.LogException(exc);
        }
      }

      private void OnControlRemoved(object sender, ControlEventArgs e)
      {
        try
        {
          DetachControl(e.Control);
        }
        catch (Exception exc)
        {
          Logger.LogException(exc);
        }
      }
    }

    /// <summary>
    /// Expands each added provider into its validators and removes them again with the provider.
    /// </summary>
    private class BridgeValidatorProvidersToValidators
    {
      private readonly ICollectionEvents<IValidator> myValidators;
      private readonly OneToListMap<IValidatorProvider, IValidator> myMapProvidersToValidators = new OneToListMap<IValidatorProvider, IValidator>();

      public BridgeValidatorProvidersToValidators([NotNull] Lifetime lifetime, [NotNull] ICollectionEvents<IValidatorProvider> validatorproviders, [NotNull] ICollectionEvents<IValidator> validators)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (validatorproviders == null)
          throw new ArgumentNullException("validatorproviders");
        if (validators == null)
          throw new ArgumentNullException("validators");

        myValidators = validators;
        validatorproviders.AddRemove.Advise(lifetime, OnValidatorProvidersAddRemove);
      }

      private void OnValidatorProvidersAddRemove(AddRemoveEventArgs<IValidatorProvider> args)
      {
        if (args.IsAdding)
        {
          IEnumerable<IValidator> listenum = args.Value.Validators;
          if (listenum == null)
            throw new InvalidOperationException("The validators list must not be Null.");

          // The enumeration is copied now, so removal later takes out exactly the validators added
          // here, even if the provider's Validators changes in between.
          IList<IValidator> list = new List<IValidator>(listenum);
          // Adding the same provider twice throws instead of adding its validators again.
          if (myMapProvidersToValidators.ContainsKey(args.Value))
            throw new InvalidOperationException("The provider has already been registered.");

          myMapProvidersToValidators.AddValueRange(args.Value, list);
          foreach (var validator in list)
            myValidators.Add(validator);
        }

        if (args.IsRemoving)
        {
          // Removing a provider that was never added throws with its name and type.
          if (!myMapProvidersToValidators.ContainsKey(args.Value))
            throw new InvalidOperationException(string.Format("The validator provider “{0}”:“{1}” has not been registered.", args.Value, args.Value.GetType().AssemblyQualifiedName));

          var list = myMapProvidersToValidators[args.Value];
          myMapProvidersToValidators.RemoveKey(args.Value);
          foreach (var validator in list)
            myValidators.Remove(validator);
        }
      }
    }
  }
}
