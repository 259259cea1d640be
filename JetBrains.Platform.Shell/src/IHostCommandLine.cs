/*
 * Gives each product its own view of the shared host command line, in which product-specific
 * switches carry a "Prefix." in their key. ProductCommandLine takes keys without dots from callers
 * and adds the product prefix before asking the host. When the prefix is optional it also accepts
 * the bare, undotted key. Its Parameters list is filled from parameters the host adds, keeping
 * those with this product's prefix or, when the prefix is optional, those with no dot at all.
 * IsKeyDefinedInAnyProduct checks a key whatever product prefix it carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application
{
  /// <summary>
  /// One command-line entry; either part may be null, and a null key is treated as empty when
  /// filtering by product.
  /// </summary>
  public struct CommandLineParameter
  {
    [CanBeNull] public readonly string Key;
    [CanBeNull] public readonly string Value;

    public CommandLineParameter([CanBeNull] string key, [CanBeNull] string value)
    {
      Key = key;
      Value = value;
    }
  }


  public static class IHostCommandLineEx
  {
    /// <summary>
    /// Only the text after the last dot of each host key is compared. With key "Foo", the keys
    /// "A.Foo", "A.B.Foo" and "Foo" all match, but "Foo.Bar" does not. The comparison uses the
    /// invariant culture and ignores case unless told otherwise.
    /// </summary>
    public static bool IsKeyDefinedInAnyProduct(this IHostCommandLine thіs, [NotNull] string key, bool isCaseSensitive = false)
    {
      // Product prefix can be ReSharper or ReSharper.Platform etc. Both should be handled.
      Func<string, string> replaceProductPrefix =
        s =>
          {
            var dotPos = s.LastIndexOf('.');
            if (dotPos >= 0)
            {
              s = s.Substring(dotPos + 1);
            }
            return s;
          };

      var stringComparison = isCaseSensitive
                        ? StringComparison.InvariantCulture
                        : StringComparison.InvariantCultureIgnoreCase;  

      return thіs.Keys.Select(replaceProductPrefix).Where(s => string.Equals(s, key, stringComparison)).Any();
    }
  }


  public class ProductCommandLine : IProductCommandLine
  {
    private readonly IHostCommandLine myCommandLineHost;
    private readonly string myProductPrefix;
    private readonly bool myIsKeyPrefixOptional;
    /// <summary>
    /// Receives only the host parameters that pass the prefix filter in the constructor.
    /// </summary>
    private IListEvents<CommandLineParameter> myParameters;

    public ProductCommandLine(Lifetime lifetime, [NotNull] IHostCommandLine cmdlHost,
                              [NotNull] string sProductPrefix, bool isKeyPrefixOptional)
    {
      if (cmdlHost == null) throw new ArgumentNullException("cmdlHost");
      if (sProductPrefix.IsEmpty()) throw new ArgumentNullException("sProductPrefix");

      myCommandLineHost = cmdlHost;
      myProductPrefix = sProductPrefix;
      myIsKeyPrefixOptional = isKeyPrefixOptional;
      myParameters = new ListEvents<CommandLineParameter>(lifetime, "ProductCommandLineParameters", new List<CommandLineParameter>(), false);
      cmdlHost.Parameters.AddRemove.Advise_Add(
        lifetime,
        args =>
          {
            var key = args.Value.Key ?? "";
            // With prefix "R", key "R.Foo" is kept, "Foo" is kept only when the prefix is
            // optional, and "S.Foo" is dropped. This test uses the default StartsWith, which is
            // case-sensitive.
            if (key.StartsWith(sProductPrefix + "."))
            {
              myParameters.Add(args.Value);
            }
            else if (isKeyPrefixOptional && !key.Contains("."))
            {
              myParameters.Add(args.Value);
            }
          });
    }

    #region Implementation of ICommandLine

    /// <summary>
    /// With an optional prefix the bare key is tried first and then the prefixed one; otherwise
    /// only "Prefix.key" counts.
    /// </summary>
    bool ICommandLine.IsKeyDefined(string key, bool isCaseSensitive)
    {
      AssertValidKey(key);
      if (myIsKeyPrefixOptional)
      {
        if (((ICommandLine) myCommandLineHost).IsKeyDefined(key, isCaseSensitive))
          return true;
      }
      
      return ((ICommandLine) myCommandLineHost).IsKeyDefined(PrefixKey(key), isCaseSensitive);
    }
 
    /// <summary>
    /// When the prefix is optional, a bare-key value wins; a null falls through to the prefixed
    /// lookup.
    /// </summary>
    string ICommandLine.TryGetKeyValue(string key, bool isCaseSensitive)
    {
      AssertValidKey(key);
      if (myIsKeyPrefixOptional)
      {
        var value = ((ICommandLine) myCommandLineHost).TryGetKeyValue(key, isCaseSensitive);
        if (value != null)
          return value;
      }
      return ((ICommandLine) myCommandLineHost).TryGetKeyValue(PrefixKey(key), isCaseSensitive);
    }

    /// <summary>
    /// When the prefix is optional, the values for both forms are joined into a new array, bare
    /// ones first. Otherwise the host's list for the prefixed key is returned as is.
    /// </summary>
    IList<string> ICommandLine.GetKeyValues(string key, bool isCaseSensitive = false)
    {
      AssertValidKey(key);
      if (!myIsKeyPrefixOptional)
        return ((ICommandLine) myCommandLineHost).GetKeyValues(PrefixKey(key), isCaseSensitive);

      var result = new List<string>();
      result.AddRange(((ICommandLine) myCommandLineHost).GetKeyValues(key, isCaseSensitive));
      result.AddRange(((ICommandLine) myCommandLineHost).GetKeyValues(PrefixKey(key), isCaseSensitive));
      return result.ToArray();
    }

    /// <summary>
    /// Lists keys as this product sees them: prefixed host keys with the prefix stripped (matched
    /// ignoring case), plus undotted keys when the prefix is optional, with duplicates then
    /// removed. With prefix "R" and host keys "R.a", "b" and "S.c", the result is "a", "b" when the
    /// prefix is optional, or else just "a".
    /// </summary>
    IList<string> ICommandLine.Keys
    {
      get
      {
        var sPrefixWithDot = myProductPrefix + ".";
        var productKeys = myCommandLineHost.Keys.Where(key => key.StartsWith(sPrefixWithDot, StringComparison.InvariantCultureIgnoreCase))
                                   .Select(key => key.Substring(sPrefixWithDot.Length));
        if (myIsKeyPrefixOptional)
        {
          productKeys = productKeys.Concat(myCommandLineHost.Keys.Where(key => !key.Contains("."))).Distinct();
        }
        return productKeys.ToArray();
      }
    }

    IList<string> ICommandLine.NonKeyedParameters
    {
      get { return myCommandLineHost.NonKeyedParameters; }
    }

    #endregion

    #region Implementation of IProductCommandLine

    string IProductCommandLine.KeyPrefix
    {
      get { return myProductPrefix; }
    }

    bool IProductCommandLine.IsKeyPrefixOptional
    {
      get { return myIsKeyPrefixOptional; }
    }

    /// <summary>
    /// When the prefix is optional the short name comes back unchanged, because the bare form is
    /// accepted on its own.
    /// </summary>
    string IProductCommandLine.MakeFullCommandLineKeyName([NotNull] string sShortKeyName)
    {
      if (sShortKeyName == null) throw new ArgumentNullException("sShortKeyName");
      
      if (myIsKeyPrefixOptional)
        return sShortKeyName;

      return myProductPrefix + "." + sShortKeyName;
    }

    /// <summary>
    /// Every lookup calls this first, so any key that reaches the host or PrefixKey is non-null,
    /// non-empty and has no dot.
    /// </summary>
    private static void AssertValidKey([NotNull] string key)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      if (key.IsEmpty())
        throw new ArgumentOutOfRangeException("key", key, "A product command line key must not be empty. Get non-keyed parameters from a separate property.");
      if (key.Contains("."))
        throw new ArgumentOutOfRangeException("key", key, "A product command line key cannot contain dots, because it's how product ownership is identified in the key name.");
    }

    private string PrefixKey(string key)
    {
      AssertValidKey(key);
      return myProductPrefix + "." + key;
    }

    IListEvents<CommandLineParameter> ICommandLine.Parameters
    {
      get { return myParameters; }
    }

    #endregion
  }
}
