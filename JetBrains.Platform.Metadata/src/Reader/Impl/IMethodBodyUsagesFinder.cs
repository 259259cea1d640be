using JetBrains.Metadata.Reader.API;
using JetBrains.DataStructures;
using JetBrains.Util.DataStructures;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Finds the methods of an assembly whose bodies use a given method, field or type.
  /// </summary>
  public interface IMethodBodyUsagesFinder
  {
    ImmutableArray<IMetadataMethod> FindUsagesOf(IMetadataMethod method);
    ImmutableArray<IMetadataMethod> FindUsagesOf(IMetadataField field);
    ImmutableArray<IMetadataMethod> FindUsagesOf(IMetadataTypeInfo typeInfo);
  }
}
