/*
 * Assembly-level attribute, at most one per assembly, holding a config path, a debug config path
 * and an override flag that defaults to true.
 */
using System;

namespace JetBrains.Container
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
  public class Log4NetDefaultConfigAttribute : Attribute
  {
    public readonly string ConfigPath;
    public readonly string DebugConfigPath;

    private bool myOverrideFiles = true;
    public bool OverrideXmlConfigFiles
    {
      get { return myOverrideFiles; }
      set { myOverrideFiles = value; }
    }

    public Log4NetDefaultConfigAttribute(string configPath, string debugConfigPath)
    {
      ConfigPath = configPath;
      DebugConfigPath = debugConfigPath;
    }
  }
}
