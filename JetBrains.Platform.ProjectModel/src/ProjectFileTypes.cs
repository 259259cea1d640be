/*
 * Collects project file types from part catalogues into a lifetime-bound viewable collection and a
 * name index. For each catalogue, the nested selector keeps parts whose definition attributes pass
 * both the internal-mode and the edition checks. Each kept part is bound to a type, instantiated
 * through reflection and stored into that type's one public static field of its own type. When the
 * catalogue's item lifetime ends, that field is reset to null and the lifetime-bound additions to
 * both collections go with it. Callers look types up by name, enumerate All, or view the
 * collection as it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Util;



namespace JetBrains.ProjectModel
{
  [ShellComponent]
  public class ProjectFileTypes : IProjectFileTypes, IViewable<ProjectFileType>
  {
    private readonly Dictionary<string, ProjectFileType> myNameToFileType = new Dictionary<string, ProjectFileType>();
    private readonly ViewableCollection<ProjectFileType> myFileTypes;

    private class ProjectFileTypeDefinitionPartsSelector :
      CatalogueAttributeFilter<ProjectFileTypeDefinitionAttribute>
    {
      private readonly IApplicationDescriptor myApplicationDescriptor;
      private readonly ProductConfigurations myProductConfigurations;

      public ProjectFileTypeDefinitionPartsSelector(
        IApplicationDescriptor applicationDescriptor,
        ProductConfigurations productConfigurations)
      {
        myApplicationDescriptor = applicationDescriptor;
        myProductConfigurations = productConfigurations;
      }

      #region Overrides of CatalogueAttributeFilter

      /// <summary>
      /// A part is kept when at least one of its definition attributes passes both checks, so a
      /// part with no such attribute is dropped.
      /// </summary>
      public override IEnumerable<PartCatalogueType> GetParts(IPartsCatalogue catalogue)
      {
        return base.GetParts(catalogue)
          .Where(part => part.GetAttributes<ProjectFileTypeDefinitionAttribute>()
                           .Where(IsAvailableInCurrentMode)
                           .Any(IsAvailableInCurrentEdition));
      }

      #endregion

      private bool IsAvailableInCurrentMode(PartCatalogueAttribute attribute)
      {
        // An attribute without Internal, or with Internal false, passes; an Internal one passes
        // only in internal mode.
        return !attribute.GetPropertyOrDefault<ProjectFileTypeDefinitionAttribute, bool>(_ => _.Internal, false) ||
               myProductConfigurations.IsInternalMode();
      }

      private bool IsAvailableInCurrentEdition(PartCatalogueAttribute attribute)
      {
        string edition;
        // Passes when no Edition is set, when the name is not among the known product editions, or
        // when that parsed edition is included in the current product configuration.
        return !attribute.TryGetProperty<ProjectFileTypeDefinitionAttribute, string>(_ => _.Edition, out edition) ||
               !myApplicationDescriptor.AllAssembliesXml.ProductEditions.Any(xml => xml.Name == edition) ||
               myProductConfigurations.IsEditionIncluded(
                 myApplicationDescriptor.AllAssembliesXml.ParseProductEdition(edition), myApplicationDescriptor);
      }
    }

    public ProjectFileTypes(
      Lifetime lifetime,
      IPartsCatalogueSet catalogueSet,
      IApplicationDescriptor applicationDescriptor,
      ProductConfigurations productConfigurations)
    {
      myFileTypes = new ViewableCollection<ProjectFileType>(lifetime);

      var fileTypeFilter = new ProjectFileTypeDefinitionPartsSelector(applicationDescriptor, productConfigurations);
      
      // The viewer runs per catalogue with that catalogue's item lifetime, and the file types it
      // adds are bound to that lifetime.
      catalogueSet.Catalogues.View(lifetime, (itemLifetime, catalogue) =>
        AddFileTypes(itemLifetime, fileTypeFilter.GetParts(catalogue)));
    }

    private void AddFileTypes(
      Lifetime lifetime,
      IEnumerable<PartCatalogueType> parts)
    {
      // Bind runs inside Logger.Catch, and null results are skipped, so one part that fails to
      // bind does not stop the rest.
      foreach (var type in parts.SelectNotNull(part => Logger.Catch(() => part.Bind())))
      {
        var fileType = type;
        // Errors for one type are logged here, so the remaining types still load.
        Logger.Catch(string.Format("Create file type definition {0}", fileType), () =>
        {
          // Only public static fields declared on the type itself whose field type is exactly that
          // type count; exactly one is required.
          var members = fileType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Where(fieldInfo => fieldInfo.FieldType == fileType)
            .ToList();
          if (members.Count > 1)
            throw new InvalidOperationException(
              string.Format("File type {0} has several static public fields declaring instance", fileType));
          if (members.Count == 0)
            throw new InvalidOperationException(
              string.Format("File type {0} does not have static public fields declaring instance", fileType));

          // Calls the parameterless constructor, which may be non-public.
          var ft = (ProjectFileType) Activator.CreateInstance(fileType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, EmptyArray<object>.Instance, null);
          members[0].SetValue(null, ft);
          // Resets the static field when the lifetime ends, so the instance is no longer reachable
          // through it.
          lifetime.AddAction(() =>
          {
            members[0].SetValue(null, null);
          });
          myFileTypes.Add(lifetime, ft);
          // The name index is bound to the same lifetime, so GetFileType stops finding the type
          // once it is removed.
          myNameToFileType.Add(lifetime, ft.Name, ft);
        });
      }
    }

    #region Implementation of IViewable<ProjectFileType>

    public void View(Lifetime lifetime, Action<Lifetime, ProjectFileType> viewer)
    {
      myFileTypes.View(lifetime, viewer);
    }

    #endregion

    #region Implementation of IProjectFileTypes

    public IEnumerable<ProjectFileType> All
    {
      get { return myFileTypes; }
    }

    public ProjectFileType GetFileType(string fileTypeName)
    {
      if (fileTypeName == null) throw new ArgumentNullException("fileTypeName");
      ProjectFileType type;
      // An unknown name gives null rather than throwing; only a null name throws.
      return !myNameToFileType.TryGetValue(fileTypeName, out type) ? null : type;
    }

    #endregion
  }
}
