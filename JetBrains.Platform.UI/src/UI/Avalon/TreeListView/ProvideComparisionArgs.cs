/*
 * Lets a GetComparition handler receive a parent object and return a Comparison for it.
 */
using System;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class ProvideComparisionArgs
  {
    public readonly object Parent;
    public Comparison<object> Comparison;

    public ProvideComparisionArgs(object parent)
    {
      Parent = parent;
    }
  }
}
