using System;
using System.Collections.Generic;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// The parameters kept by the type they were set as.
  /// </summary>
  public class ParametersBag : IParametersBag
  {
    private readonly Dictionary<Type, object> myParameters = new Dictionary<Type, object>();

    public T GetExtraParameter<T>()
    {
      object value;
      return myParameters.TryGetValue(typeof(T), out value) ? (T) value : default(T);
    }

    public void SetExtraParameter<T>(T value)
    {
      myParameters[typeof(T)] = value;
    }
  }
}
