/*
 * A part filter that first applies the program configuration check, then accepts a part only if it
 * sets no ProjectKinds or if they share at least one bit with the kind given to the selector.
 */
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;

namespace JetBrains.ProjectModel
{
    public class ProjectComponentSelector : ProgramConfigurationPartFilter
    {
        private readonly ProjectKind myProjectKind;

        /// <summary>
        /// The configuration passed to the base filter is guessed from the global
        /// ProductConfigurations component, not taken from the caller.
        /// </summary>
        public ProjectComponentSelector(ProjectKind projectKind)
            : base(PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().GuessProgramConfiguration())
        {
            myProjectKind = projectKind;
        }

        protected override bool Supported(PartCatalogueType part)
        {
            if (!base.Supported(part))
                return false;

            var attr = part.GetSingleAttribute(typeof(ProjectComponentAttribute));
            ProjectKind projectKinds;
            // When no ProjectKinds value can be read, the part is accepted. Otherwise, a value
            // that shares no bit with myProjectKind rejects it, for example when the two masks
            // have no flags in common.
            return !attr.TryGetProperty<ProjectComponentAttribute, ProjectKind>(x => x.ProjectKinds, out projectKinds) ||
                   !((projectKinds & myProjectKind) == 0);
        }
    }
}
