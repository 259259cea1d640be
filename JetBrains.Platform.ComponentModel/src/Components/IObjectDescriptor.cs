/*
 * Minimal contract for anything that can hand out an object instance.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Application.Components
{
  public interface IObjectDescriptor
  {
    Object Instance { get;}

  }
}
