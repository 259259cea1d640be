/*
 * Configuration name constants; JetContainer uses STANDALONE by default.
 */
namespace JetBrains.Container
{
  public class Configurations
  {
    public const string STANDALONE = "standalone";
    public const string TEST = "test";
  }
}
