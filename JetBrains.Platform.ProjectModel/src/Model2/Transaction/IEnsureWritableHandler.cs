namespace JetBrains.ProjectModel.Model2.Transaction
{
  /// <summary>
  /// Makes files writable before the project model changes them, and tells listeners about it.
  /// </summary>
  public interface IEnsureWritableHandler
  {
    IEnsureWritableCollection CreateCollection();
    bool IsInModification(IProjectFile projectFile);
    bool IsWritable(ISolution solution);
    bool IsWritable(IProject project);
    bool IsWritable(IProjectFile projectFile);

    event BeforeMadeWritableEventHandler BeforeMadeWritable;
    event MakingWritableEventHandler MakingWritable;
    event ModificationFinishedEventHandler ModificationFinished;
  }
}
