/*
 * A ListView that always shows its items through a GridView. The GridView's column collection is
 * exposed through the read-only Columns dependency property, so columns can be added in markup.
 * Items that are not already a CheckedListItem are wrapped in one that holds a reference to this
 * list, and OnCheckedChanged raises CheckingChanged with null event args. Content scrolling is
 * switched off in the constructor.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace JetBrains.UI.Avalon.Controls.CheckedList
{
	public class CheckedList : ListView
	{
		private static readonly DependencyPropertyKey ColumnsKey =
			DependencyProperty.RegisterReadOnly("Columns",
				typeof(GridViewColumnCollection), typeof(CheckedList), new PropertyMetadata());

		public static readonly DependencyProperty ColumnsProperty =
			ColumnsKey.DependencyProperty;

		public event EventHandler CheckingChanged;

		public Binding CheckedStateBinding { get; set; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public GridViewColumnCollection Columns { get { return (GridViewColumnCollection) GetValue(ColumnsProperty); } }

		static CheckedList() {
			DefaultStyleKeyProperty.OverrideMetadata(typeof(CheckedList), new FrameworkPropertyMetadata(typeof(CheckedList)));
		}

		public CheckedList() {
			this.SetValue(ScrollViewer.CanContentScrollProperty, false);

			var view = new GridView();
			View = view;
			SetValue(ColumnsKey, view.Columns);
		}

		protected override DependencyObject GetContainerForItemOverride() {
			return new CheckedListItem(this);
		}

		protected override bool IsItemItsOwnContainerOverride(object item) {
			return item is CheckedListItem;
		}

		internal void OnCheckedChanged() {
			var handler = CheckingChanged;
			if (handler != null)
				handler(this, null);
		}
	}
}
