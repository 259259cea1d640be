/*
 * Declares a set of icon identifiers grouped under one outer class, each nested class standing for
 * one icon inside a single shared XAML resource path. Every nested class carries a
 * CompiledIconClass attribute and a static Id field, and both are built from the same three
 * values: the resource path, an integer and the icon name. Code that needs an icon reads the
 * nested class's Id, or can get the same triple from the attribute on the type. No state is shared
 * beyond that repeated path string, and no call order is needed because each Id is set by its own
 * static field initializer.
 */
namespace JetBrains.UI.Resources
{
  /// <summary>
  /// Acts only as a grouping scope with no fields or logic of its own, so short nested names such
  /// as Options or Updates are reached through the outer name and do not collide with same-named
  /// types elsewhere in the namespace.
  /// </summary>
  public sealed class OptionsThemedIcons
  {
    /// <summary>
    /// Empty constructor; nothing in the group needs an instance of the outer class, because every
    /// Id below is static.
    /// </summary>
    public OptionsThemedIcons()
    {
    }
    /// <summary>
    /// The attribute and the Id field below must carry identical arguments, here the path, 5 and
    /// ConnectionSettings. If only one of them is edited, the type's attribute and its Id would no
    /// longer describe the same icon.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 5, "ConnectionSettings")]
    public sealed class ConnectionSettings : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      /// <summary>
      /// Instances hold no state; the icon is identified by the attribute and the static Id, not by
      /// anything an object of this class carries.
      /// </summary>
      public ConnectionSettings()
      {
      }
      /// <summary>
      /// Declared as IconId but initialized with a CompiledIconId, so it can be passed wherever an
      /// IconId is accepted. As a static field initializer it is assigned no later than its first
      /// read, without a static constructor.
      /// </summary>
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 5, "ConnectionSettings");
    }
    /// <summary>
    /// The integers in this group are all distinct and cover 0 through 21, but they do not follow
    /// class order: CopyBetweenLayers has 9 while the next class, CopySettings, has 21. A duplicate
    /// would give two names the same path and integer.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 9, "CopyBetweenLayers")]
    public sealed class CopyBetweenLayers : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public CopyBetweenLayers()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 9, "CopyBetweenLayers");
    }
    /// <summary>
    /// CopySettings (21) and CopySettingsLarge (19) are separate entries with their own integers;
    /// nothing in the code ties one to the other, so each is reached through its own Id.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 21, "CopySettings")]
    public sealed class CopySettings : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public CopySettings()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 21, "CopySettings");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 19, "CopySettingsLarge")]
    public sealed class CopySettingsLarge : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public CopySettingsLarge()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 19, "CopySettingsLarge");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 10, "EditLayer")]
    public sealed class EditLayer : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public EditLayer()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 10, "EditLayer");
    }
    /// <summary>
    /// EditLayer1 is a separate icon from EditLayer, not an alias: it has integer 3 against
    /// EditLayer's 10, and its name string keeps the trailing 1 exactly as the class name does.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 3, "EditLayer1")]
    public sealed class EditLayer1 : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public EditLayer1()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 3, "EditLayer1");
    }
    /// <summary>
    /// ExportLayer takes integer 0, the lowest in this group; zero appears in the attribute and Id
    /// the same way as any other value.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 0, "ExportLayer")]
    public sealed class ExportLayer : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ExportLayer()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 0, "ExportLayer");
    }
    /// <summary>
    /// ExportLayer2 (6) and ExportLayerLarge (12) are further independent entries beside
    /// ExportLayer (0); the digit or suffix is part of both the class name and the name string
    /// argument.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 6, "ExportLayer2")]
    public sealed class ExportLayer2 : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ExportLayer2()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 6, "ExportLayer2");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 12, "ExportLayerLarge")]
    public sealed class ExportLayerLarge : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ExportLayerLarge()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 12, "ExportLayerLarge");
    }
    /// <summary>
    /// ImportExportLayer (13) and ImportExportLayer3 (7) follow the same pairing, each repeating
    /// path, integer and name in both the attribute and Id.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 13, "ImportExportLayer")]
    public sealed class ImportExportLayer : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ImportExportLayer()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 13, "ImportExportLayer");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 7, "ImportExportLayer3")]
    public sealed class ImportExportLayer3 : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ImportExportLayer3()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 7, "ImportExportLayer3");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 14, "ImportLayer")]
    public sealed class ImportLayer : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ImportLayer()
      {
      }
      /// <summary>
      /// Because Id is static, reading ImportLayer.Id through the outer class needs no instance of
      /// either class.
      /// </summary>
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 14, "ImportLayer");
    }
    /// <summary>
    /// ImportLayer4 uses 20 and ImportLayerLarge uses 4, so neighbouring classes with related names
    /// can sit far apart in their integers.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 20, "ImportLayer4")]
    public sealed class ImportLayer4 : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ImportLayer4()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 20, "ImportLayer4");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 4, "ImportLayerLarge")]
    public sealed class ImportLayerLarge : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ImportLayerLarge()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 4, "ImportLayerLarge");
    }
    /// <summary>
    /// LayerThisComputer (18) and MountLayer (11) keep the same shape: a sealed class deriving from
    /// CompiledIconClass, so no further subclass can add members to an icon type.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 18, "LayerThisComputer")]
    public sealed class LayerThisComputer : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public LayerThisComputer()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 18, "LayerThisComputer");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 11, "MountLayer")]
    public sealed class MountLayer : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public MountLayer()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 11, "MountLayer");
    }
    /// <summary>
    /// This nested class is named Options inside OptionsThemedIcons; from outside it is reached as
    /// OptionsThemedIcons.Options.Id, and inside the outer class the bare name Options refers to
    /// this nested type.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 17, "Options")]
    public sealed class Options : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public Options()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 17, "Options");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 2, "Plugins")]
    public sealed class Plugins : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public Plugins()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 2, "Plugins");
    }
    /// <summary>
    /// ResetLayer (1) and ResetLayerLarge (15) are distinct entries, like the other pairs whose
    /// names differ by a Large suffix.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 1, "ResetLayer")]
    public sealed class ResetLayer : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ResetLayer()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 1, "ResetLayer");
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 15, "ResetLayerLarge")]
    public sealed class ResetLayerLarge : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public ResetLayerLarge()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 15, "ResetLayerLarge");
    }
    /// <summary>
    /// SettingsLayersLarge uses 8; its name string matches the class name character for character,
    /// as every entry here does.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 8, "SettingsLayersLarge")]
    public sealed class SettingsLayersLarge : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public SettingsLayersLarge()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 8, "SettingsLayersLarge");
    }
    /// <summary>
    /// Updates is the last entry; classes are ordered alphabetically by name, while each icon's
    /// integer comes only from its attribute and Id arguments, never from its position in the file.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 16, "Updates")]
    public sealed class Updates : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public Updates()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Options.ThemedIcons/ThemedIcons.Options.Generated.Xaml", 16, "Updates");
    }
  }
}
