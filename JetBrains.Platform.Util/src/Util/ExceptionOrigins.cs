/*
 * Marker subclasses that refine the in-code and out-of-code groups; loggers recognise them through
 * type checks.
 */
namespace JetBrains.Util
{
  public class AssertionExorigin : InCodeExorigin
  {
  }

  public class OuterWorldExorigin : OutOfCodeExorigin
  {
  }

  public class ForeignCodeExorigin : InCodeExorigin
  {
  }

  public class AlgorithmExorigin : InCodeExorigin
  {
  }
}
