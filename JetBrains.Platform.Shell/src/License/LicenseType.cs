namespace JetBrains.Application.License
{
  /// <summary>
  /// The kind of licence a key was issued as (bits 32-39 of the decoded key); INVALID for a key
  /// that does not decode.
  /// </summary>
  public enum LicenseType
  {
    INVALID = -1,
    Commercial = 0,
    Personal = 1,
    Academic = 2,
    OpenSource = 3,
    FLOATING = 4,
  }
}
