/*
 * Exposes this product's share of the host command line as an IProductCommandLine, or an empty one
 * when no host command line is supplied. With a host command line, the constructor wraps it in a
 * ProductCommandLine and every member delegates to it. Without one, each member returns a neutral
 * value (false, null, empty lists, an empty prefix), so callers never need a null check. The
 * Parameters collection is fixed at construction: it is either taken from the wrapped command line
 * or is a new empty event list tied to the lifetime.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Env.Components
{
  [EnvironmentComponent(Sharing.Product)]
  public class ExtractProductCommandLineFromHostCommandLine : IProductCommandLine
  {
    /// <summary>
    /// Null exactly when no host command line was injected; every member below branches on this.
    /// </summary>
    [CanBeNull] readonly IProductCommandLine myProductCommandLine;
    [NotNull] readonly IListEvents<CommandLineParameter> myParameters;

    
    public ExtractProductCommandLineFromHostCommandLine([NotNull]Lifetime lifetime, [Optional, CanBeNull] IHostCommandLine hostCommandLine, [NotNull]IApplicationDescriptor descriptor, [NotNull]JetEnvironment environment)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (environment == null) throw new ArgumentNullException("environment");
      if (descriptor == null) throw new ArgumentNullException("descriptor");

      if (hostCommandLine != null)
      {
        // The last argument is true only when the environment has a default product and this
        // descriptor is the first item of the environment's Products collection.
        myProductCommandLine = new ProductCommandLine(lifetime, hostCommandLine, descriptor.ProductName, environment.HasDefaultProduct && environment.Products.FirstOrDefault() == descriptor);
      }

      // Built once so Parameters returns the same collection on every read, even in the empty
      // case.
      myParameters = myProductCommandLine == null ? new ListEvents<CommandLineParameter>(lifetime, "EmptyCommandLineParameters", new CommandLineParameter[0], false) : myProductCommandLine.Parameters;
    }

    #region ProductCommandLine realisation
    bool ICommandLine.IsKeyDefined(string key, bool isCaseSensitive)
    {
      return myProductCommandLine != null && myProductCommandLine.IsKeyDefined(key, isCaseSensitive);
    }

    string ICommandLine.TryGetKeyValue(string key, bool isCaseSensitive)
    {
      return myProductCommandLine != null ? myProductCommandLine.TryGetKeyValue(key, isCaseSensitive) : null;
    }

    IList<string> ICommandLine.GetKeyValues(string key, bool isCaseSensitive)
    {
      return myProductCommandLine == null ? EmptyArray<string>.Instance : myProductCommandLine.GetKeyValues(key, isCaseSensitive);
    }

    IList<string> ICommandLine.Keys
    {
      get
      {
        return myProductCommandLine == null ? EmptyArray<string>.Instance : myProductCommandLine.Keys;
      }
    }

    IList<string> ICommandLine.NonKeyedParameters
    {
      get
      {
        return myProductCommandLine == null ? EmptyArray<string>.Instance : myProductCommandLine.NonKeyedParameters;
      }
    }

    string IProductCommandLine.KeyPrefix
    {
      get
      {
        return myProductCommandLine == null ? "" : myProductCommandLine.KeyPrefix;
      }
    }

    /// <summary>
    /// With no command line, keys need no prefix: the prefix is empty and reported as optional.
    /// This matches MakeFullCommandLineKeyName returning the short name unchanged.
    /// </summary>
    bool IProductCommandLine.IsKeyPrefixOptional
    {
      get
      {
        return myProductCommandLine == null || myProductCommandLine.IsKeyPrefixOptional;
      }
    }

    string IProductCommandLine.MakeFullCommandLineKeyName(string sShortKeyName)
    {
      return myProductCommandLine == null ? sShortKeyName : myProductCommandLine.MakeFullCommandLineKeyName(sShortKeyName);
    }

    IListEvents<CommandLineParameter> ICommandLine.Parameters
    {
      get
      {
        return myParameters;
      }
    }
    #endregion
  }
}
