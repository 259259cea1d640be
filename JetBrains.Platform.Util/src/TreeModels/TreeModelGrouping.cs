using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TreeModels
{
  /// <summary>
  /// Manages providers of groups and grouped views over a collection of items.
  /// </summary>
  /// <remarks>
  /// Each instance of the grouping can provide a number of groupings,
  /// where the first group is label, within which the groups will be ordered using child groups.
  /// </remarks>
  /// <typeparam name="T">Raw item type, which gets grouped before presenting to the user.</typeparam>
  public class TreeModelGrouping<T> where T : class
  {
    /// <summary>
    /// Either field may be null when the matching constructor argument is null.
    /// </summary>
    [CanBeNull] private readonly ICollection<ITreeGroupProvider<T>> myGroups;
    [CanBeNull] private readonly string myName;

    /// <summary>
    /// Initializes a new instance of the <see cref="TreeModelGrouping{T}"/> class.
    /// </summary>
    /// <param name="name">The name of the item grouping (for example, "Responsibility", "Priority", "Owner", "State", 
    /// "Type of change", etc).</param>
    public TreeModelGrouping([NotNull] string name)
      : this(name, EmptyArray<ITreeGroupProvider<T>>.Instance)
    {
    }

    /// <summary>
    /// The given array is stored as is, so later changes to it show through Groups.
    /// </summary>
    public TreeModelGrouping(string name, params ITreeGroupProvider<T>[] groups)
    {
      myName = name;
      myGroups = groups;
    }

    public TreeModelGrouping(string name, ICollection<ITreeGroupProvider<T>> groups)
    {
      myName = name;
      myGroups = groups;
    }

    [CanBeNull]
    public string Name
    {
      get { return myName; }
    }

    [CanBeNull]
    public ICollection<ITreeGroupProvider<T>> Groups
    {
      get { return myGroups; }
    }
  }
}
