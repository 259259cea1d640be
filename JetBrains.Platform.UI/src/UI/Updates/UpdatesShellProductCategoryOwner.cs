/*
 * Keeps the updates category named ShellProduct in step with the application descriptor. Init
 * registers or activates the category when the descriptor supplies an update filter URI and
 * removes it otherwise. Category looks it up and yields null when it is absent.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.UI.Updates
{
  public class UpdatesShellProductCategoryOwner
  {
    [NotNull] public readonly UpdatesManager UpdatesManager;

    public UpdatesShellProductCategoryOwner([NotNull] UpdatesManager upman)
    {
      if (upman == null) throw new ArgumentNullException("upman");
      UpdatesManager = upman;
    }

    [CanBeNull]
    public UpdatesCategory Category { get { return UpdatesManager.Categories.TryGetValue(CategoryName); } }

    internal void Init(IApplicationDescriptor applicationDescriptor)
    {
      var uri = applicationDescriptor.UpdatesFilterUri;
      if (uri != null)
      {
        UpdatesManager.Categories.AddOrActivate(CategoryName, uri);
      }
      else
      {
        // Only an existing entry is removed.
        if (UpdatesManager.Categories.ContainsKey(CategoryName))
          UpdatesManager.Categories.Remove(CategoryName);
      }
    }

    public static readonly string CategoryName = "ShellProduct";
  }
}
