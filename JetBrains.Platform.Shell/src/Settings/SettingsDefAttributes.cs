/*
 * Attributes that mark a field or property as a settings entry. Each carries a required
 * description, an optional entry-name override and a value serializer, plus a default value for
 * plain entries or a key serializer for indexed ones. Each attribute nests a ReflectionHelpers
 * class whose static members read these settings back. Property names are taken from lambda
 * expressions rather than written as literals, and the Guess* methods pass the serializer set on
 * the attribute, together with a type's full name, to
 * SettingsStorageHelpers.ResolveAutoSerializer. GetDefaultValueFromRuntimeType instead reads the
 * attribute off a live member through reflection and coerces its default to the member's type.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings.Storage;
using JetBrains.Extension;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Reflection;
using JetBrains.Util;

#endregion

namespace JetBrains.Application.Settings
{
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple=false)]
  [MeansImplicitUse]
  public class SettingsEntryAttribute : SettingsEntryAttributeBase
  {
    /// <summary>
    /// DefaultValue may be null. The description is checked by the base constructor, which runs
    /// before this body.
    /// </summary>
    public SettingsEntryAttribute([CanBeNull] object DefaultValue, [NotNull] string Description) : base(Description)
    {
      this.DefaultValue = DefaultValue;
    }

    [CanBeNull]
    public object DefaultValue { get; set; }

#region Reflection helpers

    public abstract class ReflectionHelpers : SettingsEntryAttributeBase.ReflectionHelpers
    {

      [NotNull]
      public static readonly string DefaultValuePropertyName = ((Expression<Func<SettingsEntryAttribute, object>>) (sk => sk.DefaultValue)).GetInstanceMemberName();

      /// <summary>
      /// Resolves the member named by the lambda, reads its own SettingsEntryAttribute (inherit is
      /// false), and coerces the stored default to TEntryMemberType.
      /// </summary>
      public static TEntryMemberType GetDefaultValueFromRuntimeType<TKeyClass, TEntryMemberType>([NotNull] Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression, [NotNull] ILogger logger)
      {
        if (lambdaexpression == null)
          throw new ArgumentNullException("lambdaexpression");
        var nseentrymembermemberinfo = lambdaexpression.GetInstanceMember<TKeyClass, TEntryMemberType>();
        var nseattributeent = nseentrymembermemberinfo.GetCustomAttribute<SettingsEntryAttribute>(false);
        // Debug.Assert has no effect in release builds, so a member without the attribute reaches
        // the next statement with null and throws NullReferenceException there.
        Debug.Assert(null != nseattributeent);

        var resdefvalobj = Storage.SettingsStorageHelpers.CoerceEntryDefaultValueToRuntimeType(nseattributeent.DefaultValue, typeof (TEntryMemberType), logger);
        // If the coerced object is not a TEntryMemberType the cast throws InvalidCastException. If
        // it is null and TEntryMemberType is a value type, the unboxing throws
        // NullReferenceException.
        return (TEntryMemberType) resdefvalobj;
      }
      #region Various reflection stuff, mostly for internal use

      /// <summary>
      /// The protected constructor on an abstract class means only derived helper classes can
      /// extend it; all useful members are static.
      /// </summary>
      protected ReflectionHelpers() {}
      #endregion
    }

#endregion
  }


  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple=false)]
  [MeansImplicitUse]
  public class SettingsIndexedEntryAttribute : SettingsEntryAttributeBase
  {
    public SettingsIndexedEntryAttribute([NotNull] string Description) : base(Description)
    {
    }

    /// <summary>
    /// When left unset, this holds the enum's default value.
    /// </summary>
    public SettingsStoreSerializerType KeySerializer { get; set; }

#region Reflection helpers

    public abstract class ReflectionHelpers : SettingsEntryAttributeBase.ReflectionHelpers
    {
      [NotNull]
      public static readonly string KeySerializerPropertyName = ((Expression<Func<SettingsIndexedEntryAttribute, object>>) (sk => sk.KeySerializer)).GetInstanceMemberName();

      public static SettingsStoreSerializerType GuessKeySerializer([NotNull] PartCatalogueAttribute partattribute, [NotNull] IMetadataType typeKey)
      {
        if (null == partattribute)
          throw new ArgumentNullException("partattribute");
        if (null == typeKey)
          throw new ArgumentNullException("typeKey");
        // The serializer set on the attribute, if any, and the key type's full name together
        // decide the key serializer.
        return SettingsStorageHelpers.ResolveAutoSerializer(partattribute.TryGetProperty<SettingsStoreSerializerType>(KeySerializerPropertyName), typeKey.FullName);
      }
      #region Various reflection stuff, mostly for internal use
      
      protected ReflectionHelpers()
      {
      }
      #endregion
    }

#endregion
  }


  public abstract class SettingsEntryAttributeBase : Attribute
  {
    [NotNull] private readonly string myDescription;

    [CanBeNull]
    public string EntryNameOverride { get; set; }

    [NotNull]
    public string Description
    {
      get { return myDescription; }
    }

    public SettingsStoreSerializerType ValueSerializer { get; set; }

    protected SettingsEntryAttributeBase([NotNull] string Description)
    {
      // A description that StringUtil.IsEmpty treats as empty is rejected with
      // ArgumentNullException, even when it is a non-null empty string.
      if (StringUtil.IsEmpty(Description))
        throw new ArgumentNullException("Description");
      myDescription = Description;
    }

#region Reflection helpers

    public abstract class ReflectionHelpers
    {
      [NotNull] public static readonly string EntryNameOverridePropertyName = ((Expression<Func<SettingsEntryAttributeBase, object>>) (sk => sk.EntryNameOverride)).GetInstanceMemberName();
      [NotNull] public static readonly string DescriptionPropertyName = ((Expression<Func<SettingsEntryAttributeBase, object>>) (sk => sk.Description)).GetInstanceMemberName();
      [NotNull] public static readonly string ValueSerializerPropertyName = ((Expression<Func<SettingsEntryAttributeBase, object>>) (sk => sk.ValueSerializer)).GetInstanceMemberName();

      /// <summary>
      /// Keys the primitive-type map by Type.FullName, so types known only from metadata (for
      /// example "System.Int32") can be looked up by name. ToDictionary would throw at type
      /// initialization if two types shared a full name.
      /// </summary>
      [NotNull]
      public static readonly Dictionary<string, SettingsStorageHelpers.StorageValueTypeId> myMapPrimitiveTypeNamesToStorageTypesWithCoersion =
        SettingsStorageHelpers.MapPrimitiveTypesToStorageTypesWithCoersion.ToDictionary<KeyValuePair<Type, SettingsStorageHelpers.StorageValueTypeId>, string, SettingsStorageHelpers.StorageValueTypeId>(pair => pair.Key.FullName, pair => pair.Value);

      /// <summary>
      /// Uses EntryNameOverride when it is non-empty and otherwise the member name; either result
      /// must pass AssertValidLocalName. For example, member "TabSize" with override "Tabs" yields
      /// "Tabs", and without an override yields "TabSize". The attribute argument is not
      /// null-checked.
      /// </summary>
      [NotNull]
      public static string GetEntryLocalName(string membername, [NotNull] PartCatalogueAttribute attribute)
      {
        // If there is an override for the local name - use it
        var localname = attribute.TryGetProperty<string>(EntryNameOverridePropertyName);
        var resultname = localname.IsEmpty() ? (string) membername : localname;
        Storage.SettingsStorageHelpers.AssertValidLocalName(resultname);
        return resultname;
      }

      [NotNull]
      public static SettingsStoreSerializerType GuessValueSerializer([NotNull] PartCatalogueAttribute partattribute, [NotNull] IMetadataType membertype)
      {
        if (null == partattribute)
          throw new ArgumentNullException("partattribute");
        if (null == membertype)
          throw new ArgumentNullException("membertype");
        // Mirrors GuessKeySerializer, but reads ValueSerializer and uses the member's type instead
        // of the key type.
        return SettingsStorageHelpers.ResolveAutoSerializer(partattribute.TryGetProperty<SettingsStoreSerializerType>(ValueSerializerPropertyName), membertype.FullName);
      }

      #region Various reflection stuff, mostly for internal use

      protected ReflectionHelpers() {}
      #endregion
    }

#endregion
  }

}
