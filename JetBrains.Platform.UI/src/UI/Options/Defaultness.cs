/*
 * Declares two summary states for a group of settings: how far they differ from their defaults,
 * and whether any of them are dirty.
 */
namespace JetBrains.UI.Options
{
  public enum Defaultness
  {
    AllInDefault,
    SomeSetExplicitlyToDefaultValue,
    SomeSetToNonDefault
  }

  public enum Dirtiness
  {
    AllClean,
    SomeDirty
  }
}
