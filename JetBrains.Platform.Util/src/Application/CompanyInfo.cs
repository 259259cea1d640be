// ReSharper disable CheckNamespace
namespace JetBrains.Application
// ReSharper restore CheckNamespace
{
  /// <summary>
  /// Values are static readonly fields rather than constants, so code in other assemblies reads
  /// them at run time instead of compiling in its own copy.
  /// </summary>
  public static class CompanyInfo
  {
    public static readonly string Name = "JetBrains";
    public static readonly string NameWithInc = "JetBrains, Inc";
    public static readonly string NameWithIncNational = "JetBrains s.r.o.";
    public static readonly string PlatformProductRegistryKeyName = "Platform";
    public static readonly string WebsiteUri = "http://www.jetbrains.example";
  }
}
