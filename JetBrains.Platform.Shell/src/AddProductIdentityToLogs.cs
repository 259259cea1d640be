/*
 * Builds a one-line description of the running product and writes it to the log when the
 * component's lifetime starts and again when it ends. The description holds the product name,
 * version, build time, an optional sorted configuration list, and any text added by an extension
 * callback stored in the descriptor's property bag. The static formatter can also be called on its
 * own. When no descriptor is given, it falls back to the compile-time product name and to data
 * from the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Annotations;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application
{
  /// <summary>
  /// Reports product name and version to logs.
  /// </summary>
  [ShellComponent]
  public sealed class AddProductIdentityToLogs
  {
    /// <summary>
    /// Key for an optional callback in the descriptor's bag; the callback receives the finished
    /// builder and may append extra text after all standard fields.
    /// </summary>
    public static readonly PropertyId<Action<StringBuilder>> PropExtendBuildDescription =
      new PropertyId<Action<StringBuilder>>("ExtendBuildDescription");

    public AddProductIdentityToLogs(
      Lifetime lifetime, IApplicationDescriptor applicationDescriptor, ProductConfigurations productConfigurations)
    {
      Action after = () => Logger.LogMessage(LoggingLevel.NORMAL,
                                             FormatBuildDescription(applicationDescriptor,
                                                                    productConfigurations.Configurations));

      // Using the same action as both the opening and the closing bracket makes the identity line
      // appear once at startup and once at shutdown.
      lifetime.AddBracket(after, after);
    }

    public static string FormatBuildDescription(
      [CanBeNull] IApplicationDescriptor descriptor,
      [CanBeNull] IEnumerable<AssemblyConfiguration> assemblyconfigurations)
    {
      var result = new StringBuilder();
      result.Append(descriptor != null ? descriptor.ProductFullName : Application.Defines.ProductName);
      result.Append(" Version=");
      // Without a descriptor, the version comes from the executing assembly's name.
      result.Append(descriptor != null ? descriptor.ProductVersion : Assembly.GetExecutingAssembly().GetName().Version);
      result.Append(", Built=");
      if (descriptor != null)
      {
        result.Append(descriptor.BuiltOn.ToString("s"));
      }
      else
      {
        DateTime? builton = null;
        // The fallback build time is the UTC modification time of the executing assembly's file.
        // Logger.Catch keeps any failure from escaping, which leaves builton null so the Built
        // field is simply left empty.
        Logger.Catch(() => builton = new FileSystemPath(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath).FileModificationTimeUtc);
        if (builton != null)
          result.Append(builton.Value.ToString("s"));
        // if we failed to get it, we intentionally do not fail completely -- let's still produce at least something
      }

      if (assemblyconfigurations != null)
      {
        // when configuration is not known, skip parameter
        result.Append(", Configuration=");
        // Values are sorted before joining, so configurations Release and Debug always render as
        // "Debug Release", then pass through QuoteIfNeeded.
        result.Append(StringUtil.QuoteIfNeeded(assemblyconfigurations.Select(conf => conf.Value).OrderBy().AggregateString(" ")));
      }

      // The extension runs last, so it sees every standard field already written.
      if (descriptor != null && descriptor.Bag.Contains(PropExtendBuildDescription))
        descriptor.Bag.Get(PropExtendBuildDescription)(result);

      return result.ToString();
    }
  }
}
