/*
 * Lists the entry kinds; members get implicit values counting from zero in declaration order.
 */
namespace JetBrains.Application.Parts.SerializedCatalogue {
    public enum SerializedCatalogueEntryKind {
        /// <summary>
        /// Value zero, so also the default of an unset field.
        /// </summary>
        END_OF_FILE,
        ASSEMBLY,
        TYPE,
        ATTRIBUTE,
        CATALOGUE,
        ASSEMBLY_ATTRIBUTES,
    }
}
