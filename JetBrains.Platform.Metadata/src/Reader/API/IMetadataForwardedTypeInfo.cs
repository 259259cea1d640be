using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// A type this assembly forwards to another assembly (an ExportedType row whose implementation
  /// is an assembly reference).
  /// </summary>
  public interface IMetadataForwardedTypeInfo
  {
    string FullName { get; }
    /// <summary>The assembly the type is forwarded to.</summary>
    AssemblyNameInfo AssemblyName { get; }
  }
}
