/*
 * Provides the WPF view for a settings import/export step that shows what a selected source
 * contains and lets the user choose what to transfer. A static template builder stacks three
 * panels (ready, busy, error) in one grid, and each panel's visibility is bound to a state flag on
 * SourceDataFilterUidata. The ready panel offers two tabs, a physical storage tree and a logical
 * schema tree, both fed from the loaded source data. The error panel renders the bound exception
 * twice: once as a short message and once as full text. A nested toolbar control builds an action
 * bar whenever it is loaded and its bar data is set.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ReSharper.VSI.Misc;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Extensions;
using JetBrains.UI.src.Settings.ImportExport.Uidata;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.UI.Controls;
using JetBrains.UI.Controls.TreeListView;
using JetBrains.Util.Special;

namespace JetBrains.UI.src.Settings.ImportExport.View
{
	[ViewAttribute(ViewKind.Wpf)]
	public class SourceDataFilterView : Control,
	                                    IView<SourceDataFilterUidata>
	{
		/// <summary>
		/// Overriding Template metadata in the static constructor means every instance of this view
		/// gets the same template, with CreateTemplate supplied to AvalonTemplates.SetTemplate as
		/// the builder.
		/// </summary>
		static SourceDataFilterView()
		{
			TemplateProperty.OverrideMetadata(
				typeof (SourceDataFilterView),
				new FrameworkPropertyMetadata(
					AvalonTemplates.SetTemplate<SourceDataFilterUidata, SourceDataFilterView>(
						new ControlTemplate(),
						CreateTemplate)));
		}

		static UIElement CreateTemplate(Lifetime lifetime, SourceDataFilterUidata uidata, SourceDataFilterView view)
		{
			// All three panels share one grid cell, so only the bound booleans decide what shows:
			// BooleanToVisibilityConverter maps true to Visible and false to Collapsed. If two
			// flags were true at once, the panels would overlap.
			return
				new Grid().
					AddChild(Create_Ready().Bind(VisibilityProperty, new Binding { Converter = new BooleanToVisibilityConverter() }.Path((SourceDataFilterUidata sd) => sd.IsStateReady.Value))).
					AddChild(Create_Busy().Bind(VisibilityProperty, new Binding { Converter = new BooleanToVisibilityConverter() }.Path((SourceDataFilterUidata sd) => sd.IsStateBusy.Value))).
					AddChild(Create_Error().Bind(VisibilityProperty, new Binding { Converter = new BooleanToVisibilityConverter() }.Path((SourceDataFilterUidata sd) => sd.IsStateError.Value)));
		}

		static FrameworkElement Create_Ready()
		{
			// The two-way SelectedIndex binding ties the active tab to FilteringModeIndex in both
			// directions. Tab order follows the Items.Add calls below: Physical Storage is index 0
			// and Logical Store is index 1, so reordering the adds changes what each mode value
			// means.
			var tabControl = new TabControl().
				Bind(Selector.SelectedIndexProperty,
				     new Binding().Path((SourceDataFilterUidata sd) => sd.FilteringModeIndex.Value)
				                  .Mode(BindingMode.TwoWay));

			// Paths in these bindings have no explicit source, so they resolve against the
			// inherited data context, which the uidata is expected to be. The tree lists
			// LoadedFromSource.Value.StorageViewEntryFactory.RootItems.
			var storageTree = new TreeListViewWithDataContext();
			StorageView.SetTreeStyle(storageTree);
			storageTree.Bind(TreeListView.ItemsSourceProperty,
			                 new Binding().Path((SourceDataFilterUidata sd) => sd.LoadedFromSource.Value.StorageViewEntryFactory.RootItems));

			// The toolbar's ContextParent is the storage tree, so its actions work in that tree's
			// context. Its ActionBarManager comes from the uidata, and the tree fills the
			// star-sized row beneath it.
			tabControl.Items.Add(new TabItem
				{
					Header = "Physical Storage",
					Content = new Grid().AddRowChild(null,
					                                 new TextBlock().Append(
						                                 "Previews and filters the contents of the physical storage as it is stored on disk."))
						.AddRowChild(null,
						             new ActionManagerToolBar
							             {
								             ActionGroupId = StorageView.ToolbarActionGroupId,
								             ContextParent = storageTree
							             }.
							             Bind(ActionManagerToolBar.ActionBarManagerProperty,
							                  new Binding().Path((SourceDataFilterUidata o) => o.ActionBarManager)))
						.AddRowChild("*", storageTree)
				});

			// Follows the same pattern as the storage tree, but it is styled by
			// SettingsSchemaView, lists the schema factory's RootNodes, and has no toolbar.
			var schemaTree = new TreeListViewWithDataContext();
			SettingsSchemaView.SetSchemaNodesTreeStyle(schemaTree);
			schemaTree.Bind(TreeListView.ItemsSourceProperty,
			                new Binding().Path((SourceDataFilterUidata sd) => sd.LoadedFromSource.Value.SchemaTreeNodeFactory.RootNodes));

			tabControl.Items.Add(new TabItem
				{
					Header = "Logical Store",
					Content = new Grid().AddRowChild(null,
					                                 new TextBlock().Append(
						                                 "Previews and filters the contents of the logical Settings Store as it is exposed to runtime features.")).
						AddRowChild("*", schemaTree)
				});

			// Places the explanatory text above the tab control, which takes the remaining
			// star-sized height.
			return new Grid().
					AddRowChild(null,
					            new TextBlock().Append(
						            "These are the settings available in the selected source.").Append(new LineBreak()).
						            Append("Choose which of them should be transferred.")).
					AddRowChild("*", tabControl);
		}

		/// <summary>
		/// Shown while IsStateBusy is true, centered in the shared grid cell.
		/// </summary>
		static FrameworkElement Create_Busy()
		{
			return new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
				.Append("Loading data from the selected source, please wait …");
		}

		/// <summary>
		/// Both Error.Value bindings convert through ExceptionRenderer.RenderException: the bold
		/// line shows its Message and the expander shows its FullText inside a scrollable
		/// FlowDocument.
		/// </summary>
		static FrameworkElement Create_Error()
		{
			return new
				       Grid().
				       	AddRowChild(null, new TextBlock { Foreground = Brushes.Maroon, FontSize = 16 }.Append("Error loading data")).
				       	AddRowChild(null, new TextBlock().Append("Could not load data from the selected source.")).
				       	AddRowChild(null, new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap }.Bind(TextBlock.TextProperty, new Binding().Path((SourceDataFilterUidata m) => m.Error.Value).Converter(
				       		(Exception ex) => ExceptionRenderer.RenderException(ex).Message))).
				       	AddRowChild(null, new TextBlock().Append("Go back to the source selection page and correct the input.")).
				       	AddRowChild("*", new Expander
				       	                 	{
				       	                 		Header = "Error Details",
				       	                 		Content = new FlowDocumentScrollViewer
				       	                 			{
				       	                 				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				       	                 				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				       	                 				HorizontalAlignment = HorizontalAlignment.Stretch
				       	                 			}.
				       	                 			Bind(FlowDocumentScrollViewer.DocumentProperty,
				       	                 			     new Binding().Path((SourceDataFilterUidata m) => m.Error.Value).Converter(
				       	                 			     	(Exception ex) => new FlowDocument().With(fd => fd.AddPara().Append(ExceptionRenderer.RenderException(ex).FullText))))
				       	                 	});
		}


		/// <summary>
		/// A toolbar control exposing ActionBar and ToolbarControl as dependency properties. The
		/// constructor watches only ActionBarDataIProperty, not the ActionBar dependency property,
		/// when deciding what to build.
		/// </summary>
		public class ActionManagerToolBar11 : Control
		{
			#region Static

			public static readonly DependencyProperty ActionBarProperty = DependencyProperty.Register(
				"ActionBar",
				typeof (ActionBarData), typeof (ActionManagerToolBar),
				new PropertyMetadata(null));

			public static readonly DependencyProperty ToolbarControlProperty = DependencyProperty.Register(
				"ToolbarControl",
				typeof(UIElement), typeof(ActionManagerToolBar),
				new PropertyMetadata(null));

			#endregion

			#region Instance

			public ActionBarData ActionBar
			{
				get { return (ActionBarData) GetValue(ActionBarProperty); }
				set { SetValue(ActionBarProperty, value); }
			}

			/// <summary>
			/// Created with EternalLifetime, so this property outlives any single load/unload cycle
			/// of the control.
			/// </summary>
			readonly Property<ActionBarData> myActionBarDataIProperty = new Property<ActionBarData>(EternalLifetime.Instance, "ActionBarData");

			public IProperty<ActionBarData> ActionBarDataIProperty
			{
				[DebuggerStepThrough]
				get { return myActionBarDataIProperty; }
			}

			public UIElement ToolbarControl
			{
				get { return (UIElement)GetValue(ToolbarControlProperty); }
				set { SetValue(ToolbarControlProperty, value); }
			}

			public ActionManagerToolBar11()
			{
				// On each load, every non-null value set on ActionBarDataIProperty makes the
				// manager create an action bar for that value's group id and context parent. The
				// bracket assigns ToolbarControl while that value is current and resets it to null
				// when the value changes or the lifetime ends.
				this.WhenLoaded(lifetime => ActionBarDataIProperty.ForEachValue_NotNull(lifetime, (lifeData, data) =>
				                                                                                  	{
				                                                                                  		UIElement control =
				                                                                                  			data.ActionBarManager.CreateActionBarForAvalonControl(lifetime,
				                                                                                  			                                                      data.ActionGroupId,
				                                                                                  			                                                      data.ContextParent);

				                                                                                  		lifeData.AddBracket(() => ToolbarControl = control, () => ToolbarControl = null);
				                                                                                  	}));
			}

			#endregion

			#region Nested type: ActionBarData

			/// <summary>
			/// Carries the manager, action group id and context parent needed to build a toolbar,
			/// exposed through read-only getters.
			/// </summary>
			public class ActionBarData
			{
				private IActionBarManager myActionBarManager;
				private string myActionGroupId;
				private UIElement myContextParent;

				public IActionBarManager ActionBarManager
				{
					[DebuggerStepThrough]
					get { return myActionBarManager; }
				}

				public string ActionGroupId
				{
					get { return myActionGroupId; }
				}

				public UIElement ContextParent
				{
					get { return myContextParent; }
				}
			}

			#endregion
		}
		
	}
}
