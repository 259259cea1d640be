namespace JetBrains.Application.Env.Components
{
  /// <summary>
  /// How widely a settings location is shared: by this product in this version and host
  /// environment only, down to every product of any version.
  /// </summary>
  public enum ProductSettingsLocationFlag
  {
    None,
    ThisProductThisVersionThisEnvironment,
    ThisProductThisVersionAnyEnvironment,
    ThisProductAnyVersion,
    AnyProductAnyVersion,
    AnyProductPlatformVersion,
    SubvertSolutionSession,
  }
}
