/*
 * Prints the greeting that Lib's Greeter builds for "world".
 */
namespace App
{
  public static class Program
  {
    public static void Main() { System.Console.WriteLine(new Lib.Greeter().Greet("world")); }
  }
}
