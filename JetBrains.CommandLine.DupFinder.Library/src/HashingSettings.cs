namespace JetBrains.CommandLine.DupFinder.Library
{
  /// <summary>
  /// What code may differ in and still count as the same: with a flag on, the named kind of token is compared by its kind
  /// only (a type name of a qualified name by its last part only, for NormalizeTypes).
  /// </summary>
  public class HashingSettings
  {
    public bool NormalizeTypes { get; set; }

    public bool DiscardLiterals { get; set; }

    public bool DiscardFieldsName { get; set; }

    public bool DiscardLocalVariablesName { get; set; }

    public bool DiscardTypes { get; set; }
  }
}
