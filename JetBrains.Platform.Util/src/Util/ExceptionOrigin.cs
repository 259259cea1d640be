/*
 * Empty marker classes; loggers classify an exception by the runtime type of its origin.
 */
namespace JetBrains.Util
{
  public class ExceptionOrigin
  {
  }

  public class InCodeExorigin : ExceptionOrigin
  {
  }

  public class OutOfCodeExorigin : ExceptionOrigin
  {
  }

  public class InformationalExorigin : ExceptionOrigin
  {
  }
}
