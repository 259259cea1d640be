/*
 * Internal contract for objects that expose the data context they hold.
 */
using JetBrains.Application.DataContext;

namespace JetBrains.ActionManagement
{
  internal interface IDataContextHolder
  {
    IDataContext DataContext { get; }
  }
}
