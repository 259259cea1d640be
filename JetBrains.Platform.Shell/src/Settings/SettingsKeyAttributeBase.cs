/*
 * Base attribute for settings key types, which are also catalogue parts. Each key needs a parent
 * key type and a non-empty description, and may override its name. ReflectionHelpers works from
 * PartCatalogueType and PartCatalogueAttribute metadata: GetKeyLocalName returns the override or
 * the type name stripped of settings suffixes. GetParentTypeIfNotRoot returns the parent, treating
 * System.Reflection.Missing as the mark of a root key.
 */
#region Using Directives

using System;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.Metadata.Reader.API;
using JetBrains.Reflection;
using JetBrains.Util;

#endregion

namespace JetBrains.Application.Settings
{
  [MeansImplicitUse]
  public class SettingsKeyAttributeBase : PartAttribute
  {
    [NotNull]
    private readonly Type myParent;

    [NotNull]
    private readonly string myDescription;

    [CanBeNull]
    public string KeyNameOverride { get; set; }

    [NotNull]
    public string Description
    {
      get { return myDescription; }
    }

    [NotNull]
    public Type Parent {
      get { return myParent; }
    }

    /// <summary>
    /// Parent cannot be null, so a root key passes typeof(Missing), which GetParentTypeIfNotRoot
    /// turns into null.
    /// </summary>
    public SettingsKeyAttributeBase([NotNull] Type Parent, [NotNull] string Description)
    {
      if (null == Parent)
        throw new ArgumentNullException("Parent");
      if (StringUtil.IsEmpty(Description))
        throw new ArgumentNullException("Description");
      myParent = Parent;
      myDescription = Description;
    }

#region Reflection helpers

    public abstract class ReflectionHelpers
    {
      [NotNull] public static readonly string KeyNameOverridePropertyName = ((Expression<Func<SettingsKeyAttributeBase, object>>) (sk => sk.KeyNameOverride)).GetInstanceMemberName();
      [NotNull] public static readonly string ParentPropertyName = ((Expression<Func<SettingsKeyAttributeBase, object>>) (sk => sk.Parent)).GetInstanceMemberName();
      /// <summary>
      /// Holds "System.Reflection.Missing", the full name compared against to detect a root key.
      /// </summary>
      [NotNull] public static readonly string NoParentKeyTypeFullName = typeof (Missing).FullName;
      [NotNull] public static readonly string[] ClassNameSufficesToIgnoreInKeyName = { "Settings", "Setting", "SettingsKey"};
      [NotNull] public static readonly string DescriptionPropertyName = ((Expression<Func<SettingsKeyAttributeBase, object>>) (sk => sk.Description)).GetInstanceMemberName();

      [NotNull]
      public static string GetKeyLocalName(PartCatalogueType typeWithAttribute, PartCatalogueAttribute attribute)
      {
        // A non-empty override is returned as given once validated, with no suffix trimming.
        var namedOverriden = attribute.TryGetProperty<string>(KeyNameOverridePropertyName);
        if (!namedOverriden.IsEmpty())
        {
          Storage.SettingsStorageHelpers.AssertValidLocalName(namedOverriden);
          return namedOverriden;
        }
        var typeName = typeWithAttribute.LocalName;
        // Each suffix is tried once, in array order, ignoring case. "EditorSettings" loses
        // "Settings" and becomes "Editor"; "EditorSettingsKey" matches only the last suffix and
        // also becomes "Editor". A type named just "Settings" is trimmed to empty, which
        // AssertValidLocalName then checks.
        ClassNameSufficesToIgnoreInKeyName.ForEach(suffix => { typeName = typeName.TrimFromEnd(suffix, StringComparison.OrdinalIgnoreCase); });
        Storage.SettingsStorageHelpers.AssertValidLocalName(typeName);
        return typeName;
      }


      [CanBeNull]
      internal static SettingsSchemaCollector.TypeInWeakAssembly? GetParentTypeIfNotRoot([NotNull] PartCatalogueAttribute attribute)
      {
        if (null == attribute)
          throw new ArgumentNullException("attribute");
        // Uses GetProperty rather than TryGetProperty because every key attribute carries a
        // Parent.
        var parentType = attribute.GetProperty<PartCatalogueType>(ParentPropertyName);
        // Compared by full name because the parent exists here only as catalogue metadata, not as
        // a loaded Type.
        if (parentType.FullName == NoParentKeyTypeFullName)
          return null;
        return new SettingsSchemaCollector.TypeInWeakAssembly(parentType);
      }

      #region Various reflection stuff, mostly for internal use

      protected ReflectionHelpers() {}
      #endregion
    }
#endregion
  }

}
