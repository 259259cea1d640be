/*
 * Writes a parts catalogue to a stream in binary form and reads it back, using the serialized
 * catalogue writer and reader.
 */
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.Application.Parts.SerializedCatalogue
{
    public static class PartsCatalogueSerializer
    {
        public static void SerializeCatalogue(IPartsCatalogue partsCatalogue, Stream stream)
        {
            var writer = new BinaryWriter(stream);
            var serializedCatalogueWriter = new SerializedCatalogueWriter(writer);
            serializedCatalogueWriter.SerializePartsCatalogue(partsCatalogue);
            // Neither the writer nor the stream is closed here, so the caller's stream stays open
            // for further writes.
            writer.Flush();
        }

        [NotNull]
        public static IPartsCatalogue ReadCatalogue(Stream stream)
        {
            var reader = new SerializedCatalogueReader(new BinaryReader(stream));
            return reader.ReadCatalogueFile();
        }
    }
}
