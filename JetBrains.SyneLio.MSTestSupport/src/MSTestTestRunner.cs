/*
 * Runs one MSTest test container inside this process by loading the MSTest command-line assembly
 * and driving its Executor type through reflection. RunTests checks the paths, loads the assembly,
 * and queues commands on the executor. It then subscribes to the start and finish events on the
 * Tmi object, runs the executor, and wraps the run in one test suite on the logger. While the run
 * is going, the two public handlers turn each result into a test block, output and problem
 * messages. The handlers use myTmi and the cached deployment directory, so they only work after
 * RunTests has set myTmi.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.MSTestSupport.Executable;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.MSTestSupport
{
  public class MSTestTestRunner
  {
    [NotNull] private readonly ITestMessage myTestLogger;
    /// <summary>
    /// Deployment directory of the first test run. It is looked up at the first test start and
    /// reused for every later test.
    /// </summary>
    private string myRunDeploymentDirectory;
    /// <summary>
    /// Untyped Tmi object taken from CommandFactory. Handlers use it to resolve result ids and test
    /// runs.
    /// </summary>
    private object myTmi;

    public MSTestTestRunner([NotNull] ITestMessage testLogger)
    {
      myTestLogger = testLogger;
    }

    public void RunTests([NotNull] MSTestRunParameters parameters)
    {
      string mstestLocation = parameters.MSTestLocation;
      if (string.IsNullOrEmpty(mstestLocation))
        throw new MSTestException("MSTest home directory is empty");

      // Only the directory and the presence of mstest.exe inside it are checked here; the exe
      // itself is not started.
      if (!Directory.Exists(mstestLocation) || !File.Exists(Path.Combine(mstestLocation, MSTEST_EXE)))
        throw new MSTestException(string.Format("MSTest wasn't found on path '{0}'", mstestLocation));

      string assemblyLocation = parameters.AssemblyLocation;
      if (string.IsNullOrEmpty(assemblyLocation))
        throw new MSTestException("Test container's location is empty");
      
      if (!File.Exists(assemblyLocation))
        throw new MSTestException(string.Format("Test container wasn't found on path '{0}'", assemblyLocation));

      var resolver = new AssemblyResolver();
      string privateAssembliesPath = Path.Combine(mstestLocation, PRIVATE_ASSEMBLIES);
      // The resolver is given each folder that the command-line assembly is tried from.
      resolver.AddPaths(new[] { privateAssembliesPath });
      Assembly qtcmdline;
      // Three load attempts in order: the PrivateAssemblies folder under the MSTest location, then
      // the current directory, then a load by full assembly name.
      try
      {
        qtcmdline = Assembly.LoadFrom(Path.Combine(privateAssembliesPath, COMMANDLINE_DLL));
      }
      catch (FileNotFoundException)
      {
        // VS 2012 with Visual Studio Agent Services
        try
        {
          privateAssembliesPath = Environment.CurrentDirectory;
          resolver.AddPaths(new[] { privateAssembliesPath });
          qtcmdline = Assembly.LoadFrom(Path.Combine(privateAssembliesPath, COMMANDLINE_DLL));
        }
        catch
        {
          // Load from GAC
          qtcmdline = Assembly.Load(COMMANDLINE_DLL_FQN);
        }
      }

      // The starting directory is kept so it can be restored after the run.
      var oldDir = Environment.CurrentDirectory;
      var testDir = Path.GetDirectoryName(assemblyLocation);
      // VS 2012 fails if it couldn't find assembly's directory in "current directory"
      if (!string.IsNullOrEmpty(testDir))
        Environment.CurrentDirectory = testDir;

      var executorType = qtcmdline.GetType("Microsoft.VisualStudio.TestTools.CommandLine.Executor");
      var executor = Activator.CreateInstance(executorType);
      // Init is non-public, so it is found with NonPublic | Instance flags. It runs before any
      // command is added.
      executorType.GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(executor, new object[0]);

      // "TestContainer" creates TestContainerCommand, initialized with the container path.
      // "NoResults" creates NoResultsCommand, which gets no Initialize call.
      CreateAndAddCommand(qtcmdline, executor, "TestContainer", assemblyLocation);
      CreateAndAddCommand(qtcmdline, executor, "NoResults", null);

      foreach (var testKey in ourTestKeys)
        CreateAndAddCommand(qtcmdline, executor, "TestCase", testKey);

      if (!parameters.IsolateRun)
        CreateAndAddCommand(qtcmdline, executor, "NoIsolation", null);

      if (!string.IsNullOrEmpty(parameters.RunConfigurationFilename))
        CreateAndAddCommand(qtcmdline, executor, "RunConfig", parameters.RunConfigurationFilename);

      // Tmi is required to get test results
      var commandFactoryType = qtcmdline.GetType("Microsoft.VisualStudio.TestTools.CommandLine.CommandFactory");
      myTmi = commandFactoryType.GetProperty("Tmi", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);

      // The delegate type is a nested member looked up by name. Both handlers bind to this
      // instance through public instance method lookups, so renaming them or changing their
      // visibility or signature breaks the subscription.
      var eventType = (Type)myTmi.GetType().GetMember("TestResultEventHandler")[0];
      var handler = Delegate.CreateDelegate(eventType, this, GetType().GetMethod("TestFinishedHandler", BindingFlags.Public | BindingFlags.Instance));
      myTmi.GetType().GetEvent("TestFinishedEvent").AddEventHandler(myTmi, handler);
      handler = Delegate.CreateDelegate(eventType, this, GetType().GetMethod("TestStartedHandler", BindingFlags.Public | BindingFlags.Instance));
      myTmi.GetType().GetEvent("TestStartedEvent").AddEventHandler(myTmi, handler);

      // The suite is named after the container file; for example, C:\tests\Foo.Tests.dll gives
      // "Foo.Tests".
      string testSuite = Path.GetFileNameWithoutExtension(assemblyLocation);
      myTestLogger.OpenTestSuite(DateTime.Now, testSuite);

      // Execute raises the subscribed events while tests run. A false result throws
      // MSTestException before the suite is closed.
      var result = executorType.GetMethod("Execute").Invoke(executor, new object[0]);
      if (!(bool) result)
        throw new MSTestException("Internal MSTest error occured.");

      myTestLogger.CloseTestSuite(DateTime.Now, testSuite);

      // The Tmi object and the executor are disposed only if they implement IDisposable.
      var tmiDisposable = myTmi as IDisposable;
      if (tmiDisposable != null)
        tmiDisposable.Dispose();

      var executorDisposable = executor as IDisposable;
      if (executorDisposable != null)
        executorDisposable.Dispose();

      Directory.SetCurrentDirectory(oldDir);
    }

    private static void CreateAndAddCommand(Assembly qtcmdline, object executor, string commandName, string initParameter)
    {
      // Assembly.CreateInstance returns null for an unknown type name, so a command the loaded
      // assembly lacks is skipped without error.
      var command = qtcmdline.CreateInstance("Microsoft.VisualStudio.TestTools.CommandLine." + commandName + "Command");
      if (command == null)
        return;

      // Initialize receives the string only when a parameter is given.
      if (initParameter != null)
        command.GetType().GetMethod("Initialize").Invoke(command, new[] {initParameter});
      executor.GetType().GetMethod("Add").Invoke(executor, new[] {command});
    }

    [UsedImplicitly]
    public void TestStartedHandler(object sender, EventArgs args)
    {
      // Before each test, the current directory is switched to the run's deployment folder.
      SetupTestEnvironment();

      string testName;
      string className;
      GetTestResult(args, out testName, out className);

      myTestLogger.OpenTestBlock(DateTime.Now, testName);
    }

    [UsedImplicitly]
    public void TestFinishedHandler(object sender, EventArgs args)
    {
      var time = DateTime.Now;

      string testName;
      string className;
      var result = GetTestResult(args, out testName, out className);

      // Result properties are read by name from the untyped object, so a property missing in the
      // loaded MSTest version throws here.
      var hasPassed = (bool) GetProperty(result, "HasPassed");
      var errorMessage = (string)GetProperty(result, "ErrorMessage");
      var errorStackTrace = (string)GetProperty(result, "ErrorStackTrace");

      var stdout = (string)GetProperty(result, "StdOut");
      var stderr = (string)GetProperty(result, "StdErr");

      // Empty output streams are not reported; false marks stdout, true stderr.
      if (!string.IsNullOrEmpty(stdout))
        myTestLogger.TestOutputMessage(time, testName, false, stdout);
      if (!string.IsNullOrEmpty(stderr))
        myTestLogger.TestOutputMessage(time, testName, true, stderr);

      if (!hasPassed)
        myTestLogger.TestProblemMessage(time, testName, errorMessage, errorStackTrace);

      myTestLogger.CloseTestBlock(time, testName);
    }

    /// <summary>
    /// Only the first entry of ResultIds is used. Tmi.GetResult turns it into the full result, and
    /// that result's Test supplies the name sent to the logger.
    /// </summary>
    private object GetTestResult(EventArgs args, out string testName, out string className)
    {
      var resultIds = GetProperty(args, "ResultIds");
      var resultId = resultIds.GetType().GetMethod("GetValue", new[] { typeof(int) }).Invoke(resultIds, new object[] {0});
      var result = myTmi.GetType().GetMethod("GetResult").Invoke(myTmi, new[] {resultId});

      var test = GetProperty(result, "Test");
      testName = (string) GetProperty(test, "HumanReadableId");
      className = (string) GetProperty(test, "FullyQualifiedClassName");
      return result;
    }

    private void SetupTestEnvironment()
    {
      // The lookup repeats until it finds a non-empty directory. It reads
      // RunConfiguration.RunDeploymentOutDirectory of the first test run.
      if (string.IsNullOrEmpty(myRunDeploymentDirectory))
      {
        var result = myTmi.GetType().GetMethod("GetTestRuns", new Type[0]).Invoke(myTmi, null);
        var run = result.GetType().GetMethod("GetValue", new[] {typeof (int)}).Invoke(result, new object[] {0});
        var config = run.GetType().GetProperty("RunConfiguration").GetValue(run, null);
        myRunDeploymentDirectory = (string) config.GetType().GetProperty("RunDeploymentOutDirectory").GetValue(config, null);
      }
      Environment.CurrentDirectory = myRunDeploymentDirectory;
    }

    /// <summary>
    /// Type.GetProperty returns null for an unknown name, so the following GetValue throws
    /// NullReferenceException. obj must not be null either.
    /// </summary>
    private static object GetProperty(object obj, string property)
    {
      return obj.GetType().GetProperty(property).GetValue(obj, null);
    }

    #region Constants
    private static readonly string[] ourTestKeys = {};

    private const string MSTEST_EXE = "mstest.exe";
    private const string PRIVATE_ASSEMBLIES = "PrivateAssemblies";
    private const string COMMANDLINE_DLL = "Microsoft.VisualStudio.QualityTools.CommandLine.dll";
    private const string COMMANDLINE_DLL_FQN = "Microsoft.VisualStudio.QualityTools.CommandLine, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
    #endregion
  }
}
