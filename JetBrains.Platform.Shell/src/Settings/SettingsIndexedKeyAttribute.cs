/*
 * Attribute for a class, struct or interface that declares an indexed settings key. Beyond the
 * parent and description handled by SettingsKeyAttributeBase, it records the type of the index and
 * an optional serializer for index values. Its nested helpers expose these property names as
 * strings derived from lambdas and pick the index serializer from catalogue metadata, working on
 * PartCatalogueType rather than IMetadataType.
 */
#region Using Directives

using System;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Extension;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Reflection;
using JetBrains.Util;

#endregion

namespace JetBrains.Application.Settings
{
  /// <summary>
  /// With Inherited=false, types derived from a key type do not pick this attribute up through
  /// inherited attribute lookup.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple=false, Inherited=false)]
  [MeansImplicitUse]
  public class SettingsIndexedKeyAttribute : SettingsKeyAttributeBase
  {
    [NotNull]
    private readonly Type myIndexType;

    [NotNull]
    public Type IndexType
    {
      get { return myIndexType; }
    }

    public SettingsStoreSerializerType IndexSerializer { get; set; }

    /// <summary>
    /// Parent and Description are validated by the base constructor before indexType is checked
    /// here.
    /// </summary>
    public SettingsIndexedKeyAttribute([NotNull] Type Parent, [NotNull] string Description, [NotNull] Type indexType) : base(Parent, Description)
    {
      if (null == indexType)
        throw new ArgumentNullException("indexType");
      myIndexType = indexType;
    }

#region Reflection helpers

    public abstract class ReflectionHelpers : SettingsKeyAttributeBase.ReflectionHelpers
    {
      /// <summary>
      /// Holds the string "IndexType".
      /// </summary>
      [NotNull] public static readonly string MappingKeyTypePropertyName = ((Expression<Func<SettingsIndexedKeyAttribute, object>>) (sk => sk.IndexType)).GetInstanceMemberName();
      /// <summary>
      /// The name is read off this attribute's IndexSerializer property.
      /// </summary>
      [NotNull] public static readonly string KeySerializerPropertyName = ((Expression<Func<SettingsIndexedKeyAttribute, object>>) (sk => sk.IndexSerializer)).GetInstanceMemberName();

      /// <summary>
      /// Same rule as for entries: an explicit IndexSerializer wins, else the key type's full name
      /// picks one.
      /// </summary>
      [NotNull]
      public static SettingsStoreSerializerType GuessKeySerializer([NotNull] PartCatalogueAttribute partattribute, [NotNull] PartCatalogueType typeKey)
      {
        if (null == partattribute)
          throw new ArgumentNullException("partattribute");
        if (typeKey == null)
          throw new ArgumentNullException("typeKey");
        // The full name used here is the index key type's, taken from catalogue metadata rather
        // than from a loaded Type.
        return SettingsStorageHelpers.ResolveAutoSerializer(partattribute.TryGetProperty<SettingsStoreSerializerType>(KeySerializerPropertyName), typeKey.FullName);
      }

      #region Various reflection stuff, mostly for internal use

      protected ReflectionHelpers() {}
      #endregion

    }
#endregion
  }
}
