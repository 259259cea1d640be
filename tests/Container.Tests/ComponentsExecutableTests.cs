/*
 * Tests ComponentsExecutable.Main and JetContainer against two components declared here:
 * EchoApplication as the application Main runs, and a component whose only constructor is
 * internal. One test redirects Console.Out to catch the error text and restores it in a finally
 * block.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.Container;
using Xunit;

[assembly: AssemblyWithComponents]

namespace Container.Tests
{
  [ComponentImplementation]
  public class EchoApplication : IApplication
  {
    /// <summary>
    /// Static, so a test can read the arguments after Main returns.
    /// </summary>
    public static string[] LastArgs;

    public int Run(string[] args)
    {
      LastArgs = args;
      // Two arguments give 2 + 40 = 42, the exit code the first test expects.
      return args.Length + 40;
    }
  }

  [ComponentImplementation]
  public class HiddenConstructorComponent
  {
    internal HiddenConstructorComponent()
    {
    }
  }

  public class ComponentsExecutableTests
  {
    [Fact]
    public void RunsTheApplicationComponentAndReturnsItsExitCode()
    {
      int code = ComponentsExecutable.Main(new[] {"a", "b"}, typeof(EchoApplication).Assembly);

      Assert.Equal(42, code);
      Assert.Equal(new[] {"a", "b"}, EchoApplication.LastArgs);
      // Main leaves no container instance behind once it returns.
      Assert.False(ContainerBase.HasInstance);
    }

    [Fact]
    public void WithoutAnApplicationComponentPrintsTheErrorAndReturnsMinusOne()
    {
      TextWriter saved = Console.Out;
      var output = new StringWriter();
      Console.SetOut(output);
      int code;
      try
      {
        // The container library's own assembly has no IApplication component, so Main prints the
        // exception and returns -1.
        code = ComponentsExecutable.Main(new string[0], typeof(JetContainer).Assembly);
      }
      finally
      {
        Console.SetOut(saved);
      }

      Assert.Equal(-1, code);
      Assert.Contains("Unhandled exception: JetBrains.Container.ComponentContainerException", output.ToString());
      Assert.Contains("IApplication", output.ToString());
    }

    [Fact]
    public void CreatesAComponentWhoseOnlyConstructorIsNotPublic()
    {
      using (var container = new JetContainer())
      {
        // Binds the components of this assembly, including HiddenConstructorComponent with its
        // internal constructor.
        container.Binder.BindAssemblyRecursive(typeof(HiddenConstructorComponent).Assembly);
        Assert.IsType<HiddenConstructorComponent>(container.GetComponent(typeof(HiddenConstructorComponent)));
      }
    }
  }
}
