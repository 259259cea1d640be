using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Application
{
  /// <summary>
  /// A parsed command line: keyed switches with their values, and the parameters without a key.
  /// </summary>
  public interface ICommandLine
  {
    [NotNull] IList<string> Keys { get; }
    [NotNull] IList<string> NonKeyedParameters { get; }
    [NotNull] IListEvents<CommandLineParameter> Parameters { get; }

    bool IsKeyDefined([NotNull] string key, bool isCaseSensitive = false);
    [CanBeNull] string TryGetKeyValue([NotNull] string key, bool isCaseSensitive = false);
    [NotNull] IList<string> GetKeyValues([NotNull] string key, bool isCaseSensitive = false);
  }

  /// <summary>
  /// The command line the host process was started with, holding the switches of every product.
  /// </summary>
  public interface IHostCommandLine : ICommandLine
  {
    [NotNull] string MakeFullCommandLineKeyName([NotNull] string sKeyWithProductDecoration);
  }

  /// <summary>
  /// The part of the host command line that belongs to one product: keys with the product's
  /// prefix, given without it.
  /// </summary>
  public interface IProductCommandLine : ICommandLine
  {
    [NotNull] string KeyPrefix { get; }
    bool IsKeyPrefixOptional { get; }
    [NotNull] string MakeFullCommandLineKeyName([NotNull] string sShortKeyName);
  }
}
