/*
 * Gives the plug-in tests a program to start and tests to run. Main echoes its arguments joined by
 * "|", which PlatformRunnerTests looks for. There are also two MSTest methods and two
 * Machine.Specifications contexts, one tagged "fast" and one "slow".
 */
using System;
using Machine.Specifications;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PluginsData
{
  public static class Program
  {
    // Prints its arguments and exits with the first one as its code.
    public static int Main(string[] args)
    {
      Console.WriteLine("PluginsData args: " + string.Join("|", args));
      // With no arguments the code is 0; a first argument that is not an integer makes int.Parse
      // throw.
      return args.Length == 0 ? 0 : int.Parse(args[0]);
    }
  }

  [TestClass]
  public class ArithmeticTests
  {
    [TestMethod]
    public void AddsTwoNumbers()
    {
      Console.WriteLine("adding");
      Assert.AreEqual(4, 2 + 2);
    }

    [TestMethod]
    public void DividesWithRemainder()
    {
      Assert.AreEqual(3, 7 % 3, "7 mod 3");
    }
  }

  [Tags("fast")]
  public class when_a_word_is_reversed
  {
    static string result;
    Because of = () => result = new string(new[] {'c', 'b', 'a'});
    It gives_the_letters_backwards = () => Assert.AreEqual("cba", result);
  }

  [Tags("slow")]
  public class when_a_list_is_empty
  {
    static int[] list;
    Establish context = () => list = new int[0];
    It has_one_item = () => Assert.AreEqual(1, list.Length, "items");
  }
}
