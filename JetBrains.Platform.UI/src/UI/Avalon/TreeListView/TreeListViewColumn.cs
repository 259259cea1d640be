/*
 * A grid column for TreeListView that works out how rows are sorted and tells its owning tree when
 * that changes. GetCurrentDescriptor takes a descriptor from three sources in priority order: an
 * explicit SortDescriptor, the Comparison delegate wrapped in myCalllbackComparison, or a
 * comparison requested from GetComparition handlers for each parent. A change to SortDescriptor or
 * to Comparison calls TreeListView.ColumnSortComparisonChanged once the column has an owner.
 * Outside code can only read SortOrder; it is set internally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JetBrains.Annotations;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class TreeListViewColumn : GridViewColumn
  {
    public static readonly DependencyProperty SortDescriptorProperty = DependencyProperty.Register(
      "SortDescriptor", typeof(ISortDescriptor), typeof(TreeListViewColumn),
      new PropertyMetadata(null, (d, e) => (d as TreeListViewColumn).InvalidateSortDescriptor()));
    public static readonly DependencyProperty ComparisonProperty = DependencyProperty.Register(
      "Comparison", typeof(Comparison<object>), typeof(TreeListViewColumn),
      new PropertyMetadata(null, (d, e) => (d as TreeListViewColumn).OnComparisonPropertyChanged(e)));
    
    static readonly DependencyPropertyKey SortOrderKey = DependencyProperty.RegisterReadOnly(
      "SortOrder", typeof(SortOrder?), typeof(TreeListViewColumn), new PropertyMetadata());
    
    public static readonly DependencyProperty SortOrderProperty = SortOrderKey.DependencyProperty;
    
    [CanBeNull] DelegateSortDescriptor myCalllbackComparison;
    [CanBeNull] BindingBase myDisplayMemberBinding;

    void OnComparisonPropertyChanged(DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
      // The wrapper ignores its parent argument and reads Comparison through the property each
      // time, so every parent gets the same comparison. The wrapper is rebuilt on every change,
      // even when the new value is null.
      myCalllbackComparison = new DelegateSortDescriptor(_ => Comparison);
      InvalidateSortDescriptor();
    }
    [CanBeNull]
    public Comparison<object> Comparison
    {
      get { return (Comparison<object>) GetValue(ComparisonProperty); }
      set { SetValue(ComparisonProperty, value); }
    }

    /// <summary>
    /// Does nothing until the column collection has assigned an owner, so sort changes made before
    /// the column is added are not reported.
    /// </summary>
    void NotifyTree()
    {
      if (TreeListView != null)
        TreeListView.ColumnSortComparisonChanged(this);
    }

    void InvalidateSortDescriptor()
    {
      NotifyTree();
    }

    [CanBeNull]
    public ISortDescriptor SortDescriptor
    {
      get { return (ISortDescriptor) GetValue(SortDescriptorProperty); }
      set { SetValue(SortDescriptorProperty, value); }
    }

    public event ProvideComparisionDelegate GetComparition;

    [CanBeNull]
    internal ISortDescriptor GetCurrentDescriptor()
    {
      if (SortDescriptor != null)
        return SortDescriptor;
      if (Comparison != null)
        return myCalllbackComparison;
      // The handlers are asked again each time the descriptor resolves a parent, so they can
      // return a different comparison per parent. A null args.Comparison is returned as it is.
      if (GetComparition != null)
        return new DelegateSortDescriptor(parent =>
                                            {
                                              var args = new ProvideComparisionArgs(parent);
                                              GetComparition(this, args);
                                              return args.Comparison;
                                            });
      return null;
    }

    public SortOrder? SortOrder
    {
      get { return (SortOrder?) GetValue(SortOrderProperty); }
      internal set { SetValue(SortOrderKey, value); }
    }

    /// <summary>
    /// Assigned by TreeListViewColumnCollection when the column is inserted into it or set in it.
    /// </summary>
    [CanBeNull] internal TreeListView TreeListView { get; set; }

    [NotNull]
    public BindingBase DisplayMemberBinding
    {
      get { return myDisplayMemberBinding; }
      // Assigning the same binding instance again does nothing. A new binding replaces
      // CellTemplate with a ContentControl whose Content is bound to it, discarding any template
      // set earlier.
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");
        if (value == myDisplayMemberBinding)
          return;
        myDisplayMemberBinding = value;
        CellTemplate = new DataTemplate
                         {
                           VisualTree = new FrameworkElementFactory(typeof (ContentControl)).With(
                             f => f.SetBinding(ContentControl.ContentProperty, value))
                         };
      }
    }
  }
}
