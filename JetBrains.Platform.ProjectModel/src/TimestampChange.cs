/*
 * Carries a batch of timestamp change event arguments. They are stored in read-only form at
 * construction, so readers of GetTimestampChangedEventArgs cannot change the batch.
 */
using JetBrains.Util;

using System.Collections.Generic;

namespace JetBrains.ProjectModel
{
  public class TimestampChange
  {
    private readonly ICollection<TimestampChangedEventArgs> myTimestampChangedEventArgs;
    /// <summary>
    /// Initializes a new instance of the <see cref="TimestampChange"/> class.
    /// </summary>
    public TimestampChange(ICollection<TimestampChangedEventArgs> args)
    {
      myTimestampChangedEventArgs = args.AsReadOnly();
    }

    public IEnumerable<TimestampChangedEventArgs> GetTimestampChangedEventArgs()
    {
      return myTimestampChangedEventArgs;
    }
  }
}
