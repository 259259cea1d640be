/*
 * Supplies a non-null sequence of validators, which a form validator can hold in its
 * ValidatorProviders collection.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.CommonControls.Validation
{
  public interface IValidatorProvider
  {
    [NotNull]
    IEnumerable<IValidator> Validators { get; }
  }
}
