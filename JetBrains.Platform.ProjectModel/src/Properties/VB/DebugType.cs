namespace JetBrains.ProjectModel.Properties.VB
{
  /// <summary>
  /// What debug information a Visual Basic build writes (/debug).
  /// </summary>
  public enum DebugType
  {
    NONE,
    FULL,
    PDB_ONLY,
  }
}
