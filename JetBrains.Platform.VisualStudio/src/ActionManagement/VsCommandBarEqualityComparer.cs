/*
 * Treats two CommandBar objects as equal when their InstanceId values are equal, whether or not
 * they are the same object.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.CommandBars;

namespace JetBrains.VsIntegration.ActionManagement
{
  internal class VsCommandBarEqualityComparer : IEqualityComparer<CommandBar>
  {
    public bool Equals(CommandBar x, CommandBar y)
    {
      return x.InstanceId.Equals(y.InstanceId);
    }

    public int GetHashCode(CommandBar obj)
    {
      return obj.InstanceId.GetHashCode();
    }
  }
}
