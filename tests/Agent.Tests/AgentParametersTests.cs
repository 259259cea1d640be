/*
 * Checks that AgentParameters reads build and configuration properties from the files that
 * environment variables name, and that SyneLioPropertiesBinder copies them into
 * PropertyBind-marked properties and into SubPropertyBind objects. The variables are cleared and
 * the files deleted afterwards, so later tests start without them.
 */
using System;
using System.IO;
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.BuildServer.CommonLoggers.Impl;
using Xunit;

namespace Agent.Tests
{
  public class AgentParametersTests
  {
    public class Settings
    {
      private readonly Settings myInner;
      /// <summary>
      /// Only the outer object gets an inner one, so binding goes one level down and stops at a
      /// null Inner.
      /// </summary>
      public Settings(bool inner) { myInner = inner ? new Settings(false) : null; }

      [PropertyBind(PropertyType.System, "runner.type")] public string Type { get; set; }
      [PropertyBind(PropertyType.Agent, "tool.path")] public string Path { get; set; }
      [PropertyBind(PropertyType.RunnerPlugin, "missing")] public string Missing { get; set; }
      [SubPropertyBind] public Settings Inner { get { return myInner; } }
    }

    [Fact]
    public void PropertiesAreBoundFromTheFilesTheEnvironmentNames()
    {
      var build = Path.GetTempFileName();
      var config = Path.GetTempFileName();
      // The test expects the # line to be skipped, spaces around = to be dropped, and the trailing
      // backslash to join the next line with its indent removed, giving /work/co/src.
      File.WriteAllText(build, "# build parameters\nrunner.type = NUnit-2.6.0\nsynelio.build.checkoutDir=/work/co\\\n  /src\n");
      File.WriteAllText(config, "tool.path:c\\:\\\\tools\\u0041\n");
      Environment.SetEnvironmentVariable(AgentParameters.BUILD_PROPERTIES_VARIABLE, build);
      Environment.SetEnvironmentVariable(AgentParameters.CONFIG_PROPERTIES_VARIABLE, config);
      // With no runner file, 'missing' finds no value and keeps the default set below.
      Environment.SetEnvironmentVariable(AgentParameters.RUNNER_PROPERTIES_VARIABLE, null);
      try
      {
        var agent = new AgentParameters();
        var settings = new Settings(true) {Missing = "default"};
        new SyneLioPropertiesBinder(agent).BindProperties(settings);

        Assert.Equal("NUnit-2.6.0", settings.Type);
        Assert.Equal("c:\\toolsA", settings.Path);
        Assert.Equal("default", settings.Missing);
        Assert.Equal("NUnit-2.6.0", settings.Inner.Type);
        Assert.Equal("/work/co/src", agent.CheckoutDirectory);
        Assert.Equal(Environment.GetEnvironmentVariable("PATH"), agent.GetBuildParameter("env.PATH"));
      }
      finally
      {
        Environment.SetEnvironmentVariable(AgentParameters.BUILD_PROPERTIES_VARIABLE, null);
        Environment.SetEnvironmentVariable(AgentParameters.CONFIG_PROPERTIES_VARIABLE, null);
        File.Delete(build);
        File.Delete(config);
      }
    }
  }
}
