/*
 * Defines WinForms control subclasses that expose their state as observable properties and
 * signals, plus grid-layout, indentation and drawing helpers. Each control creates its Property
 * fields in initializers and binds them to the native control members in its constructor, so
 * callers read, set or subscribe to the Property instead of the WinForms member. The drop-down,
 * list box and list view share one pattern: assigning Values rebuilds the items and selects the
 * first one, and Value is bound both ways to the selected index through a FindIndex lookup.
 * SetupGrid prepares a TableLayoutPanel that AddRowChild and AddColumnChild then extend one cell
 * at a time, which CreateRadioButtons relies on. The Graphics helpers return disposables that
 * restore the saved drawing state when disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Controls;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Options.Helpers
{
	/// <summary>Controls factory</summary>
	public static class Controls
	{
		/// <summary>
		/// Standard left indent in pixels, also exposed as a WinForms Padding and a WPF Thickness
		/// so both UI stacks indent by the same 18 pixels.
		/// </summary>
		public static readonly int IndentLeft = 18;
		public static readonly Padding IndentF = new Padding(IndentLeft, 0, 0, 0);
		public static readonly System.Windows.Thickness IndentA = new System.Windows.Thickness(IndentLeft, 0, 0, 0);

		private const int IndentLeftConst = 18;

		public class Button : System.Windows.Forms.Button
		{
			public readonly Property<bool> IsEnabled_WriteOnly = new Property<bool>("IsEnabled_WriteOnly");
			public readonly Property<bool> IsVisible = new Property<bool>("IsVisible_WriteOnly");

			public Button([NotNull] string text, [CanBeNull] EventHandler FHandlerClick)
			{
				if (text == null) throw new ArgumentNullException("text");

				Text = text;

				// A null handler is allowed, so the button can be created first and wired later.
				if (FHandlerClick != null)
					Click += FHandlerClick;

				Dock = DockStyle.Fill;
				AutoSize = true;
				AutoSizeMode = AutoSizeMode.GrowAndShrink;
				// With GrowAndShrink the button sizes to its text but never below 75 by 23 pixels.
				MinimumSize = new Size(75, 23);
				UseVisualStyleBackColor = true;

                new PropertyBinding<bool, bool>(
					ManualProperty.Create("IsEnabledWinForms", Enabled, _ => Enabled = _),
					IsEnabled_WriteOnly,
                    DataFlowDirection.ToCounterpart
				);
				new PropertyBinding<bool, bool>(
					ManualProperty.Create("IsVisibleWinForms", Visible, _ => Visible = _),
                    IsVisible,
                    DataFlowDirection.ToCounterpart
				);
			}

			public Button(string text) : this(text, null)
			{
			}
		}

		public class CheckBox : System.Windows.Forms.CheckBox
		{
			public readonly IProperty<bool> Checked;
			/// <summary>
			/// Lifetime that owns the Checked property; it is terminated in Dispose.
			/// </summary>
			public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables;

			/// <summary>
			/// True while Disable has forced the check state, so changes made then are not taken as
			/// the user's choice.
			/// </summary>
			private bool myIsForceDisabled;
			/// <summary>
			/// Last check state set while the box was not force-disabled; Enable restores it.
			/// </summary>
			private bool myUserChecked;

			public CheckBox()
			{
				Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)EternalLifetime.Instance.Define("CheckBox").EnsureEverTerminated_FreeThreaded("CheckBox");
				Disposables.Add(Checked = ((System.Windows.Forms.CheckBox)this).Property(_ => _.Checked));

				// Records only unforced changes. For example, the user checks the box, then
				// Disable(false) shows it unchecked but this field stays true.
				Checked.Change.Advise(() =>
					{
						if (!myIsForceDisabled)
							myUserChecked = Checked.Value;
					}
				);
			}

			/// <summary>
			/// Sets the flag before changing Checked so the change handler does not overwrite the
			/// remembered user value.
			/// </summary>
			public void Disable(bool check)
			{
				myIsForceDisabled = true;
				Checked.Value = check;
				Enabled = false;
			}

			public void Enable()
			{
				// Restores the remembered value while the flag is still set, so the handler
				// ignores this write.
				Checked.Value = myUserChecked;
				myIsForceDisabled = false;
				Enabled = true;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);

				// Terminates the lifetime only on explicit disposal, not on the finalizer path.
				if (disposing)
					Disposables.Terminate();
			}
		}

		public class DropDownList<T> : System.Windows.Forms.ComboBox
		{
			public readonly IProperty<T> Value = new Property<T>("DropDownList::Value");
			public readonly IProperty<IEnumerable<T>> Values = new Property<IEnumerable<T>>("DropDownList::Values");

			public DropDownList() : this(null)
			{
			}

			public DropDownList([CanBeNull] Func<T, string> presenter) : this(presenter, null)
			{
			}

			/// <summary>
			/// A null presenter falls back to ToString, so elements must then be non-null or
			/// building the items throws.
			/// </summary>
			public DropDownList([CanBeNull] Func<T, string> presenter, IEnumerable<T> values)
			{
				DropDownStyle = ComboBoxStyle.DropDownList;
				Values.Value = values;

				presenter = presenter ?? (x => x.ToString());
				// Rebuilds all items whenever Values changes; the previous selection is lost and
				// the first item, if any, becomes selected.
				Values.Change.Advise(() =>
				{
					// BeginUpdate suppresses redraw during the rebuild, and the finally block
					// ensures EndUpdate runs even if the presenter throws.
					BeginUpdate();
					try
					{
						Items.Clear();
						if (Values.Value != null)
							Items.AddRange(Values.Value.Select(v => new Item(v, presenter)).ToArray());
						if (Items.Count > 0)
							SelectedIndex = 0;
					} finally
					{
						EndUpdate();
					}
				});

				// Index -1 (no selection) maps to default(T); a Value not found among the items
				// maps back to -1, clearing the selection.
				PropertyBinding.CreateBidirectional(
					EternalLifetime.Instance,
					this.Property(_ => _.SelectedIndex),
					Value,
					index => index == -1 ? default(T) : ((Item)Items[index]).Value,
					FindIndex
				);
			}

			/// <summary>
			/// Linear search using object.Equals; with duplicate values the first matching index
			/// wins, and -1 means not found.
			/// </summary>
			private int FindIndex(T value)
			{
				for (var i = 0; i < Items.Count; i++)
					if (Equals(((Item)Items[i]).Value, value))
						return i;
				return -1;
			}

			/// <summary>
			/// Wraps a value with its presentation string, computed once at construction, because
			/// the combo box displays items through ToString.
			/// </summary>
			private class Item
			{
				private readonly string myPresentation;
				public readonly T Value;

				public Item(T value, [NotNull] Func<T, string> presenter)
				{
					Value = value;
					myPresentation = presenter(value);
				}

				public override string ToString()
				{
					return myPresentation;
				}
			}
		}

		public class EditBox : System.Windows.Forms.TextBox
		{
			public readonly Property<bool> IsEnabled = new Property<bool>("IsEnabled");
			/// <summary>
			/// Hides the inherited Text so callers use the observable property, which starts as an
			/// empty string.
			/// </summary>
			public readonly new Property<string> Text = new Property<string>("Text", "");

			public EditBox() : this(DockStyle.Fill)
			{
			}

			public EditBox(DockStyle dockstyle)
			{
				Dock = dockstyle;

				new PropertyBinding<string, string>(
					((Control)this).Property(_ => _.Text),
					Text,
                    DataFlowDirection.ToCounterpart
                );
				new PropertyBinding<bool, bool>(
					this.Property(_ => _.Enabled),
					IsEnabled,
                    DataFlowDirection.ToCounterpart
                );
			}
		}

		public class HorzStackPanel : SafeFlowLayoutPanel
		{
			public readonly Property<bool> IsEnabled = new Property<bool>("IsEnabled");
			public readonly Property<bool> IsVisible = new Property<bool>("IsVisible");

			public HorzStackPanel()
			{
				// Zero padding and margin let nested stack panels line up without extra gaps; the
				// panel flows left to right, wraps, and sizes to its content.
				Padding = Margin = new Padding(0);
				FlowDirection = FlowDirection.LeftToRight;
				AutoSize = true;

				AutoSizeMode = AutoSizeMode.GrowAndShrink;
				WrapContents = true;

                new PropertyBinding<bool, bool>(
					WinFormsProperty.Create(this, _ => _.Enabled, false),
					IsEnabled
				);
				new PropertyBinding<bool, bool>(
					WinFormsProperty.Create(this, _ => _.Visible, false),
					IsVisible
				);
			}
		}

		public class Label : System.Windows.Forms.Label
		{
			public readonly Property<bool> IsEnabled = new Property<bool>("Enabled");
			public readonly new Property<string> Text = new Property<string>("Text");

			public Label() : this("")
			{
			}

			/// <summary>
			/// The main constructor sets Margin to zero, so the final margin equals marginPlus; for
			/// example, a marginPlus of (18, 0, 0, 0) yields exactly that.
			/// </summary>
			public Label([NotNull] string text, Padding marginPlus) : this(text)
			{
				Margin += marginPlus;
			}

			public Label([NotNull] string text) : this(text, FontStyle.Regular)
			{
			}

			public Label([NotNull] string text, FontStyle fontstyle)
			{
				if (text == null) throw new ArgumentNullException("text");

				AutoSize = true;
				TextAlign = ContentAlignment.MiddleLeft;
				Dock = DockStyle.Fill;
				Margin = new Padding(0);
				// Adds 4 pixels above and below the text on top of any existing padding.
				Padding += new Padding(0, 4, 0, 4);

				new PropertyBinding<bool, bool>(
					this.Property(_ => _.Enabled),
					IsEnabled
				);
                new PropertyBinding<string, string>(
					((Control)this).Property(_ => _.Text),
					Text
				);

				// Assigned after the bindings exist, so the value is set through the bound
				// property rather than directly on the control.
				Text.Value = text;

				// A new Font is created only for non-regular styles; regular text keeps the
				// inherited font.
				if (fontstyle != FontStyle.Regular)
					Font = new Font(Font, fontstyle);
			}
        }

		/// <summary>
		/// Lays out a label and a control side by side in a single-row table; the label column
		/// auto-sizes and the control column takes the remaining width.
		/// </summary>
		public class LabeledControl<T> : UserControl where T : Control
		{
			[NotNull]
			private readonly T myControl;

			[NotNull]
			private readonly Label myLabel;

			public readonly new IProperty<string> Text = new Property<string>("Text", "");

			public LabeledControl([NotNull] T control)
			{
				if (control == null)
					throw new ArgumentNullException("control");
				myControl = control;
				myControl.Dock = DockStyle.Fill;

				myLabel = new Label("", GetPadding())
						  {
							  AutoSize = true,
							  Dock = DockStyle.Fill
						  };
				// The label text follows this control's Text property.
				Text.FlowInto(myLabel.Text);

				Margin = Padding = Padding.Empty;
				Controls.Add(new TableLayoutPanel
							 {
								 Dock = DockStyle.Fill,
								 AutoSize = true,
								 RowStyles =
								 {
									 new RowStyle(SizeType.AutoSize),
								 },
								 ColumnStyles =
								 {
									 new ColumnStyle(SizeType.AutoSize),
									 new ColumnStyle(SizeType.Percent, 100f),
								 },
								 Controls =
								 {
									 {myLabel, 0, 0},
									 {myControl, 1, 0},
								 },
								 Margin = Padding.Empty,
								 Padding = Padding.Empty,
							 });
				// The label mirrors the wrapped control's visibility and enabled state, so it
				// hides or greys out together with the control.
				myControl.Property(_ => _.Visible).FlowInto(WinFormsProperty.Create(myLabel, _ => _.Visible, false));
				myControl.Property(_ => _.Enabled).FlowInto(WinFormsProperty.Create(myLabel, _ => _.Enabled, false));
			}

			[NotNull]
			public T Control
			{
				get { return myControl; }
			}

			public static Padding GetPadding()
			{
				return Padding.Empty;
			}
		}

		public class ListBox<T> : System.Windows.Forms.ListBox
		{
			public readonly IProperty<T> Value = new Property<T>("ListBox::Value");
			public readonly IProperty<IEnumerable<T>> Values = new Property<IEnumerable<T>>("ListBox::Values");

			public ListBox() : this(null)
			{
			}

			public ListBox([CanBeNull] Func<T, string> presenter) : this(presenter, null)
			{
			}

			public ListBox([CanBeNull] Func<T, string> presenter, IEnumerable<T> values)
			{
				Values.Value = values;

				presenter = presenter ?? (x => x.ToString());
				Values.Change.Advise(() =>
				{
					BeginUpdate();
					try
					{
						Items.Clear();
						if (Values.Value != null)
							Items.AddRange(Values.Value.Select(v => new Item(v, presenter)).ToArray());
						if (Items.Count > 0)
							SelectedIndex = 0;
					} finally
					{
						EndUpdate();
					}
				});

				PropertyBinding.CreateBidirectional(
					EternalLifetime.Instance,
					this.Property(_ => _.SelectedIndex),
					Value,
					index => index == -1 ? default(T) : ((Item)Items[index]).Value,
					FindIndex
				);
			}

			private int FindIndex(T value)
			{
				for (var i = 0; i < Items.Count; i++)
					if (Equals(((Item)Items[i]).Value, value))
						return i;
				return -1;
			}

			private class Item
			{
				private readonly string myPresentation;
				public readonly T Value;

				public Item(T value, [NotNull] Func<T, string> presenter)
				{
					Value = value;
					myPresentation = presenter(value);
				}

				public override string ToString()
				{
					return myPresentation;
				}
			}
		}

		public class RadioButton : System.Windows.Forms.RadioButton
		{
			public readonly IProperty<bool> Checked;
			/// <summary>
			/// Lifetime owning the Checked property; CreateRadioButtons also uses it to scope its
			/// bindings.
			/// </summary>
			public readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables;

			public RadioButton()
			{
				Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)EternalLifetime.Instance.Define("RadioButton").EnsureEverTerminated_FreeThreaded("RadioButton");
				Disposables.Add(Checked = ((System.Windows.Forms.RadioButton)this).Property(_ => _.Checked));
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);

				if (disposing)
					Disposables.Terminate();
			}
		}

		public class SectionHeading : RichTextLabel
		{
			public readonly Property<bool> IsVisible = new Property<bool>("IsVisible");

			public SectionHeading(string text)
                : this(new RichText.RichText(text, new TextStyle(FontStyle.Bold)))
			{
			}

			/// <summary>
			/// Gives the heading 8 pixels of space above and 5 below.
			/// </summary>
			public SectionHeading(RichTextBlock text) : base(text, new Padding(0, 8, 0, 5))
			{
				AutoSize = true;

				new PropertyBinding<bool, bool>(
					this.Property(_ => _.Visible),
					IsVisible
				);
			}
		}

		public class Separator : Control
		{
			private readonly int myHeight;

			public Separator() : this(1)
			{
			}

			public Separator(int height)
			{
				// Zero or negative heights are rejected.
				if (height <= 0)
					throw new ArgumentOutOfRangeException("height", height, "The height must be a positive number.");
				myHeight = height;

				Dock = DockStyle.Top;
				AutoSize = true;
				Margin = Padding = new Padding(0);

				// The control paints itself opaquely in OnPaint, takes no focus, and holds no
				// children.
				SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
                SetStyle(ControlStyles.ContainerControl | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, false);
			}

			/// <summary>
			/// Returns a new 8-pixel separator on every access.
			/// </summary>
			public static Separator DefaultHeight
			{
				get { return new Separator(8); }
			}

			/// <summary>
			/// Asks for unlimited width and a fixed height; an empty proposed size returns that
			/// request unconstrained.
			/// </summary>
			public override Size GetPreferredSize(Size proposedSize)
			{
				var r = new Size(int.MaxValue, myHeight);
				return proposedSize.IsEmpty ? r : Rects.Constrain(r, proposedSize);
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				// Fills the whole client area with the system control color, which reads as a
				// blank gap of the given height.
				e.Graphics.FillRectangle(SystemBrushes.Control, ClientRectangle);
			}
		}

		public class SingleSelectListView<T> : System.Windows.Forms.ListView 
		{
			public SingleSelectListView() : this(null)
			{
			}

			public SingleSelectListView([CanBeNull] Func<T, string> presenter) : this(presenter, null)
			{
			}


			public readonly IProperty<T> Value = new Property<T>("SingleSelectListView::Value");
			public readonly IProperty<IEnumerable<T>> Values = new Property<IEnumerable<T>>("SingleSelectListView::Values");

			/// <summary>
			/// ListView has no single SelectedIndex, so a local property holding -1 for no
			/// selection stands in for it, and Value is bound to that property.
			/// </summary>
			public SingleSelectListView([CanBeNull] Func<T, string> presenter, IEnumerable<T> values)
			{
				MultiSelect = false;
				Values.Value = values;

				presenter = presenter ?? (x => x.ToString());
				var selectedIndex = new Property<int>("SingleSelectListView.SelectedIndex", -1);
				Values.Change.Advise(() =>
				{
					BeginUpdate();
					try
					{
						Items.Clear();
						if (Values.Value != null)
							Items.AddRange(Values.Value.Select(v => new ListViewItem(presenter(v)) { Tag = v }).ToArray());
						if (Items.Count > 0)
							selectedIndex.Value = 0;
					} finally
					{
						EndUpdate();
					}
				});

				// Pushes the index into the ListView selection only when it differs, so a
				// selection the user just made is not cleared and re-added.
				selectedIndex.Change.Advise_HasNew(x =>
				{
					BeginUpdate();
					try
					{
						var i = x.New;
						// A negative index clears any selection.
						if (i < 0)
						{
							if (SelectedIndices.Count > 0)
								SelectedIndices.Clear();
						} else if (SelectedIndices.Count != 1 || SelectedIndices[0] != i)
						{
							if (SelectedIndices.Count > 0)
								SelectedIndices.Clear();
							SelectedIndices.Add(i);
						}
					} finally
					{
						EndUpdate();
					}
				});

				// Exactly one selected item yields its index; zero items selected maps to -1.
				SelectedIndexChanged += (sender, args) =>
					selectedIndex.Value = SelectedIndices.Count == 1 ? SelectedIndices[0] : -1;

				PropertyBinding.CreateBidirectional(
					EternalLifetime.Instance,
					selectedIndex,
					Value,
					index => index == -1 ? default(T) : (T)Items[index].Tag,
					FindIndex
				);
			}

			/// <summary>
			/// First item whose Tag equals the value by object.Equals, or -1 if none.
			/// </summary>
			private int FindIndex(T value)
			{
				for (var i = 0; i < Items.Count; i++)
					if (Equals((T)Items[i].Tag, value))
						return i;
				return -1;
			}
		}

		public class Spin : NumericUpDown
		{
			public readonly Property<int> IntegerValue = new Property<int>("IntegerValue");
			public readonly Property<bool> IsEnabled = new Property<bool>("IsEnabled");

			public Spin()
			{
				Width = 50;
				// The range is 0 to 32767, since NumericUpDown starts with a minimum of 0 and no
				// decimal places.
				Maximum = 32767;

				// The decimal value is cast to int, which drops any fraction; for example, 2.7
				// becomes 2.
				new PropertyBinding<decimal, int>(
					this.Property(_ => _.Value),
					IntegerValue,
					DataFlowDirection.ToCounterpart,
					d => (int)d,
					i => i
                );
				new PropertyBinding<bool, bool>(
					this.Property(_ => _.Enabled),
					IsEnabled
				);
			}
		}

		public class Timer : System.Windows.Forms.Timer
		{
			public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(1);
            public readonly IProperty<bool> IsEnabled = new Property<bool>("IsEnabled", false);

			public readonly Property<bool> IsFiredOnEnable = new Property<bool>("IsFiredOnEnable");
            /// <summary>
            /// Hides the WinForms Tick event with a signal; the base event is forwarded into it
            /// below.
            /// </summary>
            public readonly new ISimpleSignal Tick = new SimpleSignal("Tick");

			public Timer([NotNull] Lifetime lifetime)
				: this(lifetime, DefaultInterval, null)
			{
			}

			[Obsolete("Use overload with lifetime.")]
			public Timer(TimeSpan interval)
				: this(EternalLifetime.Instance, interval, null)
			{
			}

			public Timer([NotNull] Lifetime lifetime, TimeSpan interval)
				: this(lifetime, interval, null)
			{
			}

			public Timer([NotNull] Lifetime lifetime, TimeSpan interval, Action FOnTick)
			{
				if (lifetime == null)
					throw new ArgumentNullException("lifetime");

				// Registers the timer with the lifetime, which scopes its bindings and tick
				// subscription as well.
				lifetime.Add(this);

				PropertyBinding.CreateBidirectional(
					lifetime,
					lifetime.Property(this, _ => _.Enabled, false),
					IsEnabled
				);

				base.Tick += (sender, args) => Tick.Fire();

				// The interval is converted to whole milliseconds; for example, the default of one
				// second gives 1000.
				Interval = (int)interval.TotalMilliseconds;

				if (FOnTick != null)
					Tick.Advise(lifetime, FOnTick);

				// While IsFiredOnEnable is true, each change of IsEnabled also fires Tick, so
				// handlers can run right away instead of waiting one interval.
				IsFiredOnEnable.WhenTrue(
					lifetime,
					lifeDo => IsEnabled.Change.FlowInto(lifeDo, Tick)
				);
			}

			public Timer([NotNull] Lifetime lifetime, TimeSpan interval, bool started, Action onTick)
				: this(lifetime, interval, onTick)
			{
				// Set after the chained constructor, so the Enabled binding and tick handler
				// already exist when the timer starts.
				Enabled = started;
			}
		}

		public class VertStackPanel : SafeFlowLayoutPanel
		{
			public readonly Property<bool> IsEnabled = new Property<bool>("IsEnabled");
			public readonly Property<bool> IsVisible = new Property<bool>("IsVisible");

			public VertStackPanel()
			{
				Padding = Margin = new Padding(0);
				// Same setup as HorzStackPanel but flowing top to bottom.
				FlowDirection = FlowDirection.TopDown;
				AutoSize = true;

				AutoSizeMode = AutoSizeMode.GrowAndShrink;
				WrapContents = true;

                new PropertyBinding<bool, bool>(
					WinFormsProperty.Create(this, _ => _.Enabled, false),
					IsEnabled
				);
				new PropertyBinding<bool, bool>(
					WinFormsProperty.Create(this, _ => _.Visible, false),
					IsVisible
				);
			}
		}

		[NotNull]
		public static TableLayoutPanel CreateGrid()
		{
			return SetupGrid(new TableLayoutPanel());
		}

		public static void Add([NotNull] this TableLayoutControlCollection controlCollection,
			[NotNull] Control control, int column, int row, int columnSpan, int rowSpan)
		{
			if (controlCollection == null)
				throw new ArgumentNullException("controlCollection");
			if (control == null)
				throw new ArgumentNullException("control");

			controlCollection.Add(control, column, row);
			// Spans of 1 or less leave the default single-cell span unchanged.
			if (columnSpan > 1)
				controlCollection.Container.SetColumnSpan(control, columnSpan);
			if (rowSpan > 1)
				controlCollection.Container.SetRowSpan(control, rowSpan);
		}

		/// <summary>
		/// Appends a new last column in row 0; a percent of 0 makes the column auto-size. For
		/// example, on a grid with 2 columns and a percent of 50, the child goes to column 2 and
		/// ColumnCount becomes 3.
		/// </summary>
		public static TControl AddColumnChild<TControl>([NotNull] this TableLayoutPanel grid, int percent, [NotNull] TControl child) where TControl : Control
		{
			if (grid == null) throw new ArgumentNullException("grid");
			if (child == null) throw new ArgumentNullException("child");

			var columnIndex = grid.ColumnCount;
			++grid.ColumnCount;
            // The style is inserted at the new index, which assumes the style list has exactly as
            // many entries as columns, as it does after SetupGrid on a fresh panel.
            grid.ColumnStyles.Insert(columnIndex, new ColumnStyle(percent == 0 ? SizeType.AutoSize : SizeType.Percent, percent));
			grid.Controls.Add(child, columnIndex, 0);
			return child;
		}

		/// <summary>
		/// Appends a new last row in column 0; a percent of 0 makes the row auto-size.
		/// </summary>
		public static TControl AddRowChild<TControl>([NotNull] this TableLayoutPanel grid, int percent, [NotNull] TControl child) where TControl : Control
		{
			if (grid == null) throw new ArgumentNullException("grid");
			if (child == null) throw new ArgumentNullException("child");

			var rowIndex = grid.RowCount;
			++grid.RowCount;
			grid.RowStyles.Insert(rowIndex, new RowStyle(percent == 0 ? SizeType.AutoSize : SizeType.Percent, percent));
			grid.Controls.Add(child, 0, rowIndex);
			return child;
		}

		[Obsolete("Most of the pages now should work regardless of solution presence.")]
		public static RichTextLabel CreateNoSolutionCueBanner()
		{
			return new RichTextLabel(new RichText.RichText("These options are only available when a Solution is open, as they are Solution-Specific."
						  , new TextStyle(FontStyle.Italic)))
			{
				Dock = DockStyle.Fill
			};
		}

		/// <summary>
		/// Builds one indented radio button per value, stacked in auto-sized rows, each bound both
		/// ways to the property for the lifetime of that button.
		/// </summary>
		public static TableLayoutPanel CreateRadioButtons<T>([NotNull] this IProperty<T> property, [NotNull] IEnumerable<T> values, [CanBeNull] Func<T, string> presenter)
		{
			var safePresenter = presenter ?? (t => t.ToString());
			var list = new TableLayoutPanel
			    {
					AutoSize = true,
                    Margin = Padding.Empty
				};
			foreach (var control in values.Select(v => new RadioButton
			                                     {
			                                         Text = safePresenter(v),
													 AutoSize = true,
                                                     Padding = new Padding(0, 7, 0, 0),
													 Margin = Padding.Empty
			                                     }
			                        .IndentControl().With(r => PropertyBinding.CreateBidirectional((Lifetime)r.Disposables, property, r.Checked, cv => Equals(cv, v), c => c ? v : property.Value))))
				list.AddRowChild(0, control);

			return list;
		}

		/// <summary>
		/// Lays out three rows: the heading, the tree filling all spare height, and a row with Add
		/// and Remove buttons wired to the given handlers.
		/// </summary>
		public static Control CreateTreeSection(string title, Func<Control> fnCreateTree, EventHandler fnAdd, EventHandler fnRemove, bool bBoldSectionHeading)
		{
			var vl = new TableLayoutPanel
				{
					Margin = new Padding(0),
					Padding = new Padding(0),
					Dock = DockStyle.Fill,
					AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
					RowCount = 3,
					ColumnCount = 1,
				};
			vl.RowStyles.Insert(0, new RowStyle(SizeType.AutoSize));
			vl.RowStyles.Insert(1, new RowStyle(SizeType.Percent, 100f));
			vl.RowStyles.Insert(2, new RowStyle(SizeType.AutoSize));

			Control heading = bBoldSectionHeading 
				? (Control) new SectionHeading(title) 
				: new RichTextLabel(title);
			vl.Controls.Add(heading, 0, 0);
			heading.Dock = DockStyle.Fill;

			// The tree factory is called once, here.
			vl.Controls.Add(fnCreateTree(), 0, 1);

			var hsp = new HorzStackPanel();
			vl.Controls.Add(hsp, 0, 2);
			hsp.Dock = DockStyle.Fill;
			hsp.Controls.Add(new Button("Add", fnAdd));
			hsp.Controls.Add(new Button("Remove", fnRemove));

			return vl;
		}

		/// <summary>
		/// Adds the standard indent to the existing left margin, so calling it twice indents by 36
		/// pixels.
		/// </summary>
		public static T IndentControl<T>([NotNull] this T control) where T : Control
		{
			control.Margin = new Padding(control.Margin.Left + IndentF.Left, control.Margin.Top, control.Margin.Right, control.Margin.Bottom);
			return control;
		}

		/// <summary>
		/// Saves the graphics state and moves the origin to location when the bracket opens, then
		/// restores the saved state when it is disposed; drawing at (0, 0) inside the bracket lands
		/// at location.
		/// </summary>
		[NotNull]
		public static IDisposable PushOrigin([NotNull] this Graphics graphics, Point location)
		{
			if (graphics == null) throw new ArgumentNullException("graphics");

			// Captured by both lambdas so the restore step can use the state saved when the
			// bracket opened.
			GraphicsState gstate = null;
			return Disposable.CreateBracket(
				() =>
				{
					gstate = graphics.Save();
					graphics.TranslateTransform(location.X, location.Y);
				},
				() => graphics.Restore(gstate)
			);
		}

        [NotNull]
        public static IDisposable PushState([NotNull] this Graphics graphics)
        {
            if (graphics == null) throw new ArgumentNullException("graphics");

            GraphicsState gstate = null;
            return Disposable.CreateBracket(
                () =>
                {
                    gstate = graphics.Save();
                },
                () => graphics.Restore(gstate)
				);
        }

		/// <summary>
		/// The argument is checked before any suspender is created.
		/// </summary>
		public static IDisposable PushSuspendLayout([NotNull] this Control control)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			return new LayoutSuspender(control);
		}

        [NotNull]
		public static TableLayoutPanel SetupGrid([NotNull] TableLayoutPanel grid)
		{
			if (grid == null)
				throw new ArgumentNullException("grid");

			// Docks and auto-sizes the grid, lets it shrink to any size, and clears all row and
			// column styles so the Add*Child helpers can index styles from zero on a fresh panel.
			grid.Dock = DockStyle.Fill;
			grid.AutoSize = true;
			grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			grid.MinimumSize = new Size();
			grid.RowStyles.Clear();
			grid.ColumnStyles.Clear();
			return grid;
		}
	}
}
