/*
 * Keeps a path-keyed index of project items, updated through add, remove and move notifications,
 * and supplies shell icons for file extensions. SolutionStructure holds a trie from file system
 * path to the list of items at that path; its public mutators and lookups lock the trie before
 * touching it. Adding a folder indexes the folder and then its sub-items recursively; removing one
 * takes out sub-items first. ShellFileIconIdOwner asks the shell for an extension's icon, converts
 * it to a WPF bitmap and can turn it gray for a themed request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Colors;
using JetBrains.Interop.WinApi;
using Declarations = JetBrains.Interop.WinApi.Declarations;

namespace JetBrains.ProjectModel.Impl
{
  public class SolutionStructure
  {
    private readonly IShellLocks myLocks;
    /// <summary>
    /// Maps each location to every item registered there, so several items can share one path.
    /// </summary>
    private readonly FileSystemPathTrie<IList<IProjectItem>> myProjectItems = new FileSystemPathTrie<IList<IProjectItem>>(false);

    public SolutionStructure(IShellLocks locks)
    {
      myLocks = locks;
    }

    public void OnProjectItemAdded(IProjectItem projectItem)
    {
      lock (myProjectItems)
      {
        AddProjectItem(projectItem);

        var folder = projectItem as IProjectFolder;
        if (folder != null)
          folder.GetSubItems().ForEach(OnProjectItemAdded);
      }
    }

    public void OnProjectItemRemoved(IProjectItem projectItem)
    {
      lock (myProjectItems)
      {
        var folder = projectItem as IProjectFolder;
        if (folder != null)
          folder.GetSubItems().ForEach(OnProjectItemRemoved);

        RemoveProjectItem(projectItem, projectItem.Location);
      }
    }

    public void OnProjectItemMoved(IProjectItem projectItem, FileSystemPath oldLocation)
    {
      lock (myProjectItems)
      {
        // An unchanged location leaves the index as it is. Otherwise only this item is moved to
        // its new key; its sub-items are not visited here.
        if (projectItem.Location == oldLocation)
          return;

        RemoveProjectItem(projectItem, oldLocation);
        AddProjectItem(projectItem);
      }
    }

    [NotNull]
    public ICollection<IProjectItem> FindProjectItems(FileSystemPath path)
    {
      lock (myProjectItems)
      {
        var items = myProjectItems.Find(path);
        // A path with no entry gives the shared empty list; otherwise the caller gets the stored
        // list through AsReadOnly.
        return (items == null)
          ? EmptyList<IProjectItem>.InstanceList
          : items.AsReadOnly();
      }
    }

    private void AddProjectItem([NotNull] IProjectItem projectItem)
    {
      var location = projectItem.Location;
      var items = myProjectItems.Find(location);
      if (items == null)
      {
        items = new List<IProjectItem> { projectItem };
        myProjectItems.Add(location, items);
      }
      else
      {
        // A duplicate is logged but still appended. For example, adding item a twice gives [a, a],
        // and one removal leaves [a] under the key.
        if (items.Contains(projectItem))
          Logger.LogError("{0} {1} is already added", projectItem.GetType(), projectItem.Location.FullPath);

        items.Add(projectItem);
      }
    }

    private void RemoveProjectItem(IProjectItem projectItem, FileSystemPath location)
    {
      var items = myProjectItems.Find(location);
      if (!items.Remove(projectItem))
        Assertion.Fail("Project item {0} {1} not found", projectItem.GetType(), location);

      // Dropping the emptied key makes Find return null, so FindProjectItems then answers with the
      // empty list.
      if (items.Count == 0)
        myProjectItems.Remove(location);
    }

    public void Dump(TextWriter writer)
    {
      lock (myProjectItems)
      {
        myProjectItems.Dump(writer, items => items.AggregateString(", ",
                         (builder, item) => builder.Append(item.Location.FullPath)));
      }
    }

    public void CheckValidity()
    {
      var rootNode = myProjectItems.FindTrieNode(FileSystemPath.Empty);
      rootNode.Accept(new Validator());
    }

    private sealed class Validator : RecursiveQualifiedNamesTrieVisitior<IList<IProjectItem>>
    {
      public override void Visit(QualifiedNamesTrie<IList<IProjectItem>>.ITrieNode trieNode)
      {
        // The base visit runs before this node's own items are checked. Nodes with no data are
        // skipped.
        base.Visit(trieNode);

        if (trieNode.Data == null)
          return;

        foreach (var projectItem in trieNode.Data)
        {
          if (!projectItem.IsValid())
            throw new InvalidDataException(string.Format("[{0}] {1}", projectItem.GetType(), projectItem.Location.FullPath));
        }
      }
    }
  }

  public class ShellFileIconIdOwner : IIconIdOwner
  {
    [CanBeNull]
    public static unsafe System.Windows.Media.Imaging.BitmapSource TryGetFileIconImage([NotNull] string extension, bool isLargeIcon = false)
    {
      if (extension == null) throw new ArgumentNullException("extension");

      var info = new SHFILEINFO();
      var flags = Declarations.Constants.SHGetFileInfoFlags.SHGFI_USEFILEATTRIBUTES | Declarations.Constants.SHGetFileInfoFlags.SHGFI_ICON;
      if (!isLargeIcon)
        flags |= Declarations.Constants.SHGetFileInfoFlags.SHGFI_SMALLICON;

      // With SHGFI_USEFILEATTRIBUTES, the shell takes the icon from the extension and this
      // attribute, without needing an existing file.
      const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

      if (Shell32Dll.SHGetFileInfoW(
        extension, FILE_ATTRIBUTE_NORMAL,
        &info, 20u, (uint) flags) == UIntPtr.Zero)
        return null;
      // A zero return or a missing icon handle both give null, and then there is no handle to
      // free.
      if ((IntPtr) info.hIcon == IntPtr.Zero)
        return null;

      try
      {
        return Imaging.CreateBitmapSourceFromHIcon((IntPtr) info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
      }
      finally
      {
        // The handle is destroyed even if the conversion throws, after the bitmap has been built
        // from it.
        User32Dll.DestroyIcon(info.hIcon);
      }
    }

    Type IIconIdOwner.IconIdType
    {
      get { return typeof (ShellFileIconId); }
    }

    ImageSource IIconIdOwner.TryGetImage(
      IconId iconidRaw,
      IconTheme theme,
      IThemedIconManagerPerThemeCache themedIconManagerPerThemeCache,
      OnError onerror)
    {
      var iconId = (ShellFileIconId) iconidRaw;
      // Any size other than SmallIcon asks for the large icon.
      var image = TryGetFileIconImage(iconId.ExtensionWithDot, iconId.Size != ShellFileIconId.IconSize.SmallIcon);

      if (image != null && theme.Aspects.Contains(GenericIconThemeAspect.Gray))
        return ColorManagement.MakeMonochrome(image);

      // When the shell gives no icon, the placeholder image is returned instead of null.
      return (ImageSource) image ?? IconPlaceholder.IconPlaceholderAvalon;
    }
  }
}
