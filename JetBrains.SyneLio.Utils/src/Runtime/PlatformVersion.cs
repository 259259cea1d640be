namespace JetBrains.SyneLio.Utils.Runtime
{
  /// <summary>
  /// Runtime a program is asked to run under: the lowest CLR version it needs (VER_*), or the Mono
  /// runtime of that version (MONO_*). Default asks for no switch at all.
  /// Written as XML attributes by name, so the names must stay.
  /// </summary>
  public enum PlatformVersion
  {
    Default,
    VER_10,
    VER_20,
    VER_40,
    MONO_10,
    MONO_20,
    MONO_40
  }
}
