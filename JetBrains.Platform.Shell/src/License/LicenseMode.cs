namespace JetBrains.Application.License
{
  /// <summary>
  /// How the product is licensed. The licence checker stores the name of the value in the licence
  /// settings and reads it back by name; the first value is the default of a fresh licence
  /// information (no mode chosen yet).
  /// </summary>
  public enum LicenseMode
  {
    NONE,
    CHOOSE_MODE,
    LOCAL,
    EVALUATION,
    FLOATING,
    PERMANENT_TICKET,
    ANONYMOUS,
  }
}
