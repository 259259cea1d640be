/*
 * Holds a set of icon identifiers, one nested sealed class per icon, each pointing into the same
 * compiled XAML resource by path, a number and its own name. Every nested class carries a
 * CompiledIconClass attribute and, in a static constructor, builds a CompiledIconId from the same
 * three values and stores it in its public static Id field. Code reads an icon through that field,
 * as in IdeThemedIcons.Export.Id; the first such read runs the static constructor, so the field is
 * set before it is seen.
 */
namespace JetBrains.IDE.Resources
{
  public sealed class IdeThemedIcons
  {
    /// <summary>
    /// The outer constructor does nothing; the class only groups the nested icon classes, whose Id
    /// fields are static and need no instance.
    /// </summary>
    public IdeThemedIcons()
    {
    }

    /// <summary>
    /// Export is tied to number 9; the attribute above the class and the static constructor inside
    /// it carry the same path, number and name, as in every class here.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 9, "Export")]
    public sealed class Export : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static Export()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 9, "Export");
      }
      /// <summary>
      /// The empty public constructor allows instances; creating one also runs the static
      /// constructor first, so Id is set either way.
      /// </summary>
      public Export() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// ExportHtml is a separate icon from Export despite the shared prefix: number 1 and its own
    /// name give it its own Id.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 1, "ExportHtml")]
    public sealed class ExportHtml : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static ExportHtml()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 1, "ExportHtml");
      }
      public ExportHtml() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 8, "ExportText")]
    public sealed class ExportText : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      /// <summary>
      /// Runs once, before the first use of ExportText, and builds its id from number 8 and the
      /// name ExportText.
      /// </summary>
      static ExportText()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 8, "ExportText");
      }
      public ExportText() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 11, "ExportXml")]
    public sealed class ExportXml : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static ExportXml()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 11, "ExportXml");
      }
      public ExportXml() { }
      /// <summary>
      /// Public and static, so callers read ExportXml.Id without creating an instance; the value
      /// comes from number 11 in the static constructor.
      /// </summary>
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// HtmlDocument uses number 15; TextDocument and XmlDocument below follow the same pattern with
    /// only the number and name changed.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 15, "HtmlDocument")]
    public sealed class HtmlDocument : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static HtmlDocument()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 15, "HtmlDocument");
      }
      public HtmlDocument() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// The class name and both name strings use the same spelling, MergeOccurences, with number 2.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 2, "MergeOccurences")]
    public sealed class MergeOccurences : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static MergeOccurences()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 2, "MergeOccurences");
      }
      public MergeOccurences() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// PreviewToggle is number 3; as in every nested class, the name string passed to
    /// CompiledIconId equals the class name.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 3, "PreviewToggle")]
    public sealed class PreviewToggle : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static PreviewToggle()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 3, "PreviewToggle");
      }
      public PreviewToggle() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// SearchResults (16) and SearchResultsWindow (7) are distinct icons with distinct numbers, so
    /// each has its own Id even though one name extends the other.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 16, "SearchResults")]
    public sealed class SearchResults : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static SearchResults()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 16, "SearchResults");
      }
      public SearchResults() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 7, "SearchResultsWindow")]
    public sealed class SearchResultsWindow : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static SearchResultsWindow()
      {
        // Assigns a CompiledIconId to a field declared as IconId, so callers see only the IconId
        // type.
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 7, "SearchResultsWindow");
      }
      public SearchResultsWindow() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// TextDocument uses number 4 in the same XAML resource path shared by all classes in this
    /// file.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 4, "TextDocument")]
    public sealed class TextDocument : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static TextDocument()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 4, "TextDocument");
      }
      public TextDocument() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// Tools carries number 20, the highest here; across the 21 nested classes the numbers run from
    /// 0 to 20 with each used once, while the classes are ordered by name.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 20, "Tools")]
    public sealed class Tools : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static Tools()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 20, "Tools");
      }
      public Tools() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// UsageAll (14) opens the group of nine Usage classes, which differ only in their number and
    /// name.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 14, "UsageAll")]
    public sealed class UsageAll : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static UsageAll()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 14, "UsageAll");
      }
      public UsageAll() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// UsageAttribute is number 5; like every icon class here it is sealed, so no type derives from
    /// it.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 5, "UsageAttribute")]
    public sealed class UsageAttribute : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static UsageAttribute()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 5, "UsageAttribute");
      }
      public UsageAttribute() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// UsageDocumentation uses number 19 and the matching name string in both places.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 19, "UsageDocumentation")]
    public sealed class UsageDocumentation : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static UsageDocumentation()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 19, "UsageDocumentation");
      }
      public UsageDocumentation() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 10, "UsageInvocation")]
    public sealed class UsageInvocation : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      /// <summary>
      /// The static constructor is the only code in this class that writes Id; here it uses number
      /// 10.
      /// </summary>
      static UsageInvocation()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 10, "UsageInvocation");
      }
      public UsageInvocation() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// UsageOther is number 13; like the others it declares no field besides Id.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 13, "UsageOther")]
    public sealed class UsageOther : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static UsageOther()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 13, "UsageOther");
      }
      public UsageOther() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// UsageRead (12), UsageWrite (18) and UsageReadWrite (6) are three separate icons, each with
    /// its own number and Id.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 12, "UsageRead")]
    public sealed class UsageRead : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static UsageRead()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 12, "UsageRead");
      }
      public UsageRead() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 6, "UsageReadWrite")]
    public sealed class UsageReadWrite : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static UsageReadWrite()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 6, "UsageReadWrite");
      }
      /// <summary>
      /// Empty like the other instance constructors; the class holds no instance state.
      /// </summary>
      public UsageReadWrite() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// UsageString uses number 0, the lowest in this file, with the same path and name in the
    /// attribute and the static constructor.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 0, "UsageString")]
    public sealed class UsageString : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static UsageString()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 0, "UsageString");
      }
      public UsageString() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// UsageWrite is number 18; its Id, like every other, is set the first time the class is used.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 18, "UsageWrite")]
    public sealed class UsageWrite : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static UsageWrite()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 18, "UsageWrite");
      }
      public UsageWrite() { }
      public static global::JetBrains.UI.Icons.IconId Id;
    }

    /// <summary>
    /// XmlDocument, number 17, is the last class in name order and completes the set of 21 icon
    /// ids.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 17, "XmlDocument")]
    public sealed class XmlDocument : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      static XmlDocument()
      {
        Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.IDE;component/resources/IdeThemedIcons/ThemedIcons.Ide.Generated.Xaml", 17, "XmlDocument");
      }
      public XmlDocument() { }
      /// <summary>
      /// Read as IdeThemedIcons.XmlDocument.Id; that read triggers the static constructor if it has
      /// not run yet.
      /// </summary>
      public static global::JetBrains.UI.Icons.IconId Id;
    }
  }
}
