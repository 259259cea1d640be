namespace JetBrains.ReSharper.Psi
{
  /// <summary>
  /// Where the solution caches are stored.
  /// </summary>
  public enum CachesLocationType
  {
    LOCAL_APPDATA_FOLER,
    SOLUTION_FOLDER,
    TEMP_FOLDER,
  }
}
