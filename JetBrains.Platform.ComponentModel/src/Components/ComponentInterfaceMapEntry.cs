using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Components
{
  /// <summary>
  /// Holds the descriptors exposing one type, stored as null, a single descriptor, or a list.
  /// </summary>
  internal class ComponentInterfaceMapEntry : IEnumerable<IComponentDescriptor>
  {
    // Storage space optimization - a type often has only one associated descriptor

    // Limited state change here (null -> descriptor -> List)
    private object myDescriptors;

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// Returns an enumerator that iterates through descriptors for this type
    /// </summary>
    public IEnumerator<IComponentDescriptor> GetEnumerator()
    {
      if (myDescriptors == null)
      {
        return JetBrains.Util.DataStructures.EmptyEnumerator<IComponentDescriptor>.INSTANCE;
      }

      var singleDescriptor = myDescriptors as IComponentDescriptor;
      if (singleDescriptor != null)
      {
        return GetSingleEnumerator(singleDescriptor);
      }

      // Enumerating the list directly means modifying it during enumeration throws, which is why
      // the map clones entries before writing.
      return ((IList<IComponentDescriptor>) myDescriptors).GetEnumerator();
    }

    public IComponentDescriptor SingleOrDefault()
    {
      if (myDescriptors == null)
      {
        return null;
      }

      var singleDescriptor = myDescriptors as IComponentDescriptor;
      if (singleDescriptor != null)
      {
        return singleDescriptor;
      }

      var list = (IList<IComponentDescriptor>) myDescriptors;
      if (list.Count == 1)
      {
        return list[0];
      }

      // Reached with zero or several list items; zero gives null, several throws
      // InvalidOperationException.
      return Enumerable.SingleOrDefault(this);
    }

    private IEnumerator<IComponentDescriptor> GetSingleEnumerator(IComponentDescriptor singleDescriptor)
    {
      yield return singleDescriptor;
    }

    [Conditional("JET_MODE_ASSERT")]
    public void SetCardinality(ComponentAccessCardinality value, Type type, string dependee) {
    }

    public ComponentInterfaceMapEntry()
    {
    }

    /// <summary>
    /// A single descriptor is shared since it is never mutated; a list is copied so edits to this
    /// entry do not reach the source.
    /// </summary>
    public ComponentInterfaceMapEntry(ComponentInterfaceMapEntry value, Type type)
    {
      // We need to clone this, otherwise we change the list without taking a write lock
      if (value.myDescriptors is IComponentDescriptor)
      {
        myDescriptors = value.myDescriptors;
      }
      else if (value.myDescriptors != null)
      {
        myDescriptors =
          new List<IComponentDescriptor>((IList<IComponentDescriptor>)value.myDescriptors);
      }
    }

    // Used by the initial quick-builder. Set all descriptors en-bulk
    public void AddRange(IList<IComponentDescriptor> descriptors)
    {
      if (myDescriptors == null)
      {
        // We're adding the first interface, use the optimized form
        if (descriptors.Count == 1)
        {
          myDescriptors = descriptors[0];
        }
        else
        {
          // NOTE: The list is stored without copying, no one should change it
          myDescriptors = descriptors;
        }
        return;
      }

      var list = myDescriptors as IList<IComponentDescriptor>;
      if (list == null)
      {
        // We've got a single descriptor, but we want to add more. Change to the one with list storage
        list = new List<IComponentDescriptor> {(IComponentDescriptor) myDescriptors};
      }

      var copy = new List<IComponentDescriptor>(list);
      copy.AddRange(descriptors);
      myDescriptors = copy;
    }

    public void RemoveRange(IList<IComponentDescriptor> descriptors)
    {
      if (myDescriptors == null)
      {
        return;
      }

      // A single-descriptor entry is cleared without checking that it is among the descriptors
      // passed in.
      if (myDescriptors is IComponentDescriptor)
      {
        myDescriptors = null;
      }
      else
      {
        var list = (IList<IComponentDescriptor>) myDescriptors;
        list.RemoveRange(descriptors);
      }
    }
  }
}
