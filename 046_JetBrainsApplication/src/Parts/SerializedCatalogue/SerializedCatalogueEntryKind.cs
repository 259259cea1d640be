namespace JetBrains.Application.Parts.SerializedCatalogue {
    /// <summary>
    /// Values are implicit from zero; reordering changes saved record kinds.
    /// </summary>
    public enum SerializedCatalogueEntryKind {
        EOF,
        ASSEMBLY,
        TYPE,
        ATTRIBUTE,
        CATALOGUE,
        ASSEMBLY_ATTRIBUTES,
    }
}
