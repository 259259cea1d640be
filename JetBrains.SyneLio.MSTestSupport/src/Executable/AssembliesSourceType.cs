/*
 * Declares an enum with two values, LIST and CONFIG, numbered 0 and 1 by default.
 */
namespace JetBrains.SyneLio.MSTestSupport.Executable
{
  public enum AssembliesSourceType
  {
    LIST,
    CONFIG
  }
}
