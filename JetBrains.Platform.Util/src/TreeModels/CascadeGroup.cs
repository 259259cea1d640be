/*
 * Wraps a non-null sequence of groups, returned unchanged by Groups; Empty shares one instance
 * over an empty list.
 */
using System;
using System.Collections;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TreeModels
{
  public sealed class CascadeGroup
  {
    public CascadeGroup(IEnumerable groups)
    {
      if (groups == null)
        throw new ArgumentNullException("groups");
      myGroups = groups;
    }

    [NotNull]
    public IEnumerable Groups
    {
      get { return myGroups; }
    }
    
    public static readonly CascadeGroup Empty = new CascadeGroup(EmptyList<object>.InstanceList);

    private readonly IEnumerable myGroups;
  }
}
