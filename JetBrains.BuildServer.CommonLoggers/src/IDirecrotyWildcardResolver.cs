namespace JetBrains.BuildServer.CommonLoggers
{
  public interface IDirecrotyWildcardResolver
  {
    /// <summary>
    /// Full paths of the files matched by any include pattern and by no exclude pattern.
    /// </summary>
    string[] FindFiles(string[] include, string[] exclude);
  }
}
