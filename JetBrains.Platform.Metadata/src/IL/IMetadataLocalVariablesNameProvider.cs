using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.IL
{
  /// <summary>
  /// Names of a method's local variables, such as a PDB file gives them.
  /// </summary>
  public interface IMetadataLocalVariablesNameProvider
  {
    string GetVariableName(IMetadataMethod method, int index);
  }
}
