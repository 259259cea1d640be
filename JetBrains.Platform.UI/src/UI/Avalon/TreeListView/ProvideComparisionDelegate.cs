namespace JetBrains.UI.Avalon.TreeListView
{
  // ReSharper disable InheritdocConsiderUsage
  public delegate void ProvideComparisionDelegate(TreeListViewColumn column, ProvideComparisionArgs args);
}
