/*
 * Builds an in-memory project model from an MSBuild project XML document. Import first reads
 * project-wide properties to choose the language, platform and property set, then creates the
 * project and registers it with the solution under a write lock. It next scans unconditioned
 * PropertyGroups for build events and the first Debug-conditioned PropertyGroup for configuration
 * settings. Finally it walks every ItemGroup child to create files, folders, wildcard file sets
 * and references. The item and reference helpers read myProject, so they work only after Import
 * has assigned it, and DependentUpon links gathered during the walk are applied once all items
 * exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using JetBrains.Application;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Build;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Impl.Build;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.ProjectModel.Properties.WebSite;
using JetBrains.Util;

namespace JetBrains.ProjectModel.MSBuild
{
  internal class ProjectImportHelper
  {
    /// <summary>
    /// Matches conditions such as "'$(Configuration)|$(Platform)' == 'Release|x86'", capturing
    /// config "Release" and platform "x86"; the platform half is optional, so "'$(Configuration)'
    /// == 'Debug'" yields config "Debug" alone, and \w+ accepts only letters, digits and
    /// underscores.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ourConfigRegex =
      new System.Text.RegularExpressions.Regex(
        @"\s*'\s*\$\(Configuration\)\s*(\|\s*\$\(Platform\)\s*)?'\s*==\s*'(?<config>\w+)(\|(?<platform>\w+))?'\s*");

    /// <summary>
    /// Language-specific readers that copy a conditioned PropertyGroup into a configuration; only
    /// C# and VB are registered, so projects in other languages skip configuration import and the
    /// build-event scan.
    /// </summary>
    private readonly Dictionary<ProjectLanguage, ManagedProjectConfigurationImporter> myConfigImporters =
      new Dictionary<ProjectLanguage, ManagedProjectConfigurationImporter>();

    /// <summary>
    /// Filled from VB Import items during the item walk and copied into the build settings near the
    /// end of Import.
    /// </summary>
    private readonly List<string> myImportedNamespaces = new List<string>();

    private readonly PlatformID myDefaultPlatformId;
    private readonly StudioProjectData myProjectData;
    private readonly FileSystemPath myProjectHomeDirectory;
    private readonly XmlNamespaceManager myNamespaceManager;
    private readonly XmlElement myProjectElement;
    /// <summary>
    /// Assigned by Import right after the project is created; every item, folder and reference
    /// helper adds to this instance.
    /// </summary>
    private ProjectImpl myProject;
    private const string AddAdditionalExplicitAssemblyReferences = "AddAdditionalExplicitAssemblyReferences";
    private const string AdditionalExplicitAssemblyReferences = "AdditionalExplicitAssemblyReferences";
    private readonly IShellLocks myLocks;
    private readonly XmlDocument myXmlDocument;
    private readonly ProjectFlavoursFactory myFlavoursFactory;
    private readonly SolutionElement mySolutionElement;

    /// <summary>
    /// Stores the inputs, binds a prefix for the MSBuild namespace and registers the C# and VB
    /// configuration importers; the projectPropertiesFactory argument is not stored.
    /// </summary>
    public ProjectImportHelper(SolutionElement solutionElement, IShellLocks locks, PlatformID defaultPlatformId,
      StudioProjectData projectData, XmlDocument xmlDocument, ProjectPropertiesFactory projectPropertiesFactory,
      ProjectFlavoursFactory flavoursFactory)
    {
      mySolutionElement = solutionElement;
      myFlavoursFactory = flavoursFactory;
      myLocks = locks;
      myDefaultPlatformId = defaultPlatformId;
      myProjectData = projectData;
      myProjectHomeDirectory = myProjectData.ProjectLocation.Directory;
      myXmlDocument = xmlDocument;

      myNamespaceManager = new XmlNamespaceManager(myXmlDocument.NameTable);
      // MSBuild elements live in a default namespace, and XPath cannot match default-namespace
      // elements without a bound prefix, so every qualified query below depends on this
      // registration.
      myNamespaceManager.AddNamespace("pr", "http://schemas.microsoft.com/developer/msbuild/2003");

      myConfigImporters.Add(ProjectLanguage.CSHARP, new CSharpProjectConfigurationImporter(myNamespaceManager));
      myConfigImporters.Add(ProjectLanguage.VBASIC, new VBProjectConfigurationImporter(myNamespaceManager));

      // Root element from which every PropertyGroup, ItemGroup and Import query starts.
      myProjectElement = (XmlElement) myXmlDocument.DocumentElement;
    }

    /// <summary>
    /// Treats an Include part as a wildcard when it contains * or ?, or whenever the item has an
    /// IncludePattern child whatever the text; e.g. "src\*.cs" is a pattern, and "Program.cs" is
    /// one only if IncludePattern exists.
    /// </summary>
    private bool IsPattern(string s, XmlElement itemElement)
    {
      if (s.Any(c => c == '*' || c == '?'))
        return true;
      return itemElement.SelectSingleNode(MSBuildProjectUtil.Qualify("IncludePattern"), myNamespaceManager) != null;
    }

    /// <summary>
    /// Splits Include on ';' and handles each part in one of three ways: wildcard parts become a
    /// FileSet attached to the folder holding the pattern base, Folder items or parts ending in a
    /// separator become project folders, and anything else becomes one project file. Link, when
    /// present, sets the position in the project tree while Include still supplies the disk path.
    /// DependentUpon values are only recorded in dependsUponSettings, because the file they name
    /// may be declared later in the document.
    /// </summary>
    private void ProcessItemElement(XmlElement itemElement, Dictionary<IProjectFile, string> dependsUponSettings)
    {
      var include = itemElement.GetAttribute("Include");
      var buildAction = MSBuildProjectUtil.GetBuildActionByItemElement(itemElement);
      var includeParts = include.Split(';');
      var exclude = itemElement.GetAttribute("Exclude");
      // DependentUpon and Link are read once per element and apply to every part of a multi-valued
      // Include.
      string dependUponAttr = null;
      string linkAttr = null;
      var dependentUponElem = itemElement.SelectSingleNode(MSBuildProjectUtil.Qualify("DependentUpon"), myNamespaceManager) as XmlElement;
      if (dependentUponElem != null)
        dependUponAttr = dependentUponElem.InnerText;
      var linkElem = itemElement.SelectSingleNode(MSBuildProjectUtil.Qualify("Link"), myNamespaceManager) as XmlElement;
      if (linkElem != null)
        linkAttr = linkElem.InnerText;

      foreach (var include1 in includeParts)
      {
        if (IsPattern(include1, itemElement))
        {
          // With an IncludePattern child, include1 becomes the base directory and the child's text
          // the pattern; without one, include1 itself is the pattern relative to the project
          // directory.
          var basePathExpressionContainer =
            itemElement.SelectSingleNode(MSBuildProjectUtil.Qualify("IncludePattern"), myNamespaceManager);
          var includePattern = basePathExpressionContainer != null
            ? new Pattern(myProjectHomeDirectory.Combine(include1), basePathExpressionContainer.InnerText)
            : new Pattern(myProjectHomeDirectory, include1);

          var excludePatternNode =
            itemElement.SelectSingleNode(MSBuildProjectUtil.Qualify("ExcludePattern"), myNamespaceManager);
          // An ExcludePattern child takes precedence over the Exclude attribute; GetAttribute
          // returns an empty string for a missing attribute, which here means no exclusion at all.
          var excludePattern = excludePatternNode != null
            ? new Pattern(myProjectHomeDirectory.Combine(include1), excludePatternNode.InnerText)
            : exclude == string.Empty ? null : new Pattern(myProjectHomeDirectory, exclude);

          ProjectFolderImpl containingFolder;

          // Picks the folder that will own the file set: the project itself when the pattern base
          // is the project directory, nested folders for a base below it, or folders taken from
          // Link or the include text for a base elsewhere.
          if (myProjectHomeDirectory == includePattern.BasePath)
          {
            containingFolder = myProject;
          }
          else if (myProjectHomeDirectory.IsPrefixOf(includePattern.BasePath))
          {
            // For a base two levels below the project directory, the relative path splits into two
            // parts and ignoreLastParts 0 turns both into folders.
            var relativeToProjectPattern =
              includePattern.BasePath.ConvertToRelativePath(myProjectHomeDirectory).FullPath +
              FileSystemDefinition.DirectorySeparatorString;
            var containingFolderRelativePath = SplitRelativePath(relativeToProjectPattern);
            containingFolder = EnsureFolderExists(myProject, containingFolderRelativePath, 0);
            // EnsureFolderExists returns the project only when it walked no path parts; reaching
            // that here aborts the import.
            if (containingFolder is IProject)
              throw new InvalidOperationException("Folder shouldn't be the project at this point");
            // Tags the folder with its XML element so the folder can later be mapped back to the
            // item that created it.
            containingFolder.PutData(ProjectUtil.XmlElementKey, itemElement);
          }
          else
          {
            // For a base outside the project directory the last path part is dropped as the
            // pattern's own name; e.g. Link "Shared\*.cs" places the file set in folder "Shared".
            var containingFolderRelativePath = SplitRelativePath(linkAttr ?? include1);
            containingFolder = EnsureFolderExists(myProject, containingFolderRelativePath, 1);
          }

          // The folder expands the include and exclude patterns against the file system, giving
          // every matched file the item's build action.
          var fileSet = new FileSet(includePattern, excludePattern, buildAction);
          containingFolder.AddItemsFromFileSystem(new FileSetSet(fileSet));
        }
        else if (itemElement.Name == "Folder" || include1.EndsWith(FileSystemDefinition.DirectorySeparatorString, StringComparison.Ordinal))
        {
          var relPath = linkAttr ?? include1;
          var containingFolderRelativePath = SplitRelativePath(relPath);
          // Every part of the relative path becomes a folder; e.g. "Images\Icons\" yields folder
          // Icons inside folder Images.
          var containingFolder = EnsureFolderExists(myProject, containingFolderRelativePath, 0);
          if (containingFolder is IProject)
            throw new InvalidOperationException("Folder shouldn't be the project at this point");
          containingFolder.PutData(ProjectUtil.XmlElementKey, itemElement);
        }
        else
        {
          // Link sets only the tree position: "..\Common\A.cs" with Link "Shared\A.cs" appears
          // under folder "Shared" but points at the file in Common.
          var relPath = linkAttr ?? include1;
          var containingFolderRelativePath = SplitRelativePath(relPath);
          var path = myProjectHomeDirectory.Combine(include1);
          var projectFile = EnsureRelPathExists(myProject, containingFolderRelativePath, path);
          var fileProperties = projectFile.GetProperties();

          // Disposing the cookie at the end of the block re-enables notifications even if a
          // property setter throws.
          using (fileProperties.CreateDisableNotificationCookie())
          {
            fileProperties.BuildAction = buildAction;

            var subTypeElement = itemElement.SelectSingleNode(MSBuildProjectUtil.Qualify("SubType"), myNamespaceManager) as XmlElement;
            // A missing SubType child defaults to CODE.
            var itemSubType = subTypeElement != null
                                ? MSBuildProjectUtil.GetItemSubType(subTypeElement.InnerText)
                                : ItemSubType.CODE;

            projectFile.PutData(ProjectUtil.XmlElementKey, itemElement);
            fileProperties.SubType = itemSubType;
          }

          // Applied by Import after all items exist; Dictionary.Add throws if the same project
          // file object is recorded twice.
          if (dependUponAttr != null)
            dependsUponSettings.Add(projectFile, dependUponAttr);
        }
      }
    }

    private static string Trim(string s)
    {
      StringBuilder builder = new StringBuilder(s.Length);
      foreach (char c in s)
        if (!char.IsWhiteSpace(c))
          builder.Append(c);
      return builder.ToString();
    }

    /// <summary>
    /// The whole Include value, including Version, Culture and PublicKeyToken parts, is parsed as
    /// one compacted string.
    /// </summary>
    private static AssemblyNameInfo GetAssemblyNameFromIncludeAttr(string includeAttr)
    {
      return AssemblyNameExtensions.ParseAssemblyName(Trim(includeAttr));
    }

    /// <summary>
    /// Returns without change for a null reference; otherwise only a Private value accepted by
    /// bool.TryParse ("True", "false", any casing) sets CopyLocal, and anything else leaves the
    /// reference's default.
    /// </summary>
    private void ProcessCopyLocalProperty(IProjectToModuleReference reference, XmlElement referenceElement)
    {
      if (reference == null) return;
      var resolveAssemblyReferencsNode = referenceElement.SelectSingleNode(MSBuildProjectUtil.Qualify("Private"), myNamespaceManager) as XmlElement;
      bool result;
      if (resolveAssemblyReferencsNode != null &&
          bool.TryParse(resolveAssemblyReferencsNode.InnerXml, out result))
      {
        reference.CopyLocal = result;
      }
    }

    /// <summary>
    /// Resolves a HintPath, when present, against the project directory; CreateAssemblyReference
    /// then builds a location-based reference from it and ignores the parsed name, falling back to
    /// the name only when there is no hint.
    /// </summary>
    private void ProcessAssemblyReferenceElement(XmlElement assemblyReferenceElement)
    {
      var include = assemblyReferenceElement.GetAttribute("Include");
      // Reference "Include" element may contains more than one value of assembly name
      // For example: "Include="PresentationCore, Version=3.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e3"
      //              "Include="Microsoft.Web.Extensions.Security.Interface.JetBrainsProducts, Version=1.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35, processorArchitecture=MSIL"

      var hintPathNode = assemblyReferenceElement.SelectSingleNode(MSBuildProjectUtil.Qualify("HintPath"), myNamespaceManager) as
                          XmlElement;
      var hintPathStr = hintPathNode == null ? null : hintPathNode.InnerText;
      var hintPath = hintPathStr == null ? null : myProjectHomeDirectory.Combine(hintPathStr);

      var assemblyName = GetAssemblyNameFromIncludeAttr(include);
      var reference = CreateAssemblyReference(myProject, assemblyName, hintPath);
      ProcessCopyLocalProperty(reference, assemblyReferenceElement);
      reference.PutData(ProjectUtil.XmlElementKey, assemblyReferenceElement);
    }

    /// <summary>
    /// Builds a project-to-project reference from the Project child, which holds the referenced
    /// project's GUID, and the optional Name child.
    /// </summary>
    private void ProcessProjectReferenceElement(XmlElement projectReferenceElement)
    {
      var projectNameNode = projectReferenceElement.SelectSingleNode(MSBuildProjectUtil.Qualify("Name"), myNamespaceManager) as
                             XmlElement;
      var projectName = projectNameNode == null ? null : projectNameNode.InnerText;

      var referencedProjectGuidElement =
        projectReferenceElement.SelectSingleNode(MSBuildProjectUtil.Qualify("Project"), myNamespaceManager) as XmlElement;
      string referencedProjectGuid = referencedProjectGuidElement == null ? null : referencedProjectGuidElement.InnerText;

      // A missing Project child passes a null GUID, and the Guid constructor inside the callee
      // throws for null or malformed text.
      var reference = CreateProjectReferenceFromReferencedProjectGuid(myProject, referencedProjectGuid, projectName);

      ProcessCopyLocalProperty(reference, projectReferenceElement);
      reference.PutData(ProjectUtil.XmlElementKey, projectReferenceElement);
    }

    /// <summary>
    /// Returns only the configuration half of a matching condition, ignoring the platform; e.g.
    /// "'$(Configuration)|$(Platform)' == 'Debug|AnyCPU'" gives "Debug", and a non-matching
    /// condition gives null.
    /// </summary>
    private static string ExtractConfigurationNameFromCondition(string condition)
    {
      Match match = ourConfigRegex.Match(condition);
      if (match.Success)
      {
        Group capture = match.Groups["config"];
        if (!capture.Success)
          return null;
        return capture.Value;
      }
      return null;
    }

    /// <summary>
    /// Absent properties come back as the empty string.
    /// </summary>
    private string GetCommonPropertyValue(string propertyName)
    {
      string defaultValue = string.Empty;
      return GetCommonPropertyValue(propertyName, defaultValue);
    }

    private string GetCommonPropertyValue(string propertyName, string defaultValue)
    {
      // "//" searches PropertyGroups anywhere in the document whatever their Condition, and the
      // first matching element in document order wins.
      var node = myProjectElement.SelectSingleNode(
        "//" + MSBuildProjectUtil.Qualify("PropertyGroup") + "/" + MSBuildProjectUtil.Qualify(propertyName),
        myNamespaceManager);

      if (node != null)
        return node.InnerText;
      else
        return defaultValue;
    }

    /// <summary>
    /// Creates and populates the project in a fixed order: properties and registration, build
    /// settings, configuration, items and references, implicit references, then DependentUpon
    /// links.
    /// </summary>
    public IProject Import()
    {
      var projectLanguageType = DetectProjectLanguageType();
      // A missing ProjectGuid yields the empty string, which makes the Guid constructor throw
      // FormatException and aborts the import.
      var projectGuid = new Guid(GetCommonPropertyValue("ProjectGuid"));

      var projectLocation = myProjectData.ProjectLocation;
      // Combines the type GUIDs listed in the project file with the type GUID already known from
      // the solution's project data.
      var exportedContextProjectTypesGuids = CollectionUtil.Union(
        MSBuildProjectUtil.GetProjectTypeGuids(MSBuildProjectUtil.GetProjectTypeGuidsString(projectLocation)),
        myProjectData.ProjectTypeGuid);

      var origProjectTypesGuids = exportedContextProjectTypesGuids.ToArray();
      var platformId = DetectPlatformId(origProjectTypesGuids);

      IProjectProperties projectProperties;
      // Web-site type GUIDs outrank the language, so a C# project carrying the web-site GUID still
      // gets web-site properties; an unrecognized language falls through to the unknown-project
      // properties.
      if (origProjectTypesGuids.Contains(ProjectTypesGuid.Vs2005WebSite))
        projectProperties = WebSiteProjectPropertiesFactory.CreateWebSiteProjectProperties(platformId, projectLanguageType,
                                                                                           origProjectTypesGuids);
      else if (origProjectTypesGuids.Contains(ProjectTypesGuid.RegularProjectAsWebsiteForTests))
        projectProperties = WebSiteProjectPropertiesFactory.CreateWebSiteProjectPropertiesForTests(platformId, projectLanguageType,
                                                                                                   origProjectTypesGuids);
      else if (projectLanguageType == ProjectLanguage.CSHARP)
        projectProperties = CSharpProjectPropertiesFactory.CreateCSharpProjectProperties(platformId, origProjectTypesGuids);
      else if (projectLanguageType == ProjectLanguage.VBASIC)
        projectProperties = VBProjectPropertiesFactory.CreateVBProjectProperties(platformId, origProjectTypesGuids);
      else
        projectProperties = Properties.Common.UnknownProjectPropertiesFactory.CreateUnknownProjectProperties(platformId,
                                                                                                  origProjectTypesGuids);

      var project = ProjectImpl.CreateProjectImpl(mySolutionElement, projectProperties, myLocks, projectGuid,
        null, projectLocation);

      // Adding to the solution changes shared model state and so needs the write lock; the rest of
      // the population below runs outside it.
      using (myLocks.UsingWriteLock())
      {
        mySolutionElement.AddTopLevelProject(project);
      }
      project.DoCreateProjectFile(projectLocation);
      // Keeps the whole XmlDocument on the project, while folders, files and references store
      // their own elements under the same key.
      project.PutData(ProjectUtil.XmlElementKey, myXmlDocument);
      myProject = project;

      var explicitAssemblyReferenceItems = new Dictionary<IProjectFile, string>();

      var managedProjectBuildSettings = project.BuildSettings as ManagedProjectBuildSettings;
      if (managedProjectBuildSettings != null)
      {
        // RootNamespace becomes the default namespace, empty when the file lacks it.
        managedProjectBuildSettings.DefaultNamespace = GetCommonPropertyValue("RootNamespace");

        var vbBuildSettings = managedProjectBuildSettings as VBBuildSettings;
        if (vbBuildSettings != null)
        {
          // Each VB option gets its own fallback for ToEnumSafe: OFF for Strict, ON for Explicit,
          // BINARY for Compare and OFF for Infer.
          var optionStrictText = GetCommonPropertyValue("OptionStrict", "Off");
          vbBuildSettings.OptionStrict = StringEx.ToEnumSafe(optionStrictText, OptionStrict.OFF);

          var optionExplicitText = GetCommonPropertyValue("OptionExplicit");
          vbBuildSettings.OptionExplicit = StringEx.ToEnumSafe(optionExplicitText, OptionExplicit.ON);

          var optionCompareText = GetCommonPropertyValue("OptionCompare");
          vbBuildSettings.OptionCompare = StringEx.ToEnumSafe(optionCompareText, OptionCompare.BINARY);

          var optionInferText = GetCommonPropertyValue("OptionInfer");
          vbBuildSettings.OptionInfer = StringEx.ToEnumSafe(optionInferText, OptionInfer.OFF);
        }
      }

      var managedProjectSettings = project.BuildSettings as ManagedProjectBuildSettings;
      if (managedProjectSettings != null)
      {
        var typeText = GetCommonPropertyValue("OutputType");
        // Maps the OutputType text through GetOutputType, so unrecognized values become UNKNOWN.
        managedProjectSettings.OutputType = GetOutputType(typeText);
        managedProjectSettings.AssemblyShortName = GetCommonPropertyValue("AssemblyName");
        managedProjectSettings.ApplicationType = GetCommonPropertyValue("MyType");
      }

      // Defaults kept when no unconditioned PropertyGroup supplies these values; they are written
      // to the build settings after the scan.
      string preBuildEvent = string.Empty;
      string assemblyShortName = string.Empty;
      string postBuildEvent = string.Empty;
      var runPostBuildEventType = RunPostBuildEventType.ON_SUCCESSFUL_BUILD;

      ManagedProjectConfigurationImporter importer;
      if (myConfigImporters.TryGetValue(projectLanguageType, out importer))
      {
        foreach (XmlElement propertyNode in myProjectElement.SelectNodes(MSBuildProjectUtil.Qualify("PropertyGroup"), myNamespaceManager))
        {
          string condition = propertyNode.GetAttribute("Condition");
          // In unconditioned groups each recognized child overwrites the local value, so the last
          // occurrence in document order is kept.
          if (condition == string.Empty)
          {
            foreach (XmlNode propertyChild in propertyNode.SelectNodes("*"))
            {
              if (propertyChild.Name == "PostBuildEvent")
                postBuildEvent = propertyChild.InnerText;
              else if (propertyChild.Name == "PreBuildEvent")
                preBuildEvent = propertyChild.InnerText;
              else if (propertyChild.Name == "RunPostBuildEvent")
              {
                var runPostBuildEventText = propertyChild.InnerText;
                // Only the text OnBuildSuccess is recognized here.
                if (runPostBuildEventText == "OnBuildSuccess")
                  runPostBuildEventType = RunPostBuildEventType.ON_SUCCESSFUL_BUILD;
              }
              else if (propertyChild.Name == "AssemblyName")
              {
                // Read during the same ordered scan, so it affects the Debug output path only if
                // its unconditioned group comes before the Debug group.
                assemblyShortName = propertyChild.InnerText;
              }
            }
          }
          else
          {
            // Only a condition naming the Debug configuration is imported, and the break below
            // ends the scan there, so later groups, including unconditioned ones, are never read.
            var configurationName = ExtractConfigurationNameFromCondition(condition);
            if (configurationName == "Debug")
            {
              var configuration = CreateProjectConfiguration(project, configurationName);
              if (configuration != null)
              {
                importer.Import(configuration, propertyNode);
                var managedProjectSettings1 = project.BuildSettings as ManagedProjectBuildSettings;
                if (managedProjectSettings1 != null)
                {
                  var outputType = managedProjectSettings1.OutputType;
                  string extension;
                  // The extension follows the output type; e.g. LIBRARY with assembly name "Foo"
                  // gives "Foo.dll" inside the configuration's output directory resolved against
                  // the project directory, while UNKNOWN adds no extension.
                  switch (outputType)
                  {
                    case ProjectOutputType.CONSOLE_EXE:
                    case ProjectOutputType.WIN_EXE:
                      extension = ".exe";
                      break;
                    case ProjectOutputType.LIBRARY:
                      extension = ".dll";
                      break;
                    case ProjectOutputType.WINMDOBJ:
                      extension = ".winmd";
                      break;
                    default:
                      extension = string.Empty;
                      break;
                  }
                  configuration.OutputAssemblyFilePath = configuration.GetOutputDirectory(projectLocation.Directory)
                    .Combine(assemblyShortName + extension);
                }
              }
              project.ProjectProperties.ActiveConfiguration = configuration;
              break;
            }
          }
        }
      }

      // Build events are applied after the scan so values gathered from any unconditioned group
      // reach the settings.
      var managedProjectBuildSettings1 = project.BuildSettings as ManagedProjectBuildSettings;
      if (managedProjectBuildSettings1 != null)
      {
        managedProjectBuildSettings1.PostBuildEvent = postBuildEvent;
        managedProjectBuildSettings1.PreBuildEvent = preBuildEvent;
        managedProjectBuildSettings1.RunPostBuildEventType = runPostBuildEventType;
      }

      // Items are processed in document order; casting to XmlElement skips whitespace and comment
      // nodes inside each ItemGroup.
      foreach (XmlElement itemGroupElement in myProjectElement.SelectNodes(MSBuildProjectUtil.Qualify("ItemGroup"), myNamespaceManager))
      {
        foreach (XmlNode itemElementInGroup in itemGroupElement.ChildNodes)
        {
          var element = itemElementInGroup as XmlElement;
          if (element == null) continue;

          switch (element.Name)
          {
            case "Compile":
            case "Resource":
            case "EmbeddedResource":
            case "AppDesigner":
            case "None":
            case "Content":
            case "Folder":
            case "XamlAppDef":
            // String switch cases are case-sensitive, so both spellings of XamlAppDef are listed.
            case "XamlAppdef":
            case "ApplicationDefinition":
            case "Page":
            case "DesignData":
            case "DesignDataWithDesignTimeCreatableTypes":
            case "AppxManifest":
              ProcessItemElement(element, explicitAssemblyReferenceItems);
              break;

            case "Import":
              ProcessImportElement(element);
              break;

            case "Reference":
              ProcessAssemblyReferenceElement(element);
              break;

            case "ProjectReference":
              ProcessProjectReferenceElement(element);
              break;

            default:
              // ignore everything else at the moment
              break;
          }
        }
      }

      // Implicit references are added after explicit ones, so they are appended even when the file
      // already references the same assemblies.
      AddImplicitReferenceToStdLib(project);
      AddImplicitReferenceToMicrosoftVisualBasicIfNeeded(project);
      AddImplicitReferences(project, myDefaultPlatformId);

      project.SetAddedExplicitlyPropertyRecursive(true);

      if (managedProjectBuildSettings1 != null)
        managedProjectBuildSettings1.ImportedNamespaces = myImportedNamespaces.ToArray();


      // Links are set only now, when every file they can name has been created.
      foreach (var pair in explicitAssemblyReferenceItems)
        DependsUponRelationship.SetDependsUponFile(pair.Key, pair.Value, false);

      return project;
    }

    /// <summary>
    /// Chooses a C# or VB configuration from the project's default language and returns null for
    /// any other language.
    /// </summary>
    private static IManagedProjectConfiguration CreateProjectConfiguration(IProject project, string configurationName)
    {
      IManagedProjectConfiguration configuration;
      if (project.DefaultLanguage == ProjectLanguage.CSHARP)
      {
        configuration = new CSharpProjectConfiguration(project);
      }
      else
      {
        configuration = project.DefaultLanguage == ProjectLanguage.VBASIC ? new VBProjectConfiguration(project) : null;
      }
      if (configuration != null)
        configuration.Name = configurationName;
      return configuration;
    }

    /// <summary>
    /// Strips the leading "v" from TargetFrameworkVersion, e.g. "v4.5" becomes Version 4.5; a value
    /// without "v" leaves version null, and a "v" followed by non-version text makes the Version
    /// constructor throw.
    /// </summary>
    private PlatformID DetectPlatformId(ICollection<Guid> projectTypeGuids)
    {
      Version version = null;
      string targetFramework = GetCommonPropertyValue("TargetFrameworkVersion");
      if (!StringUtil.IsEmpty(targetFramework) && targetFramework.StartsWith("v"))
        version = new Version(targetFramework.Remove(0, 1));

      return PlatformUtils.CreatePlatformId(projectTypeGuids, myDefaultPlatformId, version);
    }

    /// <summary>
    /// Returns the language of the first Import whose Project file name identifies one, or UNKNOWN
    /// when none does.
    /// </summary>
    private ProjectLanguage DetectProjectLanguageType()
    {
      ProjectLanguage result = ProjectLanguage.UNKNOWN;
      var nodeList = myProjectElement.SelectNodes(MSBuildProjectUtil.Qualify("Import"), myNamespaceManager);
      foreach (XmlElement node in nodeList)
      {
        // We detect language simply by .targets file name
        var project = node.GetAttribute("Project");
        result = GetLanguageTypeByProjectAttr(project);
        if (result != ProjectLanguage.UNKNOWN)
          break;
      }
      return result;
    }

    /// <summary>
    /// Searches the file name case-insensitively, checking C# before VB; e.g.
    /// "$(MSBuildToolsPath)\Microsoft.CSharp.targets" gives CSHARP.
    /// </summary>
    public static ProjectLanguage GetLanguageTypeByProjectAttr(string project)
    {
      var fileName = Path.GetFileName(project);
      if (fileName.IndexOf("CSHARP", StringComparison.OrdinalIgnoreCase) >= 0)
        return ProjectLanguage.CSHARP;
      else if (fileName.IndexOf("VISUALBASIC", StringComparison.OrdinalIgnoreCase) >= 0)
        return ProjectLanguage.VBASIC;
      else
        return ProjectLanguage.UNKNOWN;
    }

    /// <summary>
    /// Import items inside an ItemGroup name VB namespaces; an empty Include is skipped.
    /// </summary>
    private void ProcessImportElement(XmlElement element)
    {
      // Only import namespaces for VB projects
      if (myProject.DefaultLanguage != ProjectLanguage.VBASIC)
        return;

      // We don't care about conditions... just include namespace regardless
      string nsString = element.GetAttribute("Include");
      if (!string.IsNullOrEmpty(nsString))
        myImportedNamespaces.Add(nsString);
    }

    /// <summary>
    /// Matches the exact, case-sensitive MSBuild OutputType values; anything else maps to UNKNOWN.
    /// </summary>
    private static ProjectOutputType GetOutputType(string text)
    {
      switch (text)
      {
        case "Exe":
          return ProjectOutputType.CONSOLE_EXE;
        case "Library":
          return ProjectOutputType.LIBRARY;
        case "WinExe":
          return ProjectOutputType.WIN_EXE;
        case "WinMD":
          return ProjectOutputType.WINMDOBJ;
        default:
          return ProjectOutputType.UNKNOWN;
      }
    }

    /// <summary>
    /// Walks the path parts, reusing a sub-item with the same name when it is a folder and
    /// otherwise creating one, and skips the last ignoreLastParts parts; e.g. ["a","b","c.cs"] with
    /// 1 ensures folders a and a\b and returns b.
    /// </summary>
    private static ProjectFolderImpl EnsureFolderExists(ProjectImpl project, string[] splittedRelPath,
                                                         int ignoreLastParts)
    {
      ProjectFolderImpl current = project;
      var currentLocation = project.Location;
      for (int i = 0; i < splittedRelPath.Length - ignoreLastParts; i++)
      {
        string relPathPart = splittedRelPath[i];
        currentLocation = currentLocation.Combine(relPathPart);
        var nextFolder = current.GetSubItem(relPathPart) as ProjectFolderImpl
                         ?? (ProjectFolderImpl) current.DoCreateFolder(new ProjectFolderPath(relPathPart, FileSystemPath.Empty));
        current = nextFolder;
      }

      return current;
    }

    /// <summary>
    /// Normalizes both slash kinds to the platform separator, trims trailing separators and splits;
    /// e.g. "Properties/Resources.resx" gives ["Properties","Resources.resx"], and an empty string
    /// gives one empty part.
    /// </summary>
    private static string[] SplitRelativePath(string relativePath)
    {
      relativePath = relativePath.Replace('/', FileSystemDefinition.DirectorySeparatorChar);
      relativePath = relativePath.Replace('\\', FileSystemDefinition.DirectorySeparatorChar);
      relativePath = relativePath.TrimEnd(FileSystemDefinition.DirectorySeparatorChar);
      return relativePath.Split(FileSystemDefinition.DirectorySeparatorChar);
    }

    /// <summary>
    /// Drops the last part as the file name, ensures the folders above it, then creates the file
    /// there with its real disk path.
    /// </summary>
    private static IProjectFile EnsureRelPathExists(ProjectImpl project, string[] splittedRelPath,
                                                     FileSystemPath filePath)
    {
      var containingFolder = EnsureFolderExists(project, splittedRelPath, 1);
      return containingFolder.DoCreateFile(filePath);
    }

    /// <summary>
    /// Parses the GUID text and attaches the new reference directly to the containing project.
    /// </summary>
    private static IProjectToProjectReference CreateProjectReferenceFromReferencedProjectGuid(IProject containingProject, string guid, string name)
    {
      var reference = new GuidProjectReference(containingProject, new Guid(guid), name);
      ((ProjectImpl) containingProject).DoAddReference(reference);
      return reference;
    }

    /// <summary>
    /// A hint path produces a location-based reference and takes precedence over the assembly name;
    /// otherwise the reference is by name.
    /// </summary>
    private static IProjectToAssemblyReference CreateAssemblyReference(IProject containingProject, AssemblyNameInfo assemblyName, FileSystemPath hintPath = null)
    {
      var reference = hintPath == null
                        ? ProjectToAssemblyReference.CreateFromName(containingProject, assemblyName)
                        : ProjectToAssemblyReference.CreateFromLocation(containingProject, hintPath);
      ((ProjectImpl) containingProject).DoAddReference(reference);
      return reference;
    }

    /// <summary>
    /// Adds mscorlib only when the project has a platform.
    /// </summary>
    private void AddImplicitReferenceToStdLib(IProject project)
    {
      var platform = ((IModule) project).PlatformID;
      if (platform == null) return;

      CreateAssemblyReference(project, new AssemblyNameInfo {Name = "mscorlib"});
    }

    private static void AddImplicitReferenceToMicrosoftVisualBasicIfNeeded(IProject project)
    {
      if (project.DefaultLanguage != ProjectLanguage.VBASIC)
        return;

      CreateAssemblyReference(project, new AssemblyNameInfo { Name = "Microsoft.VisualBasic" });
    }

    /// <summary>
    /// Adds System.Core and the extra names only when the default platform is at least 4.0, the
    /// project's platform at least 3.5 and the project file allows it; e.g. default 4.0 with
    /// project 3.5 qualifies, project 2.0 does not.
    /// </summary>
    private void AddImplicitReferences(IProject project, PlatformID defaultPlatform)
    {
      var platform = ((IModule) project).PlatformID;
      if (platform == null) return;

      var defaultVersion = defaultPlatform.Version;
      var platformVersion = platform.Version;

      // Visual Studio adds additional references implicitly when they are missing in the project file
      // This feature works starting some particular Visual Studio versions, that turns out to be the same
      // versions when new CLR version is incompatible with the old one
      if (defaultVersion >= new Version(4, 0) && platformVersion >= new Version(3, 5) &&
          AddImplicitReferenceAllowed())
      {
        foreach (var implicitAssemblyReferenceName in GetImplicitAssemblyReferences())
          CreateAssemblyReference(project, new AssemblyNameInfo {Name = implicitAssemblyReferenceName});
      }
    }

    /// <summary>
    /// A missing or unparseable AddAdditionalExplicitAssemblyReferences value allows the
    /// references; only text parsing as false disables them.
    /// </summary>
    private bool AddImplicitReferenceAllowed()
    {
      var addAdditionalExplicitAssemblyReferences = GetCommonPropertyValue(AddAdditionalExplicitAssemblyReferences);
      if (StringUtil.IsEmpty(addAdditionalExplicitAssemblyReferences)) return true;

      bool allowed;
      bool success = bool.TryParse(addAdditionalExplicitAssemblyReferences,
                                     out allowed);
      if (success)
        return allowed;

      // Wrong bool
      // Default - should add
      return true;
    }

    /// <summary>
    /// Prefixes System.Core to the AdditionalExplicitAssemblyReferences list; e.g.
    /// "System.Xml.Linq; $(Extra);" yields System.Core and System.Xml.Linq, since entries
    /// containing "$" and blank entries are dropped, and repeated names are kept.
    /// </summary>
    private IEnumerable<string> GetImplicitAssemblyReferences()
    {
      var assemblyReferencesString = string.Format("{0};{1}", "System.Core",
                                                   GetCommonPropertyValue(AdditionalExplicitAssemblyReferences));

      var nameStrings = assemblyReferencesString.Split(';');
      return nameStrings
        .Where(s => !s.Contains("$"))
        .Select(s => s.Trim())
        .Where(s => !StringUtil.IsEmpty(s));
    }
  }
}
