/*
 * A shared property for each TValue, made read-only with a token that is created inline and kept
 * nowhere.
 */
using JetBrains.Annotations;

namespace JetBrains.DataFlow {
  public class NullProperty<TValue> {
    [NotNull]
    public static readonly IProperty<TValue> Instance = new Property<TValue>(EternalLifetime.Instance, "NULL").EnsureReadonly(new StandardPreconditions.ReadonlyToken("This is a constant NULL property instance, and its value cannot be modified."));
  }
}
