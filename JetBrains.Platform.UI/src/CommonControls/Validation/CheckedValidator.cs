using System;
using System.Reflection;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  ///   Represents validator with checkbox state.
  /// </summary>
  public class CheckedValidator : ControlValidator
  {
    /// <summary>
    /// Severity used whenever the check fails; a passing check always gives None.
    /// </summary>
    readonly ValidatorSeverity myDefaultSeverity;
    /// <summary>
    /// Used only when the group id is non-empty: IsValid reads it without a null check while the
    /// box is unchecked, and Update skips the other group members when it is null.
    /// </summary>
    readonly FormValidators myFormValidators;

    [NotNull]
    readonly string myGroupId;

    /// <summary>
    ///   Constructs the validator.
    /// </summary>
    /// <param name="control">The control to which the message icon will be attached to.</param>
    /// <param name="severity">The severity if the <paramref name="control" />'s validity check fails.</param>
    /// <param name="message">The message to be displayed.</param>
    /// <param name="windowsMessageHookManager">The <see cref="WindowsMessageHookManager" />.</param>
    /// <param name="formValidators">The <see cref="FormValidators" />.</param>
    /// <exception cref="ArgumentNullException"><paramref name="control" /> is <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException">The <paramref name="control" /> has no 'Checked:bool' property.
    ///   <para /></exception>
    public CheckedValidator([NotNull] Control control,
                            ValidatorSeverity severity,
                            [NotNull] RichText message,
                            WindowsMessageHookManager windowsMessageHookManager,
                            FormValidators formValidators)
      : this(control, severity, message, string.Empty, windowsMessageHookManager, formValidators)
    {
    }

    /// <summary>
    ///   Constructs the validator.
    /// </summary>
    /// <param name="control">The control to which the message icon will be attached to.</param>
    /// <param name="severity">The severity if the <paramref name="control" />'s validity check fails.</param>
    /// <param name="message">The message to be displayed.</param>
    /// <param name="groupid">The control's group id.</param>
    /// <param name="windowsMessageHookManager">The <see cref="WindowsMessageHookManager" />.</param>
    /// <param name="formValidators">The <see cref="FormValidators" />.</param>
    /// <exception cref="ArgumentNullException">(<paramref name="control" />,<paramref name="message" />,<paramref name="groupid" />) is <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException">The <paramref name="control" /> has no 'Checked:bool' property.
    ///   <para /></exception>
    public CheckedValidator([NotNull] Control control,
                            ValidatorSeverity severity,
                            [NotNull] RichText message,
                            [NotNull] string groupid,
                            WindowsMessageHookManager windowsMessageHookManager,
                            FormValidators formValidators)
      : base(control, windowsMessageHookManager)
    {
      // The base constructor has already validated control, so that check runs first.
      if (message == null) throw new ArgumentNullException("message");
      if (groupid == null) throw new ArgumentNullException("groupid");

      myDefaultSeverity = severity;
      // Set before Update below, so the first evaluation already has its text.
      Message = message;
      myGroupId = groupid;
      myFormValidators = formValidators;

      // Rejects controls without a public bool Checked property at construction, rather than
      // failing later inside Update.
      if (GetPropertyInfo(Control) == null)
        throw new InvalidOperationException(string.Format("The control “{0}” has no “Checked” property.", control.GetType().AssemblyQualifiedName));

      // The base constructor ran its own Update through the listener wiring only on state changes,
      // so the initial state is evaluated here.
      Update();
    }

    /// <summary>
    ///   Gets the <see cref="ControlValidator" />'s group id for the purpose of this validator.
    /// </summary>
    /// <value>
    ///   The group id.
    /// </value>
    public string GroupId
    {
      get { return myGroupId; }
    }

    /// <summary>
    ///   Gets the property info.
    /// </summary>
    /// <param name="control">The control.</param>
    /// <returns>The property info.</returns>
    public static PropertyInfo GetPropertyInfo(Control control)
    {
      // Matches only a public instance property named Checked of type bool with no indexer
      // parameters, as on CheckBox and RadioButton.
      var type = control.GetType();
      // ReSharper disable once PossibleNullReferenceException
      return type.GetProperty("Checked", // radio button, checkbox
                              BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty,
                              null, TypeOf.Boolean, EmptyArray<Type>.Instance, EmptyArray<ParameterModifier>.Instance);
    }

    bool IsChecked()
    {
      var pi = GetPropertyInfo(Control);
      // Reached only if the control type changed its shape since construction; the constructor
      // already rejects controls without the property.
      if (pi == null) throw new InvalidOperationException(string.Format("Could not get the property info."));
      return (bool)pi.GetValue(Control, EmptyArray<object>.Instance);
    }

    bool IsValid()
    {
      var isChecked = IsChecked();
      if (isChecked) return true;
      // An empty group id means the validator stands alone: unchecked is invalid.
      if (string.IsNullOrEmpty(GroupId)) return false;

      // The group is valid if any CheckedValidator registered for this control's form with the
      // same group id is checked, so only one option of a group needs to be set. A duplicate entry
      // of this validator is harmless because it is already known to be unchecked.
      foreach (var validator in myFormValidators.GetOrCreate(Control).Validators)
      {
        var checkedValidator = validator as CheckedValidator;
        if (checkedValidator != null && checkedValidator.GroupId == GroupId && checkedValidator.IsChecked())
          return true;
      }
      return false;
    }

    /// <summary>
    ///   Updates the <see cref="ControlValidator.Severity" /> based on the control's current state.
    /// </summary>
    public override void Update()
    {
      // Other members of the group are refreshed too, since their validity depends on this control.
      UpdateSeverity();
      if (string.IsNullOrEmpty(GroupId) || myFormValidators == null) return;
      foreach (var validator in myFormValidators.GetOrCreate(Control).Validators)
      {
        var checkedValidator = validator as CheckedValidator;
        if (checkedValidator != null && checkedValidator != this && checkedValidator.GroupId == GroupId)
          checkedValidator.UpdateSeverity();
      }
    }

    void UpdateSeverity()
    {
      Severity = IsValid() ? ValidatorSeverity.None : myDefaultSeverity;
    }
  }
}
