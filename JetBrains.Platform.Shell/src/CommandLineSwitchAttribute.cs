/*
 * An assembly-level attribute, allowed more than once per assembly, that records a command-line
 * switch name and how many parameters it takes, zero by default.
 */
namespace JetBrains.Application
{
  using System;

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class CommandLineSwitchAttribute : Attribute
  {
    public CommandLineSwitchAttribute(string name, int parameterscount = 0)
    {
      myName = name;
      myParametersCount = parameterscount;
    }

    public string Name
    {
      get { return myName; }
    }

    public int ParametersCount
    {
      get { return myParametersCount; }
    }

    private readonly string myName;
    private readonly int myParametersCount;
  }
}
