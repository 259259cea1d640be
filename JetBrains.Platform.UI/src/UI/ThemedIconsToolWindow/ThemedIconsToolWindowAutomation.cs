/*
 * Builds the view model for a tool window listing every icon from the compiled icon packs declared
 * in the parts catalogues. The constructor scans catalogue assemblies into a live set of icons
 * with their theme names. From that set it derives a sorted list of theme columns and a list of
 * row models sorted by icon id. Those rows feed either tiles or a tree, flat or grouped by owner,
 * depending on the selected view mode. Derived items and groups are tied to lifetimes, so they go
 * away when their source item or mode ends. ExportAll writes each icon as PNG files per theme at
 * two resolutions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Avalon.Windows.Dialogs;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Text;
using JetBrains.UI.Application.Progress;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Controls;
using JetBrains.UI.Controls.Misc;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Lazy;
using JetBrains.Util.Special;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  public partial class ThemedIconsToolWindowAutomation : AAutomation
  {
    /// <summary>
    /// Used only by ExportAll, to run the export as a cancelable single-threaded task.
    /// </summary>
    private readonly UITaskExecutor myTaskExecutor;

    public readonly IProperty<int> TotalIconsCount;
    public readonly IListEvents<ThemedIconRowAutomation> AllIcons;
    /// <summary>
    /// Receives row models in flat-list mode and owner groups in grouped mode; nothing is set up
    /// for it in tiles mode.
    /// </summary>
    public readonly IListEvents<object> ItemsForTree;

    public readonly Property<CompiledIconId> SelectedIcon;
    public readonly IListEvents<ThemeColumnHeaderAutomation> AvailableThemes;
    public readonly IProperty<DetailsAutomation> CurrentDetails;

    public readonly IProperty<bool> IsTreeVisible;
    public readonly IProperty<bool> IsTilesListVisible;
    public readonly RadioGroupViewModel<ViewMode> ViewModeRadio;

    public readonly IListEvents<ThemedIconTileAutomation> ItemsForTiles;

    /// <summary>
    /// Null means no filter; otherwise it holds a predicate over rows built by
    /// FilterEditBoxbehavior from the search text.
    /// </summary>
    public readonly IProperty<IFilterDescriptor> IconsListFilterDescriptor;
    public readonly SearchEventHandler FilterEditBoxbehavior;

    /// <summary>
    /// Captures a dotted identifier followed by a semicolon; FormatOwnerName uses the first such
    /// match to color the assembly part of an owner name.
    /// </summary>
    static readonly Regex myRegexAssemblyNameInPack =
      new Regex(@"(?<AssName>\w+(\.\w+)*);");
    /// <summary>
    /// Captures the short pack name between "ThemedIcons." and a trailing ".Generated.Xaml",
    /// ignoring case; for "/ThemedIcons.Common.Generated.Xaml" the Name group is "Common".
    /// </summary>
    static readonly Regex myRegexShortNameInPack =
      new Regex(@"/ThemedIcons\.(?<Name>\w+)\.Generated\.Xaml$", RegexOptions.IgnoreCase);

    public ThemedIconsToolWindowAutomation(Lifetime lifetime, IThemedIconManager themedIconManager, IPartsCatalogueSet catalogset, CompiledIconIdOwner iconidowner, UITaskExecutor tasker)
    {
      myTaskExecutor = tasker;

      AllIcons = new ListEvents<ThemedIconRowAutomation>(lifetime, "AllIcons");
      TotalIconsCount = AllIcons.CreateCount(lifetime);

      ItemsForTree = new ListEvents<object>(lifetime, "ItemsForTree");

      // Icons themselves

      SelectedIcon = new Property<CompiledIconId>(lifetime, "SelectedIcon");

      AvailableThemes = new ListEvents<ThemeColumnHeaderAutomation>(lifetime, "AvailableThemes");

      // This set is the single source that both the theme columns and the icon rows are derived
      // from.
      CollectionEvents<IconWithItsThemes> allicons = CreateCompiledIconIdsList(lifetime, catalogset);
      // make live collection of theme names
      CreateLiveThemesList(lifetime, allicons, AvailableThemes);

      // Details are rebuilt for each selected icon under their own lifetime. A null selection
      // yields null details. The icon's theme names come from a linear search over all icons and
      // are null if the id is not found.
      CurrentDetails = SelectedIcon.Select(lifetime, "IconToDetails",
        (lifeIcon, icon) => icon.IfNotNull(r => new DetailsAutomation(lifeIcon, icon, iconidowner, allicons.FirstOrDefault(ic => ic.IconId == icon).IfNotNull(ic => ic.Themes))));

      // make rows
      var iconsAsAutomation = new CollectionEvents<ThemedIconRowAutomation>(lifetime, "IconsAsAutomation", new JetHashSet<ThemedIconRowAutomation>(), true);

      // Each row is added under the icon's own item lifetime, so removing an icon from the set
      // also removes its row.
      allicons.ForEachItem(lifetime, (lifeIcon, icon) =>
        {
          iconsAsAutomation.Add(lifeIcon, new ThemedIconRowAutomation(lifeIcon, icon.IconId, icon.Themes, themedIconManager, iconidowner));
        });

      // AllIcons is kept as a list sorted by icon id, even though the rows come from an unordered
      // hash-set collection.
      iconsAsAutomation.FlowIntoSorted(lifetime, AllIcons, Comparer.Create<ThemedIconRowAutomation>((a, b) => a.IconId.CompareTo(b.IconId)));

      // fill Items Source
      ItemsForTiles = new ListEvents<ThemedIconTileAutomation>(lifetime, "ItemsForTiles");

      AllIcons.FlowInto(lifetime, ItemsForTiles, (lifeRow, row) =>
      {
        // The tile's tooltip lives for the row's own lifetime.
        return new ThemedIconTileAutomation(row.myLifetime, row, themedIconManager);
      });

      // View mode selection

      RadioGroupModel<ViewMode> rgmViewModes = new RadioGroupModel<ViewMode>(lifetime);
      rgmViewModes.LabelText.Value = (RichText.RichText) "View as:";
      rgmViewModes.AddRadioButton((RichText.RichText) "_Tiles", ViewMode.Tiles);
      rgmViewModes.AddRadioButton((RichText.RichText) "_Flat list", ViewMode.FlatList);
      rgmViewModes.AddRadioButton((RichText.RichText) "_Grouped by owners", ViewMode.GroupedByOwners);

      // The callback runs once for each selected mode, with a lifetime that ends when another mode
      // is chosen. Ending it releases the bridge or the grouping set up for the previous mode.
      rgmViewModes.Value.ForEachValue(lifetime, (lifeGrouping, viewmode) =>
        {
          switch (viewmode)
          {
          // The tiles view reads ItemsForTiles, which is fed whatever the mode is, so nothing
          // needs to be set up here.
          case ViewMode.Tiles:
            break;
          case ViewMode.FlatList:
            AllIcons.BridgeInto(lifeGrouping, ItemsForTree);
            break;
          case ViewMode.GroupedByOwners:
            SetUpGrouping(lifeGrouping);
            break;
          default:
            throw new ArgumentOutOfRangeException("viewmode");
          }
        });

      // Both flags derive from the same radio value, so for each of the three modes exactly one of
      // the tree or the tile list is visible.
      IsTreeVisible = rgmViewModes.Value.MakeFlag(lifetime, (mode) => mode == ViewMode.FlatList || mode == ViewMode.GroupedByOwners, "IsTree");
      IsTilesListVisible = rgmViewModes.Value.MakeFlag(lifetime, (mode) => mode == ViewMode.Tiles, "IsTiles");

      ViewModeRadio = new RadioGroupViewModel<ViewMode>(lifetime, rgmViewModes);

      IconsListFilterDescriptor = new Property<IFilterDescriptor>(lifetime, "IconsListFilterDescriptor");
      FilterEditBoxbehavior = (sender, args) =>
        {
          // Empty search text clears the filter. Otherwise a leading "*" is added so that, in
          // wildcard matching, the text may follow any leading characters.
          if (!StringUtil.IsEmpty(args.SearchText))
          {
            Func<string, bool> FMatch = new IdentifierMatcher("*" + args.SearchText, IdentifierMatchingStyle.WILDCARDS).Matches;

            IconsListFilterDescriptor.Value = new DelegateFilterDescriptor<ThemedIconRowAutomation>(item =>
              {
                // A row passes if any of these values matches: its id string, its pack name, its
                // common size text or one of its theme names. Null entries are dropped before
                // matching.
                return new[] { item.IconId.ToString(), item.IconId.IconPack.Value, item.Size.CommonSizeText.Text }.Concat(item.IconThemes).WhereNotNull().Any(FMatch);
              });
          }
          else
          {
            IconsListFilterDescriptor.Value = null;
          }
        };
    }

    /// <summary>
    /// Keeps theme names in a list sorted with the default string comparer, plus a map from each
    /// theme to the icons that use it. This acts as a reference count, so a column exists while at
    /// least one icon in the set references its theme.
    /// </summary>
    static void CreateLiveThemesList(Lifetime lifetime, CollectionEvents<IconWithItsThemes> allicons, IListEvents<ThemeColumnHeaderAutomation> availableThemes)
    {
      OneToSetMap<string, CompiledIconId> mapThemeToItsIcons = new OneToSetMap<string, CompiledIconId>();
      ListEvents<string> themenames = new ListEvents<string>(lifetime, "ThemeNames");

      // item (UI column) appears as soon as something requires that theme (icon chain references that theme)
      allicons.AddRemove.Advise_Add(lifetime, args =>
        {
          foreach (string theme in args.Value.Themes)
          {
            // new theme encountered?
            if (!mapThemeToItsIcons.ContainsKey(theme))
            {
              // Only a theme not yet in the map is inserted, at its binary-search position, which
              // keeps the list sorted and free of duplicates.
              BinarySearchResult<string> bresult = themenames.BinarySearch(theme, (IComparer<string>) null);
              bresult.InsertAt(theme);
            }
            mapThemeToItsIcons.Add(theme, args.Value.IconId);
          }
        });

      // ... and disappears when it is no longer required
      allicons.AddRemove.Advise_Remove(lifetime, args =>
        {
          foreach (string theme in args.Value.Themes)
          {
            mapThemeToItsIcons.Remove(theme, args.Value.IconId);
            // For a theme used by two icons, the column stays after the first icon is removed and
            // goes once the map no longer holds the theme.
            if (!mapThemeToItsIcons.ContainsKey(theme))
            {
              // there are no more icon chains that require the theme
              themenames.Remove(theme);
            }
          }
        });

      // One header is created per theme name, following the sorted order of themenames.
      themenames.FlowInto(lifetime, availableThemes, (lifeTheme, theme) => new ThemeColumnHeaderAutomation(theme));
    }

    /// <summary>
    /// Column header for one theme name. A null name is rejected, and the name is also wrapped as a
    /// single-aspect IconTheme.
    /// </summary>
    public class ThemeColumnHeaderAutomation : AAutomation
    {
      public readonly IconTheme Theme;
      public readonly string ThemeName;

      public ThemeColumnHeaderAutomation([NotNull] string themename)
      {
        if (themename == null)
        {
          throw new ArgumentNullException("themename");
        }

        ThemeName = themename;
        Theme = IconTheme.FromSingleAspect(new IconThemeAspect("AspectName", 1.0, themename));
      }

      public override string ToString()
      {
        return string.Format("[{0}]", ThemeName);
      }
    }


    [NotNull]
    static CollectionEvents<IconWithItsThemes> CreateCompiledIconIdsList([NotNull] Lifetime lifetime, [NotNull] IPartsCatalogueSet catalogset)
    {
      if (lifetime == null)
      {
        throw new ArgumentNullException("lifetime");
      }

      if (catalogset == null)
      {
        throw new ArgumentNullException("catalogset");
      }

      CollectionEvents<IconWithItsThemes> retval = new CollectionEvents<IconWithItsThemes>(lifetime, "CompiledIconIds", new JetHashSet<IconWithItsThemes>(), true);

      // собираем все ID иконок
      catalogset.Catalogues.View(lifetime, (lifeCatalog, catalog) =>
        {
          foreach (PartCatalogueAssembly ass in catalog.GetAssemblies())
          {
            foreach (PartCatalogueAttribute att in ass.GetAttributes<CompiledIconsPackAttribute>())
            {
              try
              {
                // The attribute supplies the pack's resource path and its icon names; an icon's
                // position in the names array is its index within the pack.
                var loder = new
                {
                  resname = att.GetProperty<string>(CompiledIconsPackAttribute.ReflectionHelpers.IconPackResourceIdentificationFieldName),
                  names = att.GetProperty<object[]>(CompiledIconsPackAttribute.ReflectionHelpers.IconNamesFieldName)
                };
                // The pack is loaded as a WPF ResourceDictionary from a relative URI. Any failure
                // while loading or reading a pack is logged, that attribute is skipped, and the
                // other packs still load.
                ResourceDictionary resdict = (ResourceDictionary) System.Windows.Application.LoadComponent(new Uri(loder.resname, UriKind.Relative));

                var loaded = new
                {
                  loder.resname,
                  loder.names,
                  lodedicons = CompiledIconIdOwner.IconPack.ReadFromDictionary(resdict, loder.names)
                };

                // Each name becomes a CompiledIconId of resource name, index and name. Its themes
                // are the Theme values of the drawings read for the same index. A failure for one
                // icon is logged and the rest of the pack still loads.
                for (int i = 0; i < loder.names.Length; i++)
                {
                  Logger.Catch(() =>
                    {
                      retval.Add(lifetime, new IconWithItsThemes(new CompiledIconId(loaded.resname, i, (string) loder.names[i]), loaded.lodedicons[i].Select(drw => drw.Theme.Value).ToArray()));
                    });
                }
              }
              catch (Exception ex)
              {
                Logger.LogException(ex);
              }
            }
          }
        });

      return retval;
    }

    /// <summary>
    /// Builds one group per owner (the icon's pack value) from the rows present now, then keeps the
    /// groups in step with AllIcons until the lifetime ends. Each group's lifetime is defined from
    /// this one.
    /// </summary>
    void SetUpGrouping(Lifetime lifetime)
    {
      Func<string, IEnumerable<ThemedIconRowAutomation>, ThemedIconGroupedByOwnerAutomation> FCreateGroup = (sOwnerName, initialitems) =>
        {
          var group = new ThemedIconGroupedByOwnerAutomation(Lifetimes.Define(lifetime), sOwnerName, initialitems);
          // Groups are inserted at their binary-search position by owner name, so ItemsForTree
          // stays sorted by owner.
          ItemsForTree.BinarySearch(sOwnerName, o => ((ThemedIconGroupedByOwnerAutomation) o).OwnerName, null).InsertAt(group);
          // Once the group's lifetime ends, the group is taken back out of the tree.
          group.LifetimeDefinition.Lifetime.AddAction(() => ItemsForTree.Remove(group));
          return group;
        };

      Func<ThemedIconRowAutomation, string> FGetOwnerOfIcon = icon => icon.IconId.IconPack.Value;

      // The initial groups come from the current contents of AllIcons; later changes arrive
      // through the subscription below.
      Dictionary<string, ThemedIconGroupedByOwnerAutomation> map = AllIcons.GroupBy(FGetOwnerOfIcon).ToDictionary(grouping => grouping.Key, grouping => FCreateGroup(grouping.Key, grouping));

      AllIcons.AddRemove.Advise_NoAcknowledgement(lifetime, args =>
        {
          string sOwnerName = FGetOwnerOfIcon(args.Value);
          ThemedIconGroupedByOwnerAutomation group = map.TryGetValue(sOwnerName);
          if (args.IsAdding)
          {
            if (group == null)
            {
              // The first icon of a new owner creates an empty group; the icon is then inserted by
              // id like any other.
              map[sOwnerName] = group = FCreateGroup(sOwnerName, Enumerable.Empty<ThemedIconRowAutomation>());
            }
            group.IconsInGroup.BinarySearch(args.Value.IconId, othericon => othericon.IconId, null).InsertAt(args.Value);
          }
          else
          {
            if (group == null)
            {
              // A removal for an owner with no group means the map and AllIcons disagree, and this
              // is raised as an error.
              throw new InvalidOperationException("The group is expected to exist.");
            }
            group.IconsInGroup.Remove(args.Value);
            if (group.IconsInGroup.IsEmpty())
            {
              // An emptied group is dropped from the map and terminated, which also removes it
              // from ItemsForTree through the action registered when it was created.
              map.Remove(sOwnerName);
              group.LifetimeDefinition.Terminate();
            }
          }
        });
    }

    [NotNull]
    static RichText.RichText FormatOwnerName(string sOwnerName)
    {
      if (StringUtil.IsEmpty(sOwnerName))
      {
        return new RichText.RichText("<N/A>", new TextStyle(System.Drawing.FontStyle.Bold, System.Drawing.Color.Red));
      }

      RichText.RichText retval = new RichText.RichText(sOwnerName, new TextStyle(System.Drawing.FontStyle.Regular, System.Drawing.SystemColors.GrayText));

      // For "Asm.Name;component/ThemedIcons.Common.Generated.Xaml", "Asm.Name" turns navy and
      // "Common" turns bold.
      Match match = myRegexAssemblyNameInPack.Match(sOwnerName);
      if (match.Success)
      {
        Group groupAssembly = match.Groups["AssName"];
        retval.SetForeColor(System.Drawing.Color.Navy, groupAssembly.Index, groupAssembly.Length);
      }

      match = myRegexShortNameInPack.Match(sOwnerName);
      if (match.Success)
      {
        Group groupName = match.Groups["Name"];
        retval.SetForeColor(System.Drawing.SystemColors.WindowText, groupName.Index, groupName.Length);
        retval.SetStyle(System.Drawing.FontStyle.Bold, groupName.Index, groupName.Length);
      }

      return retval;
    }

    /// <summary>
    /// Pairs an icon id with the theme names it has drawings for; both values are required to be
    /// non-null.
    /// </summary>
    class IconWithItsThemes
    {
      public readonly CompiledIconId IconId;
      public readonly string[] Themes;

      public IconWithItsThemes([NotNull] CompiledIconId iconId, [NotNull] string[] themes)
      {
        if (iconId == null)
        {
          throw new ArgumentNullException("iconId");
        }
        if (themes == null)
        {
          throw new ArgumentNullException("themes");
        }

        IconId = iconId;
        Themes = themes;
      }
    }

    public enum ViewMode
    {
      Tiles,
      FlatList,
      GroupedByOwners,
    }

    public void ExportAll()
    {
      // Progress has AllIcons.Count * 2 + 1 steps: one for choosing the folder and one per icon
      // per resolution, so 10 icons give 21 steps.
      myTaskExecutor.SingleThreaded.ExecuteTask("ExportAllIcons", TaskCancelable.Yes, (progress) => progress.StartStop(AllIcons.Count * 2 + 1, "Exporting Icons", () =>
        {
          FolderBrowserDialog dlgFolderBrowse = new FolderBrowserDialog
            {
              ShowEditBox = true,
              Title = "Folder for Exported Icons"
            };
          // A dialog that is cancelled or closed yields null or false, and the task ends without
          // writing anything.
          if (!(dlgFolderBrowse.ShowDialog() ?? false))
            return;

          FileSystemPath pathFolder = new FileSystemPath(dlgFolderBrowse.SelectedPath);
          pathFolder.CreateDirectory();

          progress.Advance(1);

          for (int i = 0; i < AllIcons.Count; i++)
          {
            // The item text shows the 1-based position, the total formatted with group separators
            // for the current culture, and the icon id.
            progress.CurrentItemText = string.Format("{0} of {1:N0}: {2}", StringUtil.ToStringWithLeading(i + 1, AllIcons.Count, CultureInfo.CurrentCulture), AllIcons.Count, AllIcons[i].IconId);
            // Each icon is written twice, at 96 dpi under "Screen" and at 300 dpi under "Print".
            ExportAll_IconDpi(AllIcons[i], DpiResolution.DeviceIndependent96Dpi, "Screen", pathFolder);

            progress.Advance(1);
            ExportAll_IconDpi(AllIcons[i], new DpiResolution(300, 300), "Print", pathFolder);

            progress.Advance(1);
          }
        }));
    }

    /// <summary>
    /// Writes one PNG for each theme column in which the row has a cell, rasterized at the given
    /// dpi and named "ThemedIcon.&lt;id&gt;.&lt;resolution&gt;.[&lt;theme&gt;].png". Themes the
    /// icon lacks produce no file.
    /// </summary>
    void ExportAll_IconDpi(ThemedIconRowAutomation iconrow, DpiResolution dpi, string resolutionname, FileSystemPath pathFolder)
    {
      foreach (var theme in AvailableThemes)
      {
        var cell = iconrow.TryGetTheme(theme);
        if (cell != null)
        {
          BitmapSource raster = cell.ImageSource.Rasterize(dpi);
          FileSystemPath path = pathFolder.Combine(string.Format("ThemedIcon.{0}.{1}.[{2}].png", iconrow.IconId, resolutionname, theme.ThemeName));

          path.WriteStream(stream =>
          {
            PngBitmapEncoder png = new PngBitmapEncoder
              {
                Frames = { BitmapFrame.Create(raster) }
              };
            png.Save(stream);
          });
        }
      }
    }
  }
}
