/*
 * Defines project file types, each identified by a Name, a display name and the extensions it
 * claims, along with a shell component that indexes extensions to types. Every concrete type
 * builds its single static Instance through a private constructor and exposes protected
 * constructors so subclasses can pass their own name and extensions. Types are tagged by Name
 * through ProjectFileTypeDefinition. The mapping component subscribes to the registered file types
 * and fills two lookup maps tied to each type's lifetime.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// The equality annotation marks == on this type for the analysis tooling. No Equals override is
  /// declared here, so the maps below key types by reference.
  /// </summary>
  [Serializable]
  [CannotApplyEqualityOperator]
  public abstract class ProjectFileType
  {
    /// <summary>
    /// The name doubles as the display name, and the type claims no extensions.
    /// </summary>
    protected ProjectFileType([NotNull] string name) : this(name, name) {}

    protected ProjectFileType([NotNull] string name, [NotNull] string presentableName)
      : this(name, presentableName, EmptyList<string>.InstanceList) {}

    /// <summary>
    /// Empty names are rejected too, but they are reported with ArgumentNullException just like
    /// null.
    /// </summary>
    protected ProjectFileType([NotNull] string name, [NotNull] string presentableName, [NotNull] IEnumerable<string> extensions)
    {
      if (extensions == null) throw new ArgumentNullException("extensions");
      if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
      if (string.IsNullOrEmpty(presentableName)) throw new ArgumentNullException("presentableName");

      Name = name;
      PresentableName = presentableName;
      Extensions = extensions;
    }

    public string Name { get; private set; }
    public string PresentableName { get; private set; }
    public IEnumerable<string> Extensions { get; private set; }

    public override string ToString()
    {
      // For example, the C# type prints as "ProjectFileType:CSHARP".
      return "ProjectFileType:" + Name;
    }
  }

  [ProjectFileTypeDefinition(Name)]
  public class KnownProjectFileType : ProjectFileType
  {
    /// <summary>
    /// Each subclass hides Name with a constant. Inside these classes, Name in the attribute and
    /// constructors means the constant, while the instance property still returns what was passed
    /// to the base.
    /// </summary>
    public new const string Name = "ANY";
    /// <summary>
    /// Each subclass hides Instance with its own, so KnownProjectFileType.Instance is the "ANY"
    /// type and has no extensions.
    /// </summary>
    public static readonly KnownProjectFileType Instance = new KnownProjectFileType();

    private KnownProjectFileType() : base(Name) {}

    protected KnownProjectFileType([NotNull] string name) : base(name) {}
    protected KnownProjectFileType([NotNull] string name, [NotNull] string presentableName) : base(name, presentableName) {}

    protected KnownProjectFileType([NotNull] string name, [NotNull] string presentableName,
      [NotNull] IEnumerable<string> extensions) : base(name, presentableName, extensions) {}
  }

  [ProjectFileTypeDefinition(Name)]
  public class XmlProjectFileType : KnownProjectFileType
  {
    public new const string Name = "XML";
    public const string XML_EXTENSION = ".xml";
    public new static readonly XmlProjectFileType Instance = new XmlProjectFileType();

    /// <summary>
    /// XML claims three extensions. Subclasses pass their own lists, so they do not inherit these.
    /// </summary>
    private XmlProjectFileType() : base(Name, "XML", new[] { XML_EXTENSION, ".dbml", ".discomap" }) {}

    protected XmlProjectFileType(string name) : base(name) {}
    protected XmlProjectFileType(string name, string presentableName) : base(name, presentableName) {}
    protected XmlProjectFileType(string name, string presentableName, IEnumerable<string> extensions) : base(name, presentableName, extensions) {}
  }

  [ProjectFileTypeDefinition(Name)]
  public class AppxManifestProjectFileType : XmlProjectFileType
  {
    public new const string Name = "AppxManifest";
    public const string APPX_MANIFEST_EXTENSION = ".appxmanifest";
    public new static readonly AppxManifestProjectFileType Instance = new AppxManifestProjectFileType();

    /// <summary>
    /// Derives from XML but claims only .appxmanifest, so an .xml lookup does not return it.
    /// </summary>
    private AppxManifestProjectFileType() : base(Name, "AppxManifest", new[] { APPX_MANIFEST_EXTENSION }) { }

    protected AppxManifestProjectFileType(string name) : base(name) { }
    protected AppxManifestProjectFileType(string name, string presentableName) : base(name, presentableName) { }
  }

  [ProjectFileTypeDefinition(Name)]
  public class HtmlProjectFileType : KnownProjectFileType
  {
    public new const string Name = "HTML";
    public const string HTML_EXTENSION = ".html";
    public const string HTM_EXTENSION = ".htm";
    public new static readonly HtmlProjectFileType Instance = new HtmlProjectFileType();

    /// <summary>
    /// The display name is "Html", unlike the upper-case Name "HTML".
    /// </summary>
    private HtmlProjectFileType() : base(Name, "Html", new[] { HTML_EXTENSION, HTM_EXTENSION }) {}

    protected HtmlProjectFileType(string name) : base(name) {}
    protected HtmlProjectFileType(string name, string presentableName) : base(name, presentableName) {}
    protected HtmlProjectFileType(string name, string presentableName, IEnumerable<string> extensions) : base(name, presentableName, extensions) { }
  }

  [ProjectFileTypeDefinition(Name)]
  public class AspProjectFileType : HtmlProjectFileType
  {
    public new const string Name = "ASP";
    public const string PAGE_EXTENSION = ".aspx";
    public const string CONTROL_EXTENSION = ".ascx";
    public const string MASTER_PAGE_EXTENSION = ".master";
    public const string ASAX_EXTENSION = ".asax";
    public const string SKIN_EXTENSION = ".skin";
    public new static readonly AspProjectFileType Instance = new AspProjectFileType();

    /// <summary>
    /// Claims only the five ASP.NET extensions; .html and .htm stay with the HTML type.
    /// </summary>
    private AspProjectFileType() : base(Name, "ASP.NET", new[] {PAGE_EXTENSION, CONTROL_EXTENSION, MASTER_PAGE_EXTENSION, ASAX_EXTENSION, SKIN_EXTENSION}) {}

    protected AspProjectFileType(string name) : base(name) {}
    protected AspProjectFileType(string name, string presentableName) : base(name, presentableName) {}
  }

  [ProjectFileTypeDefinition(Name)]
  public class AsxxProjectFileType : KnownProjectFileType
  {
    public new const string Name = "Asxx";
    public const string HANDLER_EXTENSION = ".ashx";
    public const string WEBSERVICE_EXTENSION = ".asmx";
    public const string WCFSERVICE_EXTENSION = ".svc";
    public new static readonly AsxxProjectFileType Instance = new AsxxProjectFileType();

    /// <summary>
    /// One type covers handlers, web services and WCF services through three extensions.
    /// </summary>
    private AsxxProjectFileType() : base(Name, "HttpHandler or WebService or WcfService", new[] {HANDLER_EXTENSION, WEBSERVICE_EXTENSION, WCFSERVICE_EXTENSION})
    {
    }

    protected AsxxProjectFileType(string name) : base(name) {}
    protected AsxxProjectFileType(string name, string presentableName) : base(name, presentableName) {}
  }

  [ProjectFileTypeDefinition(Name)]
  public class BuildScriptProjectFileType : XmlProjectFileType
  {
    public new const string Name = "BuildScript";
    public new static readonly BuildScriptProjectFileType Instance = new BuildScriptProjectFileType();

    /// <summary>
    /// Built with the two-argument constructor, so it claims no extensions and is not found by
    /// extension lookup.
    /// </summary>
    private BuildScriptProjectFileType() : base(Name, "Build Script") {}

    protected BuildScriptProjectFileType(string name) : base(name) {}
    protected BuildScriptProjectFileType(string name, string presentableName) : base(name, presentableName) {}
    protected BuildScriptProjectFileType(string name, string presentableName, IEnumerable<string> extensions) : base(name, presentableName, extensions) {}
  }

  [ProjectFileTypeDefinition(Name)]
  public class ILProjectFileType : KnownProjectFileType
  {
    public new const string Name = "IL";
    public const string IL_EXTENSION = ".il";
    public new static readonly ILProjectFileType Instance = new ILProjectFileType();

    private ILProjectFileType() : base(Name, "IL", new[] {IL_EXTENSION}) {}

    protected ILProjectFileType(string name) : base(name) {}
    protected ILProjectFileType(string name, string presentableName) : base(name, presentableName) {}
    /// <summary>
    /// The string array is passed on as the IEnumerable of extensions.
    /// </summary>
    protected ILProjectFileType(string name, string presentableName, string[] strings) : base(name, presentableName, strings) {}
  }

  [ProjectFileTypeDefinition(Name, Edition = "Csharp")]
  public class CSharpProjectFileType : KnownProjectFileType
  {
    public new const string Name = "CSHARP";
    public const string CS_EXTENSION = ".cs";
    public new static readonly CSharpProjectFileType Instance = new CSharpProjectFileType();

    private CSharpProjectFileType() : base(Name, "C#", new[] {CS_EXTENSION}) {}

    protected CSharpProjectFileType(string name) : base(name) {}
    protected CSharpProjectFileType(string name, string presentableName) : base(name, presentableName) {}
  }

  [ProjectFileTypeDefinition(Name)]
  public class CssProjectFileType : KnownProjectFileType
  {
    public new const string Name = "CSS";
    public const string CSS_EXTENSION = ".css";
    public new static readonly CssProjectFileType Instance = new CssProjectFileType();

    private CssProjectFileType() : base(Name, "CSS", new[] {CSS_EXTENSION}) {}

    protected CssProjectFileType(string name) : base(name) {}
    protected CssProjectFileType(string name, string presentableName) : base(name, presentableName) {}
  }

  [ProjectFileTypeDefinition(Name)]
  public class DtdProjectFileType : XmlProjectFileType
  {
    public new const string Name = "DTD";
    public const string DTD_EXTENSION = ".dtd";
    public new static readonly DtdProjectFileType Instance = new DtdProjectFileType();

    /// <summary>
    /// DTD derives from XML but claims only .dtd.
    /// </summary>
    private DtdProjectFileType() : base(Name, "DTD", new[] {DTD_EXTENSION}) {}

    protected DtdProjectFileType(string name) : base(name) {}
    protected DtdProjectFileType(string name, string presentableName) : base(name, presentableName) {}
  }

  [ShellComponent]
  public class FileTypeDefinitionExtensionMapping : IFileExtensionMapping
  {
    /// <summary>
    /// Extension keys compare case-insensitively, so ".CS" and ".cs" find the same types.
    /// </summary>
    private readonly OneToSetMap<string, ProjectFileType> myExtensionsToTypes = new OneToSetMap<string, ProjectFileType>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the type object itself, compared by reference as noted on the base class.
    /// </summary>
    private readonly OneToSetMap<ProjectFileType, string> myTypesToExtensions = new OneToSetMap<ProjectFileType,string>();

    public FileTypeDefinitionExtensionMapping(Lifetime lifetime, IProjectFileTypes fileTypes)
    {
      // Each registered type is added with its own lifetime, and its entries are added under that
      // lifetime so they are tied to the type's registration.
      fileTypes.View(lifetime, (typeLifetime, fileType) =>
                               {
                                 // Null or unknown types contribute no entries.
                                 if (fileType.IsNullOrUnknown())
                                   return;

                                 // An extension listed by two types maps to a set holding both. A
                                 // type with no extensions, such as BuildScript, adds nothing.
                                 foreach (var extension in fileType.Extensions)
                                 {
                                   myExtensionsToTypes.Add(typeLifetime, extension, fileType);
                                   myTypesToExtensions.Add(typeLifetime, fileType, extension);
                                 }
                               });
    }


    public IEnumerable<ProjectFileType> GetFileTypes(string extension)
    {
      return myExtensionsToTypes[extension];
    }

    public IEnumerable<string> GetExtensions(ProjectFileType projectFileType)
    {
      return myTypesToExtensions[projectFileType];
    }
  }

  [ProjectFileTypeDefinition(Name)]
  public class JavaScriptProjectFileType : KnownProjectFileType
  {
    public new const string Name = "JS";
    public const string MIN_JS_EXTENSION = ".min.js";
    public const string JS_EXTENSION = ".js";
    public new static readonly JavaScriptProjectFileType Instance = new JavaScriptProjectFileType();

    /// <summary>
    /// Only ".js" is registered for this type.
    /// </summary>
    private JavaScriptProjectFileType() : base(Name, "JavaScript", new[] { JS_EXTENSION }) {}

    protected JavaScriptProjectFileType(string name) : base(name) {}
    protected JavaScriptProjectFileType(string name, string presentableName) : base(name, presentableName) {}
    protected JavaScriptProjectFileType(string name, string presentableName, string[] strings) : base(name, presentableName, strings) {}
  }

  [ProjectFileTypeDefinition(Name)]
  public class MSBuildProjectFileType : BuildScriptProjectFileType
  {
    public new const string Name = "MSBuild";
    public const string ProjExtension = ".proj";
    public new static readonly MSBuildProjectFileType Instance = new MSBuildProjectFileType();

    /// <summary>
    /// Replaces BuildScript's empty list with seven extensions, including .csproj and .vbproj,
    /// passed through BuildScript's three-argument constructor.
    /// </summary>
    private MSBuildProjectFileType()
      : base(Name, "MSBuild Script",
             new[]
             { ProjExtension, ".targets", ".tasks", ".csproj", ".vbproj", ".jsproj", ".lsproj"
             })
    {
    }

    protected MSBuildProjectFileType(string name) : base(name) {}
    protected MSBuildProjectFileType(string name, string presentableName) : base(name, presentableName) {}
  }
}
