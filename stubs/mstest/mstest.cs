// Stand-in for mstest.exe, the IDE vendor's command-line test runner, which is not to be had here.
// It takes the switches the MSTestExe plug-in (007) passes: /testcontainer:FILE (any number),
// /resultsfile:FILE, /test:NAME (any number); /runconfig:, /testmetadata:, /testlist: and /unique
// are accepted and not used. It runs the [TestMethod] methods of the [TestClass] classes of each
// container (attributes matched by name), writes a result file in the runner's TRX form and
// exits with 0 when every test passed, 1 otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace MSTestStandIn
{
  public static class Program
  {
    private const string NS = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";

    public static int Main(string[] args)
    {
      var containers = new List<string>();
      var tests = new List<string>();
      string resultsFile = null;
      foreach (var arg in args)
      {
        if (arg.StartsWith("/testcontainer:")) containers.Add(Value(arg));
        else if (arg.StartsWith("/resultsfile:")) resultsFile = Value(arg);
        else if (arg.StartsWith("/test:")) tests.Add(Value(arg));
      }
      Console.WriteLine("mstest stand-in: {0} container(s)", containers.Count);
      if (containers.Count == 0 || resultsFile == null)
      {
        Console.Error.WriteLine("Usage: mstest /testcontainer:FILE... /resultsfile:FILE [/test:NAME...]");
        return 1;
      }

      var doc = new XmlDocument();
      var run = Add(doc, doc, "TestRun");
      run.SetAttribute("id", Guid.NewGuid().ToString());
      run.SetAttribute("name", "mstest stand-in run");
      var summary = Add(doc, run, "ResultSummary");
      var definitions = Add(doc, run, "TestDefinitions");
      var results = Add(doc, run, "Results");
      int passed = 0, failed = 0;
      foreach (var container in containers)
      {
        var assembly = Assembly.LoadFrom(Path.GetFullPath(container));
        foreach (var type in assembly.GetTypes())
        {
          if (!HasAttribute(type, "TestClassAttribute")) continue;
          foreach (var method in type.GetMethods())
          {
            // Methods marked [Ignore] are run here too, whereas the real runner skips them.
            if (!HasAttribute(method, "TestMethodAttribute") || !Selected(tests, type, method)) continue;
            var id = Guid.NewGuid().ToString();
            var definition = Add(doc, definitions, "UnitTest");
            definition.SetAttribute("name", method.Name);
            definition.SetAttribute("id", id);
            var testMethod = Add(doc, definition, "TestMethod");
            testMethod.SetAttribute("codeBase", assembly.Location);
            testMethod.SetAttribute("className", type.FullName);
            testMethod.SetAttribute("name", method.Name);

            var result = Add(doc, results, "UnitTestResult");
            result.SetAttribute("testId", id);
            result.SetAttribute("testName", method.Name);
            var error = Run(type, method, result, doc);
            result.SetAttribute("outcome", error == null ? "Passed" : "Failed");
            if (error == null) passed++;
            else failed++;
            Console.WriteLine("{0} {1}.{2}", error == null ? "Passed" : "Failed", type.FullName, method.Name);
          }
        }
      }
      summary.SetAttribute("outcome", failed == 0 ? "Completed" : "Failed");
      var counters = Add(doc, summary, "Counters");
      counters.SetAttribute("total", (passed + failed).ToString());
      counters.SetAttribute("executed", (passed + failed).ToString());
      counters.SetAttribute("passed", passed.ToString());
      counters.SetAttribute("failed", failed.ToString());
      doc.Save(resultsFile);
      Console.WriteLine("Results file: {0}", resultsFile);
      return failed == 0 ? 0 : 1;
    }

    private static Exception Run(Type type, MethodInfo method, XmlElement result, XmlDocument doc)
    {
      var saved = Console.Out;
      var output = new StringWriter();
      Exception error = null;
      var start = DateTime.Now;
      Console.SetOut(output);
      try
      {
        // Only the test method runs, on a fresh instance. Unlike the real runner, this stub runs
        // no [ClassInitialize], [TestInitialize] or [TestCleanup] method and ignores
        // [ExpectedException], so any thrown exception fails the test.
        method.Invoke(Activator.CreateInstance(type), new object[0]);
      }
      catch (TargetInvocationException e)
      {
        error = e.InnerException;
      }
      finally
      {
        Console.SetOut(saved);
      }
      result.SetAttribute("duration", (DateTime.Now - start).ToString());
      var outputElement = Add(doc, result, "Output");
      Add(doc, outputElement, "StdOut").InnerText = output.ToString();
      if (error != null)
      {
        var info = Add(doc, outputElement, "ErrorInfo");
        Add(doc, info, "Message").InnerText = error.Message;
        Add(doc, info, "StackTrace").InnerText = error.StackTrace ?? "";
      }
      return error;
    }

    private static bool Selected(List<string> tests, Type type, MethodInfo method)
    {
      if (tests.Count == 0) return true;
      foreach (var test in tests)
        if ((type.FullName + "." + method.Name).Contains(test)) return true;
      return false;
    }

    private static bool HasAttribute(MemberInfo member, string name)
    {
      foreach (var attribute in member.GetCustomAttributes(true))
        if (attribute.GetType().Name == name) return true;
      return false;
    }

    private static XmlElement Add(XmlDocument doc, XmlNode parent, string name)
    {
      var element = doc.CreateElement(name, NS);
      parent.AppendChild(element);
      return element;
    }

    private static string Value(string arg)
    {
      return arg.Substring(arg.IndexOf(':') + 1);
    }
  }
}
