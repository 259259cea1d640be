/*
 * Detects NUnit's ExplicitAttribute on methods and types by walking each attribute's type
 * hierarchy and comparing full names, so no reference to the NUnit framework type is needed.
 */
using System;
using System.Reflection;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class ExplicitCheckHelper
  {
    public static bool CheckMethodInfo(MethodInfo methodInfo)
    {
      // True when the method may run: either the method is null, or neither the method nor its
      // declaring type is marked Explicit.
      return methodInfo == null || !CheckAttributes(methodInfo) && !CheckAttributes(methodInfo.DeclaringType);
    }

    public static bool CheckType(Type type)
    {
      return !CheckAttributes(type);
    }

    private static bool CheckAttributes(ICustomAttributeProvider methodInfo)
    {
      if (methodInfo == null)
        return false;

      foreach (object ob in methodInfo.GetCustomAttributes(false))
      {
        Type obType = ob.GetType();
        while (obType != null && obType != typeof (object))
        {
          if (obType.FullName == "NUnit.Framework.ExplicitAttribute")
            return true;
          obType = obType.BaseType;
        }
      }

      return false;
    }
  }
}
