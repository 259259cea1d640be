namespace JetBrains.SyneLio.Utils.Runtime
{
  /// <summary>
  /// Process platform a program is asked to run under. Default asks for no switch at all; MSIL
  /// accepts any bitness; X86 and X64 ask for a 32-bit or 64-bit process.
  /// Written as XML attributes by name, so the names must stay.
  /// </summary>
  public enum PlatformType
  {
    Default,
    MSIL,
    X86,
    X64
  }
}
