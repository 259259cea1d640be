using System;

namespace JetBrains.SyneLio.Utils.Runtime
{
  /// <summary>
  /// An environment variable set for a started process, on top of the inherited environment.
  /// </summary>
  [Serializable]
  public class EnvironmentArg
  {
    private readonly string myName;
    private readonly string myValue;

    public EnvironmentArg(string name, string value)
    {
      myName = name;
      myValue = value;
    }

    public string Name
    {
      get { return myName; }
    }

    public string Value
    {
      get { return myValue; }
    }
  }
}
