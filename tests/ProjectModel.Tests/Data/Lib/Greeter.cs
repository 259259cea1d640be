/*
 * Builds "Hello, " followed by the name through Lib.Util.Text.Join.
 */
namespace Lib
{
  public class Greeter
  {
    public string Greet(string name) { return Util.Text.Join("Hello, ", name); }
  }
}
