/*
 * Records a property's type together with its old and new values as an immutable change record.
 */
using System;

namespace JetBrains.ProjectModel
{
  public class PropertyChangeInfo
  {
    private readonly Type myPropertyType;
    private readonly object myOldValue;
    private readonly object myNewValue;

    public Type PropertyType
    {
      get { return myPropertyType; }
    }

    public object OldValue
    {
      get { return myOldValue; }
    }

    public object NewValue
    {
      get { return myNewValue; }
    }

    /// <summary>
    /// Keeps this record's type and old value and takes only otherInfo's new value; for example,
    /// merging 1→2 with 2→3 gives 1→3.
    /// </summary>
    public PropertyChangeInfo MergeWith(PropertyChangeInfo otherInfo)
    {
      return new PropertyChangeInfo(myPropertyType, myOldValue, otherInfo.NewValue);
    }

    public PropertyChangeInfo(Type propertyType, object oldValue, object newValue)
    {
      myPropertyType = propertyType;
      myOldValue = oldValue;
      myNewValue = newValue;
    }
  }
}
