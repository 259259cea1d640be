/*
 * Helpers that read the declarative-security rows attached to an owner token, either as row
 * objects or as attribute type names.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  internal class SecurityUtil
  {
    /// <summary>
    /// Builds one MetadataSecurityRow per token in the owner's range, in range order. An owner with
    /// no rows gets the shared empty array.
    /// </summary>
    public static IMetadataSecurityRow[] ConstructRowsFromOwner(IMetadataAssembly assembly, MetadataToken owner)
    {
      MetadataTokenRange range = assembly.MetadataAccess.GetDeclSecurity(owner);
      if (range.Length <= 0)
        return EmptyArray<IMetadataSecurityRow>.Instance;
      var result = new IMetadataSecurityRow[range.Length];
      int zIndex = 0;
      foreach (MetadataToken token in range)
      {
        result[zIndex++] = new MetadataSecurityRow(token, assembly);
      }
      return result;
    }

    /// <summary>
    /// Collects the security attribute type names from every row of the entity and strips the
    /// assembly part after the first comma. For example, "Ns.Attr, Asm" becomes "Ns.Attr". A name
    /// that starts with a comma is kept whole because index must be above 0.
    /// </summary>
    public static string[] GetSecurityAttributesTypeNames([NotNull] IMetadataEntity entity)
    {
      var mAssembly = entity.Assembly;

      if (mAssembly == null)
        return EmptyArray<string>.Instance;

      var mAccess = mAssembly.MetadataAccess;

      MetadataTokenRange range = mAccess.GetDeclSecurity(entity.Token);
      if (range.Length <= 0)
        return EmptyArray<string>.Instance;

      var list = new List<string>();
      foreach (MetadataToken token in range)
      {
        // An exception while reading one row skips the rest of that row's names. Names already
        // added stay, and the other rows are still read.
        try
        {
          foreach (var name in mAccess.GetDeclSecurityTypeNames(token))
          {
            var index = name.IndexOf(',');
            list.Add(index > 0 ? name.Substring(0, index) : name);
          }
        } catch {}
      }
      return list.ToArray();
    }
  }
}
