/*
 * Reflects over a control's instance fields, builds one validator for each ValidationAttribute on
 * each field, and returns them all wrapped in a fixed provider.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using JetBrains.Annotations;

namespace JetBrains.CommonControls.Validation
{
  public static class ValidatorHarvester
  {
    [CanBeNull]
    public static IValidatorProvider Harvest([NotNull] Control control)
    {
      if (control == null)
      {
        throw new ArgumentNullException("control");
      }

      // Without DeclaredOnly this includes inherited public fields, but private fields of base
      // classes aren't returned, so attributes on them aren't harvested.
      FieldInfo[] fields = control.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
      var res = new List<IValidator>();
      foreach (FieldInfo fieldInfo in fields)
      {
        var attributes = (ValidationAttribute[])fieldInfo.GetCustomAttributes(typeof(ValidationAttribute), false);
        foreach (ValidationAttribute attribute in attributes)
        {
          // A field that isn't a Control, or holds null, reaches BuildValidator as null; the
          // TextNotEmpty and TextIsValidPath attributes then throw ArgumentNullException.
          var c = fieldInfo.GetValue(control) as Control;
          IValidator validator = attribute.BuildValidator(c, control);
          res.Add(validator);
        }
      }
      // Never returns null; a control with no attributed fields gets an empty provider.
      return new StaticValidatorProvider(res);
    }

    public class StaticValidatorProvider : IValidatorProvider
    {
      private readonly IEnumerable<IValidator> myValidators;

      public StaticValidatorProvider(IEnumerable<IValidator> validators)
      {
        myValidators = validators;
      }

      public IEnumerable<IValidator> Validators
      {
        get { return myValidators; }
      }
    }
  }
}
