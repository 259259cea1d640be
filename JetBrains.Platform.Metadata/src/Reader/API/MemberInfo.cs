using JetBrains.Annotations;
using JetBrains.Metadata.Access;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// Small struct to keep name and metadata token in one piece.
  /// </summary>
  public struct MemberInfo
  {
    [NotNull]
    public readonly string Name;

    public readonly MetadataToken Token;

    /// <summary>
    /// The name is annotated NotNull but is not checked here.
    /// </summary>
    public MemberInfo([NotNull] string name, MetadataToken token)
    {
      Name = name;
      Token = token;
    }
  }
}
