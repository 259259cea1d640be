/*
 * Delegate types for project model events around saving, reloading, making files writable and
 * finishing modification. Only the writable and modification-finished delegates take a sender.
 */
namespace JetBrains.ProjectModel {
  public delegate void BeforeFilesSavedEventHandler(BeforeFilesSavedEventArgs args);

  public delegate void BeforeMadeWritableEventHandler(object sender, BeforeMadeWritableEventArgs args);

  public delegate void BeforeReloadedEventHandler(BeforeReloadedEventArgs args);

  public delegate void BeforeSavedEventHandler(BeforeSavedEventArgs args);

  public delegate void MakingWritableEventHandler(object sender, MakingWritableEventArgs args);

  public delegate void ModificationFinishedEventHandler(object sender, ModificationFinishedEventArgs args);

}
