/*
 * Decides whether a test method or type may run without being requested explicitly: a check fails
 * when the member or its declaring type carries an attribute whose type or any base type has
 * NUnit's Explicit attribute full name.
 */
using System;
using System.Reflection;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using NUnit.Framework;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class ExplicitCheckHelper
  {
    public static bool CheckMethodInfo(MethodInfo methodInfo)
    {
      // A null method counts as allowed.
      return methodInfo == null || 
        (!CheckAttributes(methodInfo) && !CheckAttributes(methodInfo.DeclaringType));
    }

    public static bool CheckType(Type type)
    {
      return !CheckAttributes(type);
    }

    private static bool CheckAttributes(ICustomAttributeProvider methodInfo)
    {
      if (methodInfo == null) return false;

      foreach (object attr in methodInfo.GetCustomAttributes(false))
      {
        Type atype = attr.GetType();

        while (atype != null && atype != typeof(object))
        {
          // Comparing full names instead of types also matches attributes from another loaded copy
          // of the NUnit framework assembly.
          if (atype.FullName == "NUnit.Framework.ExplicitAttribute")
            return true;
          atype = atype.BaseType;
        }
      }

      return false;
    }
  }
}
