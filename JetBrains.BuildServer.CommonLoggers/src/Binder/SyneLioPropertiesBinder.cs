using System;
using System.Reflection;
using JetBrains.Container;
using log4net;

namespace JetBrains.BuildServer.CommonLoggers.Binder
{
  /// <summary>
  /// Fills an object's properties from the agent's parameters: each property marked
  /// PropertyBind is set to its parameter's value when that parameter is set (left as it is
  /// otherwise), and each property marked SubPropertyBind has its value bound the same way.
  /// </summary>
  [ComponentImplementation]
  public class SyneLioPropertiesBinder
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly IAgentUtil myAgent;

    public SyneLioPropertiesBinder(IAgentUtil agent)
    {
      myAgent = agent;
    }

    public void BindProperties(object target)
    {
      if (target == null) return;
      foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
      {
        foreach (PropertyBindAttribute bind in property.GetCustomAttributes(typeof (PropertyBindAttribute), true))
        {
          var value = GetValue(bind);
          if (value == null) continue;
          var setter = property.GetSetMethod();
          if (setter == null)
            throw new InvalidOperationException("Property " + target.GetType().FullName + "." + property.Name + " bound to " + bind.Key + " cannot be set");
          LOG.DebugFormat("Bind {0}.{1} = {2} ({3} {4})", target.GetType().Name, property.Name, value, bind.Type, bind.Key);
          setter.Invoke(target, new object[] {value});
        }
        if (property.IsDefined(typeof (SubPropertyBindAttribute), true) && property.GetGetMethod() != null)
          BindProperties(property.GetValue(target, null));
      }
    }

    private string GetValue(PropertyBindAttribute bind)
    {
      switch (bind.Type)
      {
        case PropertyType.System:
          return myAgent.GetBuildParameter(bind.Key);
        case PropertyType.Agent:
          return myAgent.GetConfigParameter(bind.Key);
        case PropertyType.RunnerPlugin:
          return myAgent.GetRunnerParameter(bind.Key);
      }
      throw new ArgumentOutOfRangeException("bind", bind.Type, "Unknown property type");
    }
  }
}
